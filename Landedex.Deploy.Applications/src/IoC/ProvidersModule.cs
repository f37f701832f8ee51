/*
 * Registers ApplicationDeploymentProvider with Autofac as the IDeploymentProvider that is resolved
 * by the key "Local".
 */
using Autofac;

namespace Landedex.Deploy.Applications.IoC
{
    public class ProvidersModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Local
            builder.RegisterType<ApplicationDeploymentProvider>().Keyed<IDeploymentProvider>("Local");
        }
    }
}
