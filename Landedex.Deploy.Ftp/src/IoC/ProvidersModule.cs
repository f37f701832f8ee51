/*
 * Registers FtpDeploymentProvider with Autofac as the IDeploymentProvider keyed "FTP".
 */
using Autofac;

namespace Landedex.Deploy.Ftp.IoC
{
    public class ProvidersModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<FtpDeploymentProvider>().Keyed<IDeploymentProvider>("FTP");
        }
    }
}
