/*
 * Registers NuGetDeploymentProvider with Autofac as the IDeploymentProvider keyed by the name
 * nuget.
 */
using Landedex.Deploy;
using Autofac;

namespace Landedex.Deploy.NuGet
{
    public class Module : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder
                .RegisterType<NuGetDeploymentProvider>()
                .Keyed<IDeploymentProvider>("nuget");
        }
    }
}
