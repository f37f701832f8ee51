/*
 * Registers the WebDeploy deployment provider with Autofac under the key "webdeploy" for
 * IDeploymentProvider lookups.
 */
using Autofac;

namespace Landedex.Deploy.WebDeploy
{
    public class Module : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<WebDeployDeploymentProvider>().Keyed<IDeploymentProvider>("webdeploy");
        }
    }
}
