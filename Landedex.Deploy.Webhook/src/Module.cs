/*
 * Registers the webhook deployment provider with Autofac, resolvable by the key "webhook".
 */
using Autofac;

namespace Landedex.Deploy.Webhook
{
    public class Module : global::Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<WebhookDeploymentProvider>().Keyed<IDeploymentProvider>("webhook");
        }
    }
}
