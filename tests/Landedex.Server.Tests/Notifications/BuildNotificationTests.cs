using System;
using System.Threading.Tasks;
using Autofac;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Landedex.Server.Tests.Notifications
{
    public class BuildNotificationTests : IClassFixture<ServerContainer>
    {
        readonly ServerContainer services;

        public BuildNotificationTests(ServerContainer services)
        {
            this.services = services;
        }

        [Fact]
        public async Task FailedBuildIsPostedToTheHipChatRoomOfTheServerUrl()
        {
            using var server = new LocalHttpListener();
            var received = server.Answer(204);

            // The build service resolves the provider by its key.
            using var scope = services.Container.BeginLifetimeScope();
            var settings = new HipChatNotificationSettings
            {
                ServerUrl = server.Url,
                AuthToken = new SecurableValue { Value = "room-token" },
                Room = "Build Room",
                OnBuildFailure = true
            };
            var data = new BuildNotificationTemplateData { Status = "failed", Failed = true, ProjectName = "calc", BuildVersion = "1.0.7", BuildUrl = "http://ci/build/7" };
            await scope.ResolveKeyed<IBuildNotificationService>("HipChat").SendNotification(new Account(), settings, data);

            var request = await received;
            var message = JObject.Parse(request.Body);
            Assert.Equal("/v2/room/Build%20Room/notification", request.Path);
            Assert.Equal("Bearer room-token", request.Authorization);
            Assert.Equal("red", message.Value<string>("color"));
            Assert.StartsWith("<a href=\"http://ci/build/7\">Build calc 1.0.7 failed</a>", message.Value<string>("message"));
        }

        [Fact]
        public async Task BuildTimesAreInTheAccountsTimeZone()
        {
            using var scope = services.Container.BeginLifetimeScope();
            var account = new Account { Name = "acme", TimeZoneId = "Europe/Berlin" };
            var build = new Build
            {
                Project = new Project { Account = account, Name = "web", Slug = "web", RepositoryType = "git" }, Status = "success",
                Committed = new DateTimeOffset(2026, 1, 15, 9, 0, 0, TimeSpan.Zero),
                Started = new DateTimeOffset(2026, 7, 1, 12, 30, 0, TimeSpan.Zero), Finished = new DateTimeOffset(2026, 7, 1, 12, 45, 0, TimeSpan.Zero)
            };
            var data = await scope.Resolve<IBuildService>().GetBuildNotificationData(account, build);

            Assert.Equal(new DateTime(2026, 1, 15, 10, 0, 0).ToString("g"), data.CommitDate);
            Assert.Equal(new DateTime(2026, 7, 1, 14, 30, 0).ToString("g"), data.Started);
            Assert.Equal(new DateTime(2026, 7, 1, 14, 45, 0).ToString("g"), data.Finished);
        }
    }
}
