/*
 * Registers the BinTray provider with Autofac as the IDeploymentProvider keyed "bintray".
 */
using Autofac;

namespace Landedex.Deploy.BinTray
{
    public class Module : global::Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<BinTrayDeploymentProvider>().Keyed<IDeploymentProvider>("bintray");
        }
    }
}
