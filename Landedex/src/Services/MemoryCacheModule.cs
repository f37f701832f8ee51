/*
 * Registers MemoryCacheService as one ICacheService instance shared across the whole container.
 */
using Autofac;

namespace Landedex.Services
{
    public class MemoryCacheModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<MemoryCacheService>().As<ICacheService>().SingleInstance();
        }
    }
}
