using Landedex.DataAccess;
using Landedex.DataAccess.SqlServer;
using Landedex.Services;
using Microsoft.EntityFrameworkCore;

namespace Landedex.Repositories
{
    /// <summary>
    /// The SQL Server context of the Database.SqlServerConnectionString setting, with this
    /// assembly's migrations.
    /// </summary>
    public class DatabaseFactory : DatabaseFactoryBase
    {
        public DatabaseFactory(IApplicationSettings appSettings)
            : base(options => new SqlServerLandedexDatabaseContext(options
                .UseSqlServer(appSettings.GetSetting(Setting.Database.SqlServerConnectionString), o => o.MigrationsAssembly("Landedex.DataAccess.SqlServer"))
                .Options))
        {
        }
    }
}
