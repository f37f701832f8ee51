/*
 * Copies the contents of one Landedex database into another, where source and destination may use
 * different providers (SqlServer, PostgreSQL or SQLite). Main reads four required command-line
 * settings and an optional all-tables flag. It builds one EF Core context per side with GetContext
 * and applies the schema migrations to the destination. It then asks CreateMigrator for a migrator
 * matching the destination provider. The migrator copies tables in a fixed order between
 * OnBeforeMigration and OnAfterMigration, with one extra pass over Projects to restore a reference
 * that cannot be written on first insert.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.DataAccess.PostgreSQL;
using Landedex.DataAccess.SQLite;
using Landedex.DataAccess.SqlServer;
using Landedex.Utilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace Landedex.DataAccess.Migrator
{
    class Program
    {
        /// <summary>
        /// Settings come from the command line, for example --src-provider SQLite
        /// --src-connection-string "Data Source=a.db". A missing or empty required setting prints
        /// its name and ends the process with exit code 1 before any database is touched.
        /// </summary>
        static async Task Main(string[] args)
        {
            // Sends Trace output to the console so the TraceInformation progress lines below are
            // visible while the migration runs.
            Trace.Listeners.Add(new ConsoleTraceListener());

            var configuration = new ConfigurationBuilder()
                .AddCommandLine(args)
                .Build();

            // These start as null because the compiler cannot tell that Environment.Exit in the
            // catch block never returns, so they must be definitely assigned before use after the
            // try.
            string sourceProvider = null;
            string sourceConnectionString = null;
            string destProvider = null;
            string destConnectionString = null;
            bool migrateAllTables = false;

            try
            {
                sourceProvider = configuration.GetValue<string>("src-provider");
                // IsNullOrEmpty makes an empty value like --src-provider "" count as missing, the
                // same as an absent key.
                if (string.IsNullOrEmpty(sourceProvider))
                {
                    // The exception is used only to jump to the catch block, whose message reads
                    // the setting name back from ParamName.
                    throw new ArgumentNullException("src-provider");
                }

                sourceConnectionString = configuration.GetValue<string>("src-connection-string");
                if (string.IsNullOrEmpty(sourceConnectionString))
                {
                    throw new ArgumentNullException("src-connection-string");
                }

                destProvider = configuration.GetValue<string>("dest-provider");
                if (string.IsNullOrEmpty(destProvider))
                {
                    throw new ArgumentNullException("dest-provider");
                }

                destConnectionString = configuration.GetValue<string>("dest-connection-string");
                if (string.IsNullOrEmpty(destConnectionString))
                {
                    throw new ArgumentNullException("dest-connection-string");
                }

                // Optional: when the key is absent GetValue<bool> returns false, so only the
                // tables listed after the if block are copied.
                migrateAllTables = configuration.GetValue<bool>("all-tables");
            }
            catch (ArgumentNullException exception)
            {
                Console.WriteLine("Missing argument: " + exception.ParamName);
                Environment.Exit(1);
            }

            var p = new Program();

            // Both contexts stay open for the whole copy and are disposed in reverse order at the
            // end. An unknown provider name makes GetContext throw an ArgumentException that
            // nothing here catches.
            using (var srcContext = p.GetContext(sourceProvider, sourceConnectionString))
            using (var destContext = p.GetContext(destProvider, destConnectionString))
            {
                Trace.TraceInformation("Source provider: {0}", sourceProvider);
                Trace.TraceInformation("Destination provider: {0}", destProvider);
                Trace.TraceInformation("Applying database schema migrations to a destination database");

                // The destination schema must exist before any rows are written. This applies the
                // pending migrations from the migrations assembly that GetContext set for the
                // destination provider.
                await destContext.Database.MigrateAsync();

                // The migrator is picked by the destination provider, because it is the side being
                // written to; the source provider only decides how rows are read.
                var migrator = p.CreateMigrator(destProvider, srcContext, destContext);

                Trace.TraceInformation("Execute OnBeforeMigration()");
                migrator.OnBeforeMigration();

                if (migrateAllTables)
                {
                    // Tables copied only when all-tables is set; without the flag they are left
                    // empty in the destination.
                    migrator.MigrateTable(t => t.SpamEmails);
                    migrator.MigrateTable(t => t.FreeEmails);
                    migrator.MigrateTable(t => t.BlacklistedIPs);
                    // Calls differ in whether they pass a second lambda naming the entity's key
                    // property; the order of calls follows the references between tables, so
                    // referenced rows are copied first.
                    migrator.MigrateTable(t => t.ServerActivations, c => c.ServerActivationId);
                    migrator.MigrateTable(t => t.Newsletters, c => c.NewsletterId);
                    migrator.MigrateTable(t => t.QueueMessages);
                }

                migrator.MigrateTable(t => t.SystemSettings);
                migrator.MigrateTable(t => t.EventLog);
                // BuildWorkerImages is copied in two parts. Images with no AccountId go now;
                // images that belong to an account go at 115, after Accounts at 97 exist in the
                // destination.
                migrator.SaveEntities(t => t.BuildWorkerImages, srcContext.BuildWorkerImages.Where(b => b.AccountId == null), true);
                migrator.MigrateTable(t => t.Plans);
                migrator.MigrateTable(t => t.PlanUpgrades);
                migrator.MigrateTable(t => t.Accounts, c => c.AccountId);
                migrator.MigrateTable(t => t.AccountRetentionPolicies);
                migrator.MigrateTable(t => t.Roles, c => c.RoleId);
                migrator.MigrateTable(t => t.Users, c=> c.UserId);
                migrator.MigrateTable(t => t.Schedules, c=> c.ScheduleId);
                migrator.MigrateTable(t => t.GitHubTeams, c => c.GitHubTeamId);
                migrator.MigrateTable(t => t.GitHubAppInstallations, c => c.GitHubAppInstallationId);
                migrator.MigrateTable(t => t.GitHubMarketplacePurchases);
                migrator.MigrateTable(t => t.AccountUsers);
                migrator.MigrateTable(t => t.UserInvitations);
                migrator.MigrateTable(t => t.BuildEnvironments, c => c.BuildEnvironmentId);
                migrator.MigrateTable(t => t.BuildClouds, c => c.BuildCloudId);
                migrator.MigrateTable(t => t.BuildCloudSettings);
                migrator.MigrateTable(t => t.BuildCloudGroups, c=>c.BuildCloudGroupId);
                migrator.MigrateTable(t => t.ArtifactStorages, c => c.ArtifactStorageId);
                migrator.MigrateTable(t => t.ArtifactStorageSettings);
                migrator.MigrateTable(t => t.BuildCaches, c => c.BuildCacheId);
                migrator.MigrateTable(t => t.BuildCacheSettings);
                migrator.SaveEntities(t => t.BuildWorkerImages, srcContext.BuildWorkerImages.Where(b => b.AccountId != null), true);
                // Because BuildWorkerImages was written by two SaveEntities calls, its table and
                // key column are handed to OnAfterTableMigration explicitly once both parts are
                // saved.
                migrator.OnAfterTableMigration<BuildWorkerImage>("BuildWorkerImages", "BuildWorkerImageId");
                // Projects are inserted with CurrentBuildId cleared because Builds are copied only
                // later at 121; the real value is written back by the loop after
                // BuildConfigurations.
                migrator.MigrateTable(t => t.Projects, c => c.ProjectId, e => e.CurrentBuildId = null);
                migrator.MigrateTable(t => t.BuildTags, c => c.BuildTagId);
                migrator.MigrateTable(t => t.BuildBranches, c => c.BuildBranchId);
                migrator.MigrateTable(t => t.BuildPullRequests, c => c.BuildPullRequestId);
                migrator.MigrateTable(t => t.Builds, c => c.BuildId);
                migrator.MigrateTable(t => t.BuildMessages, c => c.BuildMessageId);
                migrator.MigrateTable(t => t.ProjectAccessRights);
                migrator.MigrateTable(t => t.ProjectDeployKeys);
                migrator.MigrateTable(t => t.ProjectRetentionPolicies);
                migrator.MigrateTable(t => t.ProjectTags, c => c.ProjectTagId);
                migrator.MigrateTable(t => t.BuildConfigurations);

                // Clean foreign key dependency.
                foreach (var batch in srcContext.Projects
                    .Batch(100))
                {
                    // Reads every project again from the source, this time with its original
                    // CurrentBuildId, now that the builds it can point to exist in the
                    // destination.
                    foreach (var project in batch)
                    {
                        // Attach starts tracking the project as unchanged, and Update then marks
                        // all of its properties modified. SaveChanges therefore sends an UPDATE
                        // for a row already inserted, not a second INSERT, and CurrentBuildId is
                        // written with the rest.
                        destContext.Attach(project);
                        destContext.Update(project);
                    }

                    // One SaveChanges per batch, so 250 projects are saved in three round trips of
                    // 100, 100 and 50.
                    destContext.SaveChanges();
                }

                // Deployment and job tables are copied only after the project rows are complete.
                migrator.MigrateTable(t => t.DeploymentEnvironments, c => c.DeploymentEnvironmentId);
                migrator.MigrateTable(t => t.DeploymentEnvironmentSettings);
                migrator.MigrateTable(t => t.DeploymentEnvironmentTags, c => c.DeploymentEnvironmentTagId);
                migrator.MigrateTable(t => t.DeploymentEnvironmentAccessRights);
                migrator.MigrateTable(t => t.DeploymentEnvironmentProjects);
                migrator.MigrateTable(t => t.Jobs);
                migrator.MigrateTable(t => t.JobMessages, c => c.JobMessageId);
                migrator.MigrateTable(t => t.BuildJobs);
                migrator.MigrateTable(t => t.BuildJobTests, c => c.BuildJobTestId);
                migrator.MigrateTable(t => t.BuildJobCompilationMessages, c => c.BuildJobCompilationMessageId);
                migrator.MigrateTable(t => t.BuildJobPerformanceCounters);
                migrator.MigrateTable(t => t.Artifacts, c => c.ArtifactId);
                migrator.MigrateTable(t => t.NuGetFeeds, c => c.NuGetFeedId);
                migrator.MigrateTable(t => t.NuGetPackages, c => c.NuGetPackageId);
                migrator.MigrateTable(t => t.NuGetFeedPackages);
                migrator.MigrateTable(t => t.Deployments, c => c.DeploymentId);
                migrator.MigrateTable(t => t.DeploymentSettings);
                migrator.MigrateTable(t => t.DeploymentJobs);
                migrator.MigrateTable(t => t.DeploymentMessages, c => c.DeploymentMessageId);
                migrator.MigrateTable(t => t.AccountQueuedJobs);
                migrator.MigrateTable(t => t.BuildCloudJobs);

                Trace.TraceInformation("Execute OnAfterMigration()");
                // Runs last while both contexts are still open, after every table including the
                // optional ones has been copied.
                migrator.OnAfterMigration();
            }
        }

        /// <summary>
        /// Matches the provider name case-insensitively, so "postgresql" selects PostgreSQL. Each
        /// branch sets that provider's migrations assembly so MigrateAsync finds the right
        /// migrations, and returns that provider's context subclass. Any other name throws an
        /// ArgumentException listing the valid names.
        /// </summary>
        public LandedexDatabaseContext GetContext(string providerName, string connectionString)
        {
            var optionsBuilder = new DbContextOptionsBuilder<LandedexDatabaseContext>();

            if ("SqlServer".Equals(providerName, StringComparison.OrdinalIgnoreCase))
            {
                optionsBuilder.UseSqlServer(connectionString,
                    options =>
                    {
                        options.MigrationsAssembly("Landedex.DataAccess.SqlServer");
                    });
                return new SqlServerLandedexDatabaseContext(optionsBuilder.Options);
            }
            if ("PostgreSQL".Equals(providerName, StringComparison.OrdinalIgnoreCase))
            {
                optionsBuilder.UseNpgsql(connectionString,
                    options =>
                    {
                        options.MigrationsAssembly("Landedex.DataAccess.PostgreSQL");
                    });
                return new PostgreSQLLandedexDatabaseContext(optionsBuilder.Options);
            }
            if ("SQLite".Equals(providerName, StringComparison.OrdinalIgnoreCase))
            {
                optionsBuilder.UseSqlite(
                    connectionString,
                    options =>
                    {
                        options.MigrationsAssembly("Landedex.DataAccess.SQLite");
                    });

                return new SQLiteLandedexDatabaseContext(optionsBuilder.Options);
            }

            throw new ArgumentException("Valid database providers: SqlServer, PostgreSQL, SQLite.");
        }

        /// <summary>
        /// Uses the same case-insensitive name matching as GetContext and returns the provider's
        /// migrator bound to both contexts; an unknown name throws the same ArgumentException.
        /// </summary>
        public DatabaseMigratorBase CreateMigrator(string providerName, LandedexDatabaseContext srcContext, LandedexDatabaseContext destContext)
        {
            if ("SqlServer".Equals(providerName, StringComparison.OrdinalIgnoreCase))
            {
                return new SqlServerDatabaseMigrator(srcContext, destContext);
            }
            if ("PostgreSQL".Equals(providerName, StringComparison.OrdinalIgnoreCase))
            {
                return new PostgreSQLDatabaseMigrator(srcContext, destContext);
            }
            if ("SQLite".Equals(providerName, StringComparison.OrdinalIgnoreCase))
            {
                return new SQLiteDatabaseMigrator(srcContext, destContext);
            }

            throw new ArgumentException("Valid database providers: SqlServer, PostgreSQL, SQLite.");
        }
    }
}
