/*
 * Autofac module that makes the Octopus deployment provider resolvable by a string key.
 */
using Autofac;

namespace Landedex.Deploy.Octopus.IoC
{
    public class ProvidersModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Only a keyed lookup with "Octopus" finds this registration, not plain
            // IDeploymentProvider resolution.
            builder.RegisterType<OctopusDeploymentProvider>().Keyed<IDeploymentProvider>("Octopus");
        }
    }
}
