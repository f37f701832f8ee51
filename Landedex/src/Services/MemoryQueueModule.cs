/*
 * Registers MemoryQueueingService as one IQueueingService instance shared across the whole
 * container.
 */
using Autofac;

namespace Landedex.Services
{
    public class MemoryQueueModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<MemoryQueueingService>().As<IQueueingService>().SingleInstance();
        }
    }
}
