/*
 * Runs the same repository tests against SQLite and against PostgreSQL. RepositoryDatabases is a
 * class fixture that builds one container per provider on first use, migrates that provider's
 * database and hands out lifetime scopes. On disposal it drops the PostgreSQL database, disposes
 * the containers and deletes the data folder. Each test creates its own account through
 * NewAccount, saves entities through the database context and the unit of work, and then checks
 * what the project, environment, deployment and artifact repositories return: filtering by
 * account, role access and deletion, plus ordering, offsets, page counts and tags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autofac;
using Landedex.Entities;
using Landedex.Repositories;
using Landedex.Services;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Landedex.Server.Tests.Repositories
{
    /// <summary>
    /// One database a provider for the test run, brought up by the provider's migrations through
    /// the container the server builds: the data access module and the provider's module.
    /// </summary>
    public sealed class RepositoryDatabases : IDisposable
    {
        // The PostgreSQL server the tests use; .ci/run starts it with this user.
        static readonly string PostgresServer = Environment.GetEnvironmentVariable("LANDEDEX_TEST_POSTGRES")
            ?? "Host=localhost;Username=landedex;Password=landedex";

        /// <summary>
        /// A temporary folder unique to the run, used as System.DataDir. The SQLite connection
        /// string refers to it as [DataDir].
        /// </summary>
        readonly string dataDir = Path.Combine(Path.GetTempPath(), "landedex-repositories-" + Guid.NewGuid().ToString("N"));
        readonly Dictionary<string, IContainer> containers = new Dictionary<string, IContainer>();

        /// <summary>
        /// Serves only the values set in Scope. Unknown names give null, and GetSettings always
        /// returns a new default-constructed object.
        /// </summary>
        class Settings : IApplicationSettings
        {
            public Dictionary<string, string> Values = new Dictionary<string, string>();

            public T GetSettings<T>() where T : new()
            {
                return new T();
            }

            public string GetSetting(string settingName)
            {
                return Values.TryGetValue(settingName, out var value) ? value : null;
            }
        }

        public ILifetimeScope Scope(string provider)
        {
            // The lock ensures that each provider's container is built and migrated only once,
            // even when Scope is called from several threads.
            lock (containers)
            {
                if (!containers.TryGetValue(provider, out var container))
                {
                    var settings = new Settings();
                    settings.Values["System.DataDir"] = dataDir;
                    settings.Values["Database.SQLiteConnectionString"] = "Data Source=[DataDir]/landedex.db;Pooling=False";
                    // A new GUID in the database name gives each run its own PostgreSQL database,
                    // which Dispose drops again.
                    settings.Values["Database.PostgreSqlConnectionString"] = PostgresServer + ";Database=landedex_repositories_" + Guid.NewGuid().ToString("N");

                    var builder = new ContainerBuilder();
                    builder.RegisterInstance(settings).As<IApplicationSettings>();
                    builder.RegisterModule<Landedex.DataAccess.Module>();
                    // Only "SQLite" selects the SQLite module. Any other name gets PostgreSQL.
                    builder.RegisterModule(provider == "SQLite" ? new Landedex.DataAccess.SQLite.Module() : (Autofac.Module)new Landedex.DataAccess.PostgreSQL.Module());
                    container = containers[provider] = builder.Build();
                    using var scope = container.BeginLifetimeScope();
                    // Migrations run on a short-lived scope, so the schema exists before any test
                    // scope is handed out.
                    scope.Resolve<IDatabaseFactory>().GetContext().Database.Migrate();
                }
                // Each call returns a new scope that the caller disposes. The container lives
                // until the fixture is disposed.
                return container.BeginLifetimeScope();
            }
        }

        public void Dispose()
        {
            // Only PostgreSQL needs its database dropped, because the SQLite file goes away with
            // the data folder. The drop needs a live container, so it runs before the containers
            // are disposed.
            if (containers.TryGetValue("PostgreSQL", out var postgres))
            {
                using var scope = postgres.BeginLifetimeScope();
                scope.Resolve<IDatabaseFactory>().GetContext().Database.EnsureDeleted();
            }
            foreach (var container in containers.Values)
            {
                container.Dispose();
            }
            if (Directory.Exists(dataDir))
            {
                Directory.Delete(dataDir, true);
            }
        }
    }

    public class RepositoryTests : IClassFixture<RepositoryDatabases>
    {
        readonly RepositoryDatabases databases;

        public RepositoryTests(RepositoryDatabases databases)
        {
            this.databases = databases;
        }

        /// <summary>
        /// A single timestamp for the class gives every entity the same Created value. Artifact
        /// ages are counted back from it.
        /// </summary>
        static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

        // An account of its own for each test, with a role, saved through the unit of work.
        static (Account account, Role role) NewAccount(ILifetimeScope scope)
        {
            var account = new Account { Name = "acme-" + Guid.NewGuid().ToString("N"), Created = Now };
            var role = new Role { Account = account, Name = "Developer", Created = Now };
            scope.Resolve<IAccountRepository>().Add(account);
            scope.Resolve<IRoleRepository>().Add(role);
            // Commit saves the account and the role, which gives them the ids the tests pass to
            // the repositories.
            scope.Resolve<IUnitOfWork>().Commit();
            return (account, role);
        }

        static Project NewProject(Account account, string name, params string[] tags)
        {
            var project = new Project { Account = account, Name = name, Slug = name, Created = Now };
            foreach (var tag in tags)
            {
                project.Tags.Add(new ProjectTag { Name = tag });
            }
            return project;
        }

        static Landedex.Entities.ProjectAccessRight View(Role role, bool allowed)
        {
            return new Landedex.Entities.ProjectAccessRight { Role = role, RightName = "View", Allowed = allowed };
        }

        /// <summary>
        /// AddRange tracks the given entities, along with the new objects they reach through
        /// navigation properties, in the scope's context. Commit then saves all of them.
        /// </summary>
        static void Save(ILifetimeScope scope, params object[] entities)
        {
            var context = scope.Resolve<IDatabaseFactory>().GetContext();
            context.AddRange(entities);
            scope.Resolve<IUnitOfWork>().Commit();
        }

        // A build made the project's current build, so the paged list shows the project.
        static Build Built(ILifetimeScope scope, Project project, string version)
        {
            var build = new Build { Project = project, Version = version, Created = Now };
            Save(scope, build);
            // The build must be saved first so that BuildId is set. A second commit then stores
            // the project's CurrentBuildId.
            project.CurrentBuildId = build.BuildId;
            scope.Resolve<IUnitOfWork>().Commit();
            return build;
        }

        [Theory]
        [InlineData("SQLite")]
        [InlineData("PostgreSQL")]
        public void ProjectsAreTheAccountsOwnThatTheRoleMayView(string provider)
        {
            using var scope = databases.Scope(provider);
            var (account, role) = NewAccount(scope);
            var (other, _) = NewAccount(scope);
            var denied = NewProject(account, "denied");
            denied.AccessRights.Add(View(role, false));
            var allowed = NewProject(account, "allowed");
            allowed.AccessRights.Add(View(role, true));
            var deleted = NewProject(account, "deleted");
            deleted.IsDeleted = true;
            // Of the account's projects, "open" has no access rule, "denied" forbids View to the
            // role, "allowed" grants it, and "deleted" is marked deleted. "elsewhere" belongs to
            // the other account.
            Save(scope, NewProject(account, "open"), denied, allowed, deleted, NewProject(other, "elsewhere"));

            var projects = scope.Resolve<IProjectRepository>();
            // With false, projects without a rule count as visible, giving allowed and open in
            // name order. With true, only the project with an explicit allowed View right remains.
            Assert.Equal(new[] { "allowed", "open" }, projects.GetProjects(account.AccountId, role.RoleId, false).Select(p => p.Name));
            Assert.Equal(new[] { "allowed" }, projects.GetProjects(account.AccountId, role.RoleId, true).Select(p => p.Name));
        }

        [Theory]
        [InlineData("SQLite")]
        [InlineData("PostgreSQL")]
        public void ProjectsPagedListBuiltProjectsLastBuiltFirstByPageNameAndTag(string provider)
        {
            using var scope = databases.Scope(provider);
            var (account, role) = NewAccount(scope);
            var alpha = NewProject(account, "alpha", "web");
            var beta = NewProject(account, "beta", "api");
            var gamma = NewProject(account, "gamma", "web");
            // The unbuilt project never gets a current build, so it is left out of the list, but
            // its tag still shows up in Tags.
            Save(scope, alpha, beta, gamma, NewProject(account, "unbuilt", "old"));
            Built(scope, alpha, "1.0.1");
            Built(scope, beta, "1.0.2");
            Built(scope, gamma, "1.0.3");

            var projects = scope.Resolve<IProjectRepository>();
            // After the role come the flag, the offset 0, the page size 2, a name filter and a tag
            // filter. The most recently built projects come first, gamma and then beta.
            var first = projects.GetProjectsPaged(account.AccountId, role.RoleId, false, 0, 2, null, null);
            Assert.Equal(new[] { "gamma", "beta" }, first.List.Select(p => p.Name));
            Assert.Equal("1.0.3", first.List[0].Builds.Single().Version);
            // Three built projects at two per page make two pages.
            Assert.Equal(2, first.TotalPages);
            // Tags lists each tag of the account's projects once, sorted and including the unbuilt
            // project's "old", even though "web" appears on two projects.
            Assert.Equal(new[] { "api", "old", "web" }, first.Tags);
            // The offset counts projects, not pages: an offset of 2 skips gamma and beta and
            // leaves alpha.
            Assert.Equal(new[] { "alpha" }, projects.GetProjectsPaged(account.AccountId, role.RoleId, false, 2, 2, null, null).List.Select(p => p.Name));
            Assert.Equal(new[] { "gamma", "alpha" }, projects.GetProjectsPaged(account.AccountId, role.RoleId, false, 0, 2, null, "web").List.Select(p => p.Name));
            // The name filter matches part of a name: "et" occurs only in "beta".
            Assert.Equal(new[] { "beta" }, projects.GetProjectsPaged(account.AccountId, role.RoleId, false, 0, 2, "et", null).List.Select(p => p.Name));
        }

        [Theory]
        [InlineData("SQLite")]
        [InlineData("PostgreSQL")]
        public void EnvironmentProjectsFollowTheProjectsMode(string provider)
        {
            using var scope = databases.Scope(provider);
            var (account, role) = NewAccount(scope);
            var listed = NewProject(account, "listed");
            var environment = new DeploymentEnvironment { Account = account, Name = "production", Created = Now };
            // Only "listed" is linked to the environment. The mode picks all projects, only the
            // linked ones, or only the rest.
            environment.Projects = new List<DeploymentEnvironmentProject> { new DeploymentEnvironmentProject { Project = listed } };
            Save(scope, listed, NewProject(account, "unlisted"), environment);

            var projects = scope.Resolve<IProjectRepository>();

            IEnumerable<string> Names(int mode)
            {
                return projects.GetEnvironmentProjects(account.AccountId, role.RoleId, false, environment.DeploymentEnvironmentId, mode).Select(p => p.Name);
            }

            Assert.Equal(new[] { "listed", "unlisted" }, Names(DeploymentEnvironmentProjectsMode.All));
            Assert.Equal(new[] { "listed" }, Names(DeploymentEnvironmentProjectsMode.Include));
            Assert.Equal(new[] { "unlisted" }, Names(DeploymentEnvironmentProjectsMode.Exclude));
        }

        [Theory]
        [InlineData("SQLite")]
        [InlineData("PostgreSQL")]
        public void EnvironmentsAreTheAccountsOwnThatTheRoleMayViewByPage(string provider)
        {
            using var scope = databases.Scope(provider);
            var (account, role) = NewAccount(scope);
            var (other, _) = NewAccount(scope);

            DeploymentEnvironment Environment(Account owner, string name)
            {
                return new DeploymentEnvironment { Account = owner, Name = name, Created = Now };
            }

            var dev = Environment(account, "dev");
            dev.Tags.Add(new DeploymentEnvironmentTag { Name = "internal" });
            var prod = Environment(account, "prod");
            prod.AccessRights.Add(new Landedex.Entities.DeploymentEnvironmentAccessRight { Role = role, RightName = "View", Allowed = false });
            var qa = Environment(account, "qa");
            qa.AccessRights.Add(new Landedex.Entities.DeploymentEnvironmentAccessRight { Role = role, RightName = "View", Allowed = true });
            var stage = Environment(account, "stage");
            stage.IsDeleted = true;
            // dev has no rule and carries the only tag, prod denies View, qa allows it, stage is
            // deleted, test is plain, and external belongs to the other account.
            Save(scope, dev, prod, qa, stage, Environment(account, "test"), Environment(other, "external"));

            var environments = scope.Resolve<IDeploymentEnvironmentRepository>();
            Assert.Equal(new[] { "qa" }, environments.GetEnvironments(account.AccountId, role.RoleId, true).Select(e => e.Name));
            // The visible environments are dev, qa and test in name order, so the first page of
            // two holds dev and qa, and offset 2 leaves test.
            var first = environments.GetEnvironmentsPaged(account.AccountId, role.RoleId, false, 0, 2, null, null);
            Assert.Equal(new[] { "dev", "qa" }, first.List.Select(e => e.Name));
            Assert.Equal(2, first.TotalPages);
            Assert.Equal(new[] { "internal" }, first.Tags);
            Assert.Equal(new[] { "test" }, environments.GetEnvironmentsPaged(account.AccountId, role.RoleId, false, 2, 2, null, null).List.Select(e => e.Name));
        }

        [Theory]
        [InlineData("SQLite")]
        [InlineData("PostgreSQL")]
        public void DeploymentsAreListedNewestFirstFromTheStartIdWithoutDeleted(string provider)
        {
            using var scope = databases.Scope(provider);
            var (account, _) = NewAccount(scope);
            var project = NewProject(account, "web");
            var environment = new DeploymentEnvironment { Account = account, Name = "production", Created = Now };
            // Four deployments, of which the third (i == 3, which is ids[2]) is marked deleted.
            var deployments = Enumerable.Range(1, 4)
                .Select(i => new Deployment { Project = project, DeploymentEnvironment = environment, Status = "Success", IsDeleted = i == 3, Created = Now })
                .ToArray();
            Save(scope, deployments);
            var ids = deployments.Select(d => d.DeploymentId).ToArray();

            var repository = scope.Resolve<IDeploymentRepository>();
            // A start id of 0 gives the newest deployments, the two highest ids, and skips the
            // deleted ids[2].
            Assert.Equal(new[] { ids[3], ids[1] }, repository.GetProjectDeployments(project.ProjectId, 0, 2).Select(d => d.DeploymentId));
            // A nonzero start id includes that deployment and older ones, ids[1] and then ids[0],
            // even though the limit allows five.
            Assert.Equal(new[] { ids[1], ids[0] }, repository.GetProjectDeployments(project.ProjectId, ids[1], 5).Select(d => d.DeploymentId));
            var latest = repository.GetEnvironmentDeployments(environment.DeploymentEnvironmentId, 0, 1).Single();
            Assert.Equal(ids[3], latest.DeploymentId);
            // The environment list also fills the project's AccountName from its account.
            Assert.Equal(account.Name, latest.Project.AccountName);
        }

        [Theory]
        [InlineData("SQLite")]
        [InlineData("PostgreSQL")]
        public void OldArtifactsAreMarkedDeletedAndThenPurgedOnce(string provider)
        {
            using var scope = databases.Scope(provider);
            var (account, _) = NewAccount(scope);
            var build = new Build { Project = NewProject(account, "web"), Version = "1.0.1", Created = Now };
            // The artifacts reach the storage path and the storage id through this build job, and
            // the purge result below reports both.
            var job = new BuildJob { Job = new Job { JobId = Guid.NewGuid().ToString(), Created = Now }, Build = build, ArtifactsStoragePath = "web/1.0.1", ArtifactStorageId = 7 };

            Artifact Artifact(string name, int ageMonths)
            {
                return new Artifact { BuildJob = job, FileName = name, Created = Now.AddMonths(-ageMonths) };
            }

            Save(scope, Artifact("old.zip", 8), Artifact("aged.zip", 6), Artifact("new.zip", 1));

            var artifacts = scope.Resolve<IArtifactRepository>();
            // With a limit of five months, the 8- and 6-month-old artifacts are marked deleted. A
            // second call finds nothing left to mark.
            Assert.Equal(2, artifacts.DeleteOldArtifacts(5));
            Assert.Equal(0, artifacts.DeleteOldArtifacts(5));

            // Each purge returns marked artifacts only once. The call with true gives just old.zip
            // with its job's storage path and id, the next call gives the remaining one, and the
            // last call finds nothing.
            var purged = artifacts.PurgeDeletedArtifacts(7, 10, true).Single();
            Assert.Equal(("old.zip", "web/1.0.1", (int?)7), (purged.FileName, purged.ArtifactsStoragePath, purged.ArtifactStorageId));
            Assert.Single(artifacts.PurgeDeletedArtifacts(7, 10, false));
            Assert.Empty(artifacts.PurgeDeletedArtifacts(7, 10, false));
        }
    }
}
