/*
 * Registers the RabbitMQ queueing service with Autofac as a single IQueueingService instance
 * shared across the container.
 */
using Autofac;
using Landedex.Services;

namespace Landedex.QueueingService.RabbitMQ
{
    public class Module : Autofac.Module
    {
        public bool Development { get; set; }

        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<QueueingService>().As<IQueueingService>().SingleInstance();
        }
    }
}
