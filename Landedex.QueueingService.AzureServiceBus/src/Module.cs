/*
 * Registers the Azure Service Bus QueueingService with Autofac as the one shared IQueueingService
 * instance for the container.
 */
using Landedex.Services;
using Autofac;

namespace Landedex.QueueingService.AzureServiceBus
{
    public class Module : Autofac.Module
    {
        public bool Development { get; set; }

        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<QueueingService>()
                .As<IQueueingService>()
                .SingleInstance();
        }
    }
}
