/*
 * Moves job details and the event log into Azure tables. Each test starts a table service, points
 * the server at it through an environment variable and a configuration value, and makes an Azure
 * artifact storage the system one. The test then writes a job message and an event log record
 * through the services and reads both back, and Dispose stops the table service.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Services;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace Landedex.Server.Tests.Start
{
    /// <summary>
    /// Job details and the event log in cloud storage (System.JobDetailsInCloudStorage true): Azure
    /// tables on the system artifact storage's account, here Azurite's table service on a free port
    /// (azurite-table, LANDEDEX_AZURE_TABLE_ENDPOINT pointing at it).
    /// </summary>
    public class CloudStorageTests : IClassFixture<ServerContainer>, IDisposable
    {
        readonly ServerContainer server;
        readonly Process azurite;

        public CloudStorageTests(ServerContainer server)
        {
            this.server = server;
            // xUnit builds a new instance for each test, so each test gets its own table service
            // on its own free port.
            var port = LocalServers.FreePort();
            azurite = LocalServers.Start("azurite-table", $"--tableHost 127.0.0.1 --tablePort {port} --inMemoryPersistence --silent --disableTelemetry", port);
            // The doubled braces leave a literal {0} in the endpoint URL.
            Environment.SetEnvironmentVariable("LANDEDEX_AZURE_TABLE_ENDPOINT", $"http://127.0.0.1:{port}/{{0}}");

            // The system artifact storage on Azurite's account, and job details in cloud storage.
            server.Container.Resolve<IConfiguration>()["LandeDex:System:JobDetailsInCloudStorage"] = "true";
            using var scope = server.Container.BeginLifetimeScope();
            // The storage is added to the account named "system", found by name.
            scope.Resolve<IArtifactStorageConfigurationService>().AddStorage(scope.Resolve<IAccountRepository>().Get(a => a.Name == "system"), new AddArtifactStorageConfigurationRequest
            {
                Name = "system-azure",
                StorageType = "Azure",
                Settings = new ArtifactStorageSettingsAzure
                {
                    AccountName = "devstoreaccount1",
                    AccountAccessKey = "Eby8djF68fZOymErkQaUDKoiSdiMVHT9EHtVF86pTJU9HHzoVc5UWYiRs5R4dw/L4HSREFDoq/CQRLkqfkJDOg=="
                }
            });
            var systemSettings = scope.Resolve<ISystemSettingsService>();
            var buildEnvironment = systemSettings.GetBuildEnvironmentSettings();
            // Pointing the build environment's artifact storage at the new entry by name makes it
            // the system artifact storage whose account holds the tables.
            buildEnvironment.ArtifactStorage = "system-azure";
            systemSettings.UpdateBuildEnvironmentSettings(buildEnvironment);
        }

        [Fact]
        public async Task JobMessagesAndEventLogRecordsAreWrittenToTablesAndReadBack()
        {
            using var scope = server.Container.BeginLifetimeScope();
            var account = new Account { Name = "acme-" + Guid.NewGuid().ToString("N"), Created = DateTime.UtcNow };
            var project = new Project { Account = account, Name = "web", Slug = "web", Created = DateTime.UtcNow };
            // The job is flagged for cloud storage, matching the setting turned on in the
            // constructor.
            var job = new Job { JobId = Guid.NewGuid().ToString("N"), Status = BuildStatus.Success, DetailsInCloudStorage = true, Created = DateTime.UtcNow };
            // Adding the build also adds its new project, account and job through the object
            // graph, and the one Commit saves them all.
            scope.Resolve<IBuildRepository>().Add(new Build { Project = project, Version = "1.0.1", Created = DateTime.UtcNow, Jobs = { new BuildJob { Job = job } } });
            scope.Resolve<IUnitOfWork>().Commit();

            var jobs = scope.Resolve<IJobService>();
            jobs.AddFinishedJobMessage(job, new JobMessageModel { Category = "warning", Message = "Disk almost full", Details = "C: 98%", Created = DateTimeOffset.UtcNow });
            scope.Resolve<IEventLogService>().Info(EventLogSource.Project, project.ProjectId, "Project settings updated", "Branch: main");

            // GetMessages reads back the message just written, with its category, text and details
            // intact.
            var message = Assert.Single(jobs.GetMessages(job).List);
            Assert.Equal(("warning", "Disk almost full", "C: 98%"), (message.Category, message.Message, message.Details));
            // Until retries with fresh scopes until at least one record comes back; Result blocks
            // on the asynchronous read inside the lambda.
            var records = await server.Until(s => s.Resolve<IEventLogService>().GetRecords(EventLogSource.Project, project.ProjectId, null, 10).Result, r => r.Count > 0);
            Assert.Equal(("Project settings updated", "Branch: main"), (records.Single().Message, records.Single().Details));
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, and WaitForExit makes sure it is gone before
            // the next test starts another.
            azurite.Kill(true);
            azurite.WaitForExit();
        }
    }
}
