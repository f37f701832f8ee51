/*
 * Registers the SQL database deployment provider with Autofac under the key "SqlDatabase".
 */
using Landedex.Deploy.SqlDatabase;
using Autofac;

namespace Landedex.Deploy.SqlDatabase.IoC
{
    public class ProvidersModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // With no lifetime set, Autofac builds a new provider on each keyed resolve.
            builder.RegisterType<SqlDatabaseDeploymentProvider>().Keyed<IDeploymentProvider>("SqlDatabase");
        }
    }
}
