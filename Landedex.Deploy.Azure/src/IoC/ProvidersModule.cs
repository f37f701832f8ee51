/*
 * Registers two deployment providers with Autofac, each under its own string key, so code
 * resolving IDeploymentProvider picks one by key.
 */
using Landedex.Deploy.Azure;
using Autofac;

namespace Landedex.Deploy.Azure.IoC
{
    public class ProvidersModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Resolving with any other key string finds no provider.
            builder.RegisterType<AzureCloudServiceDeploymentProvider>().Keyed<IDeploymentProvider>("AzureCS");
            builder.RegisterType<AzureBlobDeploymentProvider>().Keyed<IDeploymentProvider>("AzureBlob");
        }
    }
}
