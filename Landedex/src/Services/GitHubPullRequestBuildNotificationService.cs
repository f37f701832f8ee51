/*
 * Posts a comment on the GitHub pull request behind a build or deployment notification.
 * SendNotification requires GitHub pull request settings and takes the build data either directly
 * or from a deployment's Build. It skips builds that are not pull requests, then finds the
 * repository's source control provider by name. It picks an API client, renders the settings'
 * template or a default one, and posts the result.
 */
using System;
using System.Threading.Tasks;
using Autofac.Features.Indexed;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Vcs.GitHub;

namespace Landedex.Services
{
    /// <summary>
    /// Comments on the pull request a build was made for, through the GitHub API client of the
    /// project's GitHub provider.
    /// </summary>
    public class GitHubPullRequestBuildNotificationService : IBuildNotificationService
    {
        /// <summary>
        /// In Mustache syntax, {{&amp;name}} inserts text without HTML escaping, which suits
        /// free-text values such as names.
        /// </summary>
        private static string DefaultBuildTemplate =
            "[Build {{&projectName}} {{buildVersion}} {{status}}]({{buildUrl}}) (commit {{commitId}} by {{&commitAuthor}})";

        /// <summary>
        /// Rendered against deployment data, so build fields are reached through the build. and
        /// environment. paths.
        /// </summary>
        private static string DefaultDeploymentTemplate =
            "[Deployment of {{&build.projectName}} {{build.buildVersion}} to {{&environment.name}} {{status}}]({{deploymentUrl}})";

        private IIndex<string, ISourceControlProvider> sourceControlProviders;
        private ITemplateService templateService;

        public GitHubPullRequestBuildNotificationService(IIndex<string, ISourceControlProvider> sourceControlProviders, ITemplateService templateService)
        {
            this.sourceControlProviders = sourceControlProviders;
            this.templateService = templateService;
        }

        public async Task SendNotification(Account account, NotificationSettings notificationSettings, object data)
        {
            GitHubPullRequestNotificationSettings gitHub = notificationSettings as GitHubPullRequestNotificationSettings;
            if (gitHub == null)
            {
                throw new Exception("Invalid GitHub pull request settings.");
            }

            // Any data that is not build template data is cast to deployment data, and an
            // unrelated type throws InvalidCastException here.
            BuildNotificationTemplateData build = data as BuildNotificationTemplateData ?? ((DeploymentNotificationTemplateData)data).Build;
            if (build == null || !build.IsPullRequest)
            {
                // only pull request builds have a pull request to comment on
                return;
            }

            ISourceControlProvider provider;
            // A null provider name becomes "", so the lookup misses. A provider without the GitHub
            // API interface also yields null, and both end in the exception below.
            IGitHubApiService apiService = sourceControlProviders.TryGetValue(build.RepositoryProvider ?? "", out provider) ? provider as IGitHubApiService : null;
            if (apiService == null)
            {
                throw new Exception("Pull request comments can be added to GitHub repositories only.");
            }

            // A personal access token in the settings posts the comment as its user on GitHub.com;
            // otherwise the comment is posted as the account is authorized.
            IGitHubApi api = gitHub.AuthToken != null && !string.IsNullOrEmpty(gitHub.AuthToken.Value) && build.RepositoryProvider == ProjectRepositoryProvider.GitHub
                ? new GitHubApi(gitHub.AuthToken.Value)
                : apiService.IsAppAuthorization(account)
                    ? await apiService.GetApi(account, build.RepositoryName)
                    : apiService.GetApi(account);

            // The default template follows the type of data, while a non-blank template in the
            // settings replaces either one.
            string defaultTemplate = data is BuildNotificationTemplateData ? DefaultBuildTemplate : DefaultDeploymentTemplate;
            string comment = await templateService.Render(string.IsNullOrWhiteSpace(gitHub.Template) ? defaultTemplate : gitHub.Template, data);

            await api.AddPullRequestComment(build.RepositoryName, build.PullRequestId, comment);
        }
    }
}
