/*
 * Autofac module that registers WebDeployDeploymentProvider as an IDeploymentProvider, resolvable
 * by the key "WebDeploy".
 */
namespace Landedex.Deploy.WebDeploy.IoC
{
    using Autofac;

    public class ProvidersModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Lookups must pass this exact string key, since keys are matched by equality, and an
            // unkeyed resolve of IDeploymentProvider won't return this registration.
            builder.RegisterType<WebDeployDeploymentProvider>()
                .Keyed<IDeploymentProvider>("WebDeploy");
        }
    }
}
