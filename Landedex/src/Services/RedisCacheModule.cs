using Autofac;

namespace Landedex.Services
{
    /// <summary>
    /// Registers RedisCacheService as one ICacheService instance; if several modules register
    /// ICacheService, Autofac resolves the last one registered.
    /// </summary>
    public class RedisCacheModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<RedisCacheService>().As<ICacheService>().SingleInstance();
        }
    }
}
