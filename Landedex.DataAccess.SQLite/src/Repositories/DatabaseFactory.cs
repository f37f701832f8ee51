/*
 * Builds the single SQLite database context that the repositories share, reading the data
 * directory and connection string from application settings. The context is created lazily on the
 * first GetContext or Context call and is then reused by every later call on the same factory.
 * Dispose releases that context.
 */
using System;
using System.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Landedex.DataAccess;
using Landedex.DataAccess.SQLite;
using Landedex.Services;
using Landedex.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Landedex.Repositories
{
    public class DatabaseFactory : IDatabaseFactory, IDisposable
    {
        private readonly Lazy<SQLiteLandedexDatabaseContext> _context;

        protected SQLiteLandedexDatabaseContext Context
        {
            get { return _context.Value; }
        }

        private ILoggerFactory GetLoggerFactory()
        {
            IServiceCollection serviceCollection = new ServiceCollection();
            serviceCollection.AddLogging(builder =>
                builder
                    .AddConsole()
                    .AddFilter(DbLoggerCategory.Database.Command.Name, LogLevel.Information));
            return serviceCollection.BuildServiceProvider()
                .GetService<ILoggerFactory>();
        }

        public DatabaseFactory(IApplicationSettings appSettings)
        {
            // Lazy's default thread-safe mode runs this factory once even under concurrent first
            // access, so callers share one context.
            _context = new Lazy<SQLiteLandedexDatabaseContext>(() =>
            {
                string dataDir = Environment.ExpandEnvironmentVariables(appSettings.GetSetting("System.DataDir"));
                // The directory is created up front so SQLite can create its database file inside
                // it.
                if (!Directory.Exists(dataDir))
                {
                    Directory.CreateDirectory(dataDir);
                }

                string connectionString = appSettings.GetSetting("Database.SQLiteConnectionString");
                // Trimming avoids a doubled separator: with dataDir "/var/lib/ldx/" and "Data
                // Source=[DataDir]/ldx.db", the result is "Data Source=/var/lib/ldx/ldx.db".
                connectionString = connectionString.Replace("[DataDir]", dataDir.TrimEnd('/', '\\'));
                if (!RuntimeInfo.IsWindows)
                {
                    // Off Windows, a leading home shorthand is expanded by hand from HOME.
                    connectionString = connectionString.Replace("~/", $"{Environment.GetEnvironmentVariable("HOME")}/");
                }
                connectionString = Environment.ExpandEnvironmentVariables(connectionString);
                var optionsBuilder = new DbContextOptionsBuilder<LandedexDatabaseContext>()
                    .UseLazyLoadingProxies()
                    .UseSqlite(connectionString, options => options.MigrationsAssembly("Landedex.DataAccess.SQLite"));
                return new SQLiteLandedexDatabaseContext(optionsBuilder.Options);
            });
        }

        public LandedexDatabaseContext GetContext()
        {
            return _context.Value;
        }

        public void Dispose()
        {
            _context.Value.Dispose();
        }
    }
}
