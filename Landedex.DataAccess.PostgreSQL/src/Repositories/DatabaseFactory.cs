/*
 * Gives the base factory a delegate that turns context options into a PostgreSQL database context.
 */
using Landedex.DataAccess;
using Landedex.DataAccess.PostgreSQL;
using Landedex.Services;
using Microsoft.EntityFrameworkCore;

namespace Landedex.Repositories
{
    /// <summary>
    /// The PostgreSQL context of the Database.PostgreSqlConnectionString setting, with this
    /// assembly's migrations.
    /// </summary>
    public class DatabaseFactory : DatabaseFactoryBase
    {
        /// <summary>
        /// The connection string is read inside the delegate, so it is fetched each time a context
        /// is built, not once here.
        /// </summary>
        public DatabaseFactory(IApplicationSettings appSettings)
            : base(options => new PostgreSQLLandedexDatabaseContext(options
                .UseNpgsql(appSettings.GetSetting(Setting.Database.PostgreSqlConnectionString), o => o.MigrationsAssembly("Landedex.DataAccess.PostgreSQL"))
                .Options))
        {
        }
    }
}
