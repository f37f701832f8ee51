/*
 * Sends build notifications through each provider that the container resolves by key (HipChat,
 * Email, Slack and GitHubPullRequest) and checks what reaches a local HTTP or SMTP server. It also
 * checks that the build service converts build times into the account's time zone. Each HTTP test
 * starts the listener's Answer before sending, then awaits it and inspects the path, the headers
 * and the JSON body. The ServerContainer fixture is shared by the class, and each test works in
 * its own lifetime scope.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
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
            // The listener is already waiting when the notification goes out. Awaiting this task
            // later yields the captured request.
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
            // The path keeps the room name escaped, so the space in "Build Room" shows as %20.
            Assert.Equal("/v2/room/Build%20Room/notification", request.Path);
            Assert.Equal("Bearer room-token", request.Authorization);
            Assert.Equal("red", message.Value<string>("color"));
            Assert.StartsWith("<a href=\"http://ci/build/7\">Build calc 1.0.7 failed</a>", message.Value<string>("message"));
        }

        [Fact]
        public async Task EmailWithACustomBodyIsSentToTheServersSmtpWithTheBodysTextAsItsTextPart()
        {
            using var smtpServer = new LocalSmtpServer();
            using var scope = services.Container.BeginLifetimeScope();
            smtpServer.SetServerEmailSettings(scope);
            var settings = new EmailNotificationSettings { RecipientsValue = "{{commitAuthorEmail}}", SubjectTemplate = "{{projectName}} {{status}}", BodyTemplate = "<p>Build <b>{{buildVersion}}</b> {{status}}</p>" };
            var data = new BuildNotificationTemplateData { Status = "failed", ProjectName = "calc", BuildVersion = "1.0.7", CommitAuthorEmail = "ann@example.com" };

            await scope.ResolveKeyed<IBuildNotificationService>("Email").SendNotification(new Account(), settings, data);

            var message = await smtpServer.Received;
            Assert.Equal(("ann@example.com", "calc failed"), (message.To.Mailboxes.Single().Address, message.Subject));
            Assert.Equal("<p>Build <b>1.0.7</b> failed</p>", message.HtmlBody.Trim());
            // The text part is the rendered HTML with its tags removed: "<p>Build <b>1.0.7</b>
            // failed</p>" becomes "Build 1.0.7 failed".
            Assert.Equal("Build 1.0.7 failed", message.TextBody.Trim());
        }

        [Fact]
        public async Task PassedBuildIsPostedToTheSlackIncomingWebhook()
        {
            using var server = new LocalHttpListener();
            var received = server.Answer(200);
            using var scope = services.Container.BeginLifetimeScope();
            // The webhook path is appended to the listener's root URL, so the request is expected
            // at /hooks/build.
            var settings = new SlackNotificationSettings { IncomingWebhookUrl = server.Url + "hooks/build", Channel = "#builds" };
            var data = new BuildNotificationTemplateData { Status = "passed", Passed = true, ProjectName = "calc", BuildVersion = "1.0.7", BuildUrl = "http://ci/build/7" };

            await scope.ResolveKeyed<IBuildNotificationService>("Slack").SendNotification(new Account(), settings, data);

            var request = await received;
            var message = JObject.Parse(request.Body);
            Assert.Equal(("/hooks/build", "#builds"), (request.Path, message.Value<string>("channel")));
            Assert.Equal("#5FE35F", message["attachments"][0].Value<string>("color"));
            // Slack's <url|text> link form wraps the build summary.
            Assert.StartsWith("<http://ci/build/7|Build calc 1.0.7 passed>", message["attachments"][0].Value<string>("text"));
        }

        [Fact]
        public async Task PullRequestBuildIsCommentedOnTheGitHubEnterprisePullRequest()
        {
            using var server = new LocalHttpListener();
            var received = server.Answer(201, "{}");
            using var scope = services.Container.BeginLifetimeScope();
            // A GUID in the name keeps this account distinct from those of other tests and runs.
            var account = new Account { Name = "github-" + Guid.NewGuid().ToString("N"), Created = DateTime.UtcNow };
            scope.Resolve<IAccountRepository>().Add(account);
            // Stores GitHub Enterprise authorization for the account with the listener as its
            // server URL, so the pull-request notification calls the listener.
            await scope.Resolve<IGitHubEnterpriseService>().UpdateAuthorization(account, new GitHubEnterpriseAuthorization { AuthMethod = "token", Url = server.Url, AccessToken = "ghe-token" });
            var data = new BuildNotificationTemplateData { Status = "passed", ProjectName = "calc", BuildVersion = "1.0.7", BuildUrl = "http://ci/build/7", CommitId = "abc123", CommitAuthor = "Ann",
                RepositoryProvider = ProjectRepositoryProvider.GitHubEnterprise, RepositoryName = "acme/calc", IsPullRequest = true, PullRequestId = "12" };

            // The settings object is empty. The repository, the pull request and the commit all
            // come from the template data.
            await scope.ResolveKeyed<IBuildNotificationService>("GitHubPullRequest").SendNotification(account, new GitHubPullRequestNotificationSettings(), data);

            var request = await received;
            // The server URL gets the /api/v3 prefix, and pull request 12 is addressed as issue 12
            // in the comments path. The token auth method yields the header "token ghe-token".
            Assert.Equal(("POST", "/api/v3/repos/acme/calc/issues/12/comments", "token ghe-token"), (request.Method, request.Path, request.Authorization));
            Assert.Equal("[Build calc 1.0.7 passed](http://ci/build/7) (commit abc123 by Ann)", JObject.Parse(request.Body).Value<string>("body"));
        }

        [Fact]
        public async Task BuildTimesAreInTheAccountsTimeZone()
        {
            using var scope = services.Container.BeginLifetimeScope();
            // Europe/Berlin is UTC+1 in January and UTC+2 in July, so 09:00 UTC becomes 10:00, and
            // 12:30 and 12:45 become 14:30 and 14:45.
            var account = new Account { Name = "acme", TimeZoneId = "Europe/Berlin" };
            var build = new Build
            {
                Project = new Project { Account = account, Name = "web", Slug = "web", RepositoryType = "git" }, Status = "success",
                Committed = new DateTimeOffset(2026, 1, 15, 9, 0, 0, TimeSpan.Zero),
                Started = new DateTimeOffset(2026, 7, 1, 12, 30, 0, TimeSpan.Zero), Finished = new DateTimeOffset(2026, 7, 1, 12, 45, 0, TimeSpan.Zero)
            };
            var data = await scope.Resolve<IBuildService>().GetBuildNotificationData(account, build);

            // The expected strings use the current culture's short "g" format, which the
            // notification data is expected to match.
            Assert.Equal(new DateTime(2026, 1, 15, 10, 0, 0).ToString("g"), data.CommitDate);
            Assert.Equal(new DateTime(2026, 7, 1, 14, 30, 0).ToString("g"), data.Started);
            Assert.Equal(new DateTime(2026, 7, 1, 14, 45, 0).ToString("g"), data.Finished);
        }
    }
}
