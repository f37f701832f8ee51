/*
 * Registers GitHubDeploymentProvider with Autofac as an IDeploymentProvider resolved by the key
 * "GitHub".
 */
using Landedex.Deploy.GitHub;
using Autofac;

namespace Landedex.Deploy.GitHub.IoC
{
    public class ProvidersModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<GitHubDeploymentProvider>()
                .Keyed<IDeploymentProvider>("GitHub");
        }
    }
}
