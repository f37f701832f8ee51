/*
 * Autofac module that makes IApplicationSettings resolve to ApplicationSettings, using Autofac's
 * default per-dependency lifetime.
 */
using Landedex.Services;
using Autofac;

namespace Landedex.Configuration
{
    public class Module : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ApplicationSettings>().As<IApplicationSettings>();
        }
    }
}
