using Autofac;

namespace Landedex.Deploy.NuGet.IoC
{
    public class ProvidersModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Resolving the "NuGet" key, or the base module's "nuget", for IDeploymentProvider
            // yields this provider; the key string must match exactly.
            base.Load(builder);
            builder.RegisterType<NuGetDeploymentProvider>().Keyed<IDeploymentProvider>("NuGet");
        }
    }
}
