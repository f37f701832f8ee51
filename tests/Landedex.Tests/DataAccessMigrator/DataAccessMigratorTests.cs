/*
 * Checks the data access migrations for SQLite, PostgreSQL and SQL Server against the EF Core
 * model, and runs the migrator Program to copy data between databases. The PostgreSQL tests need a
 * running server and start from a dropped database that Migrate creates again. The SQLite tests
 * use an in-memory database or temporary files, and the SQL Server test only generates a script.
 * The copy tests call Program's entry point in this process, while the argument check starts it as
 * its own dotnet process to read its exit code.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Landedex.DataAccess;
using Landedex.DataAccess.Migrator;
using Landedex.DataAccess.PostgreSQL;
using Landedex.DataAccess.SQLite;
using Landedex.DataAccess.SqlServer;
using Landedex.Entities;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql;
using Xunit;

namespace Landedex.Tests.DataAccessMigrator
{
    public class DataAccessMigratorTests
    {
        // The PostgreSQL server the tests use; .ci/run starts it with this user.
        static readonly string PostgresServer = Environment.GetEnvironmentVariable("LANDEDEX_TEST_POSTGRES")
            ?? "Host=localhost;Username=landedex;Password=landedex";

        /// <summary>
        /// Connects to the postgres maintenance database with a three-second timeout and drops the
        /// named database with FORCE, so leftover sessions from an earlier run cannot block the
        /// drop. It returns a connection string for that database, which Migrate creates again.
        /// </summary>
        static string PostgresDatabase(string name)
        {
            using (var connection = new NpgsqlConnection(PostgresServer + ";Database=postgres;Timeout=3"))
            {
                connection.Open();
                new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{name}\" WITH (FORCE)", connection).ExecuteNonQuery();
            }
            return PostgresServer + ";Database=" + name;
        }

        static LandedexDatabaseContext Context(string provider, string connectionString)
        {
            // Uses the migrator's own GetContext, so each test gets the same provider-specific
            // context the copy tool uses.
            return new Program().GetContext(provider, connectionString);
        }

        // Every table and column of the context's model must be in the database the migrations built.
        static void AssertSchemaMatchesModel(LandedexDatabaseContext context)
        {
            foreach (var entity in context.Model.GetEntityTypes())
            {
                var columns = string.Join(", ", entity.GetProperties().Select(p => "\"" + p.GetColumnName() + "\""));
                // WHERE 1 = 0 returns no rows, but the database still resolves every named table
                // and column, so any missing one makes ExecuteSqlRaw throw.
                context.Database.ExecuteSqlRaw($"SELECT {columns} FROM \"{entity.GetTableName()}\" WHERE 1 = 0");
            }
        }

        [Fact]
        public void SQLiteMigrationsBuildTheModelSchema()
        {
            // An in-memory SQLite database lasts only while its connection is open, so the
            // connection is opened here and handed to the context.
            using var connection = new SqliteConnection("Data Source=:memory:");
            connection.Open();
            var options = new DbContextOptionsBuilder<LandedexDatabaseContext>()
                .UseSqlite(connection, o => o.MigrationsAssembly("Landedex.DataAccess.SQLite")).Options;
            using var context = new SQLiteLandedexDatabaseContext(options);
            context.Database.Migrate();
            AssertSchemaMatchesModel(context);
        }

        [Fact]
        public void PostgreSQLMigrationsBuildTheModelSchema()
        {
            var connectionString = PostgresDatabase("landedex_test_schema");
            using var context = Context("PostgreSQL", connectionString);
            context.Database.Migrate();
            AssertSchemaMatchesModel(context);
            context.Database.EnsureDeleted();
        }

        [Fact]
        public void SqlServerMigrationsScriptTheModelSchema()
        {
            using var context = Context("SqlServer", "Server=localhost;Database=landedex");
            // GenerateScript turns all migrations into one SQL script without opening a
            // connection, so no SQL Server has to run.
            var script = context.GetService<IMigrator>().GenerateScript();
            foreach (var entity in context.Model.GetEntityTypes())
            {
                Assert.Contains($"CREATE TABLE [{entity.GetTableName()}]", script);
            }
            Assert.Contains("[CloudRegion] nvarchar(max) NOT NULL", script);
            Assert.Contains("CONSTRAINT [FK_PlanUpgrades_Plans_UpgradePlanId] FOREIGN KEY ([UpgradePlanId])", script);
        }

        [Fact]
        public void CopiesSQLiteDatabaseToPostgreSQL()
        {
            var destination = PostgresDatabase("landedex_test_copy");
            var file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "landedex-copy-test.db");
            // File.Delete does nothing if the file is missing. Pooling=false below lets the file
            // close as soon as each context is disposed.
            System.IO.File.Delete(file);
            using (var source = Context("SQLite", "Data Source=" + file + ";Pooling=false"))
            {
                source.Database.Migrate();
                var account = new Account { Name = "acme", Created = DateTimeOffset.UtcNow };
                source.Accounts.Add(account);
                source.Users.Add(new User { FullName = "Ann", Email = "ann@example.test", Created = DateTimeOffset.UtcNow });
                source.SpamEmails.Add(new SpamEmail { Domain = "spam.test" });
                // A system image with no account. Together with the custom image below, the source
                // holds image ids 1 and 2, which is why the image added after the copy must get 3.
                source.BuildWorkerImages.Add(new BuildWorkerImage { Name = "Ubuntu", IsSystem = true });
                // Saved in steps so generated keys exist before they are used. The account's id
                // goes into the environment, cloud, image and project, the project's id into the
                // build, and the build's id back into the project's CurrentBuildId.
                source.SaveChanges();
                var environment = new BuildEnvironment { AccountId = account.AccountId, Name = "linux", CloudType = "Process", CloudRegion = "local", VmSize = "small", Status = "Ready", Created = DateTimeOffset.UtcNow };
                source.BuildClouds.Add(new BuildCloud { AccountId = account.AccountId, BuildEnvironment = environment, Name = "proc", Created = DateTimeOffset.UtcNow });
                source.BuildWorkerImages.Add(new BuildWorkerImage { AccountId = account.AccountId, BuildEnvironment = environment, Name = "custom" });
                var project = new Project { AccountId = account.AccountId, Name = "web", Slug = "web", Created = DateTimeOffset.UtcNow };
                source.Projects.Add(project);
                source.SaveChanges();
                var build = new Build { ProjectId = project.ProjectId, Version = "1.0.1", Created = DateTimeOffset.UtcNow };
                source.Builds.Add(build);
                source.SaveChanges();
                project.CurrentBuildId = build.BuildId;
                source.SaveChanges();
            }

            // --all-tables true also copies tables such as SpamEmails, which
            // SkipsFilterTablesWithoutAllTables shows are left out otherwise.
            typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { new[] {
                "--src-provider", "SQLite", "--src-connection-string", "Data Source=" + file + ";Pooling=false",
                "--dest-provider", "PostgreSQL", "--dest-connection-string", destination, "--all-tables", "true" } });

            using var copy = Context("PostgreSQL", destination);
            Assert.Equal("ann@example.test", copy.Users.Single().Email);
            var copied = copy.Projects.Single();
            // CurrentBuildId still points at the copied build, so ids were kept rather than
            // assigned anew.
            Assert.Equal(copy.Builds.Single().BuildId, copied.CurrentBuildId);
            // The sequences follow the copied ids, so a new row gets the next id.
            var next = new Project { AccountId = copied.AccountId, Name = "api", Slug = "api", Created = DateTimeOffset.UtcNow };
            copy.Projects.Add(next);
            copy.SaveChanges();
            Assert.Equal(copied.ProjectId + 1, next.ProjectId);
            var image = new BuildWorkerImage { Name = "next" };
            copy.BuildWorkerImages.Add(image);
            copy.SaveChanges();
            Assert.Equal(3, image.BuildWorkerImageId);
            // The environment was saved only through the cloud's and the image's navigation, yet
            // exactly one row exists and the cloud refers to it.
            Assert.Equal(copy.BuildEnvironments.Single().BuildEnvironmentId, copy.BuildClouds.Single().BuildEnvironmentId);
            Assert.Equal("spam.test", copy.SpamEmails.Single().Domain);
            copy.Database.EnsureDeleted();
        }

        [Fact]
        public void SkipsFilterTablesWithoutAllTables()
        {
            var source = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "landedex-skip-src.db");
            var destination = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "landedex-skip-dest.db");
            System.IO.File.Delete(source);
            System.IO.File.Delete(destination);
            using (var context = Context("SQLite", "Data Source=" + source + ";Pooling=false"))
            {
                context.Database.Migrate();
                context.SpamEmails.Add(new SpamEmail { Domain = "spam.test" });
                context.SaveChanges();
            }

            typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { new[] {
                "--src-provider", "SQLite", "--src-connection-string", "Data Source=" + source + ";Pooling=false",
                "--dest-provider", "SQLite", "--dest-connection-string", "Data Source=" + destination + ";Pooling=false" } });

            using var copy = Context("SQLite", "Data Source=" + destination + ";Pooling=false");
            Assert.Empty(copy.SpamEmails);
        }

        [Fact]
        public void MissingArgumentIsReportedWithExitCode1()
        {
            // Started as a separate dotnet process running the migrator assembly, so its console
            // output and exit code can be read.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(typeof(Program).Assembly.Location);
            start.ArgumentList.Add("--src-provider");
            start.ArgumentList.Add("SQLite");
            using var process = Process.Start(start);
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Contains("Missing argument: src-connection-string", output);
            Assert.Equal(1, process.ExitCode);
        }
    }
}
