/*
 * Reads repositories, branches, commits and file contents from the Azure DevOps REST API and
 * manages service-hook subscriptions, turning the JSON into Vcs models. Public calls parse the
 * repository name into VsoRepositoryName and branch on its type, taking anything other than "git"
 * as TFVC. Reads go through Get, which opens a new client from GetClient, adds an api-version and
 * turns a 404 into ResourceNotFoundException. Hook changes go through AddSubscription and
 * DeleteSubscriptions, which first resolve the account URL and publisher inputs with
 * GetHookTarget. The only state is the URLs and tokens set by the constructor, so calls need no
 * particular order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Landedex.Models;
using Landedex.Services;
using Newtonsoft.Json.Linq;

namespace Landedex.Vcs.VisualStudioOnline
{
    /// <summary>
    /// Azure DevOps (Visual Studio Online) REST API. Repository names are VsoRepositoryName
    /// strings: "git/{account}/{project}/{repository}" or "tfvc/{account}/$/{path}". The profile
    /// and accounts calls go to profileUrl; the rest go to accountUrlFormat with the account name
    /// in place of {0}.
    /// </summary>
    public class VsoApi : IVsoApi
    {
        /// <summary>
        /// _accountUrlFormat is a composite format string; AccountUrl puts the account name in
        /// place of {0}.
        /// </summary>
        private string _profileUrl;
        private string _accountUrlFormat;
        /// <summary>
        /// When both tokens are set, GetClient uses the OAuth access token and ignores the personal
        /// access token.
        /// </summary>
        private string _accessToken;
        private string _personalAccessToken;

        /// <summary>
        /// Set as the Timeout of each new client, so it applies per request.
        /// </summary>
        private readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(60);

        public VsoApi(string profileUrl, string accountUrlFormat, string accessToken, string personalAccessToken)
        {
            _profileUrl = profileUrl;
            _accountUrlFormat = accountUrlFormat;
            _accessToken = accessToken;
            _personalAccessToken = personalAccessToken;
        }

        public async Task<VcsUser> GetUser()
        {
            var profile = await Get(_profileUrl, "_apis/profile/profiles/me");

            // emailAddress fills both Username and Email.
            return new VcsUser
            {
                Id = profile.Value<string>("id"),
                Username = profile.Value<string>("emailAddress"),
                FullName = profile.Value<string>("displayName"),
                Email = profile.Value<string>("emailAddress")
            };
        }

        /// <summary>
        /// The body is discarded: the task succeeds when the account's project list can be read,
        /// and fails with ResourceNotFoundException on a 404 or with whatever
        /// EnsureSuccessfulResponse throws otherwise.
        /// </summary>
        public Task CheckProjects(string accountName)
        {
            return Get(AccountUrl(accountName), "projects");
        }

        /// <summary>
        /// With no account names (OAuth), the accounts the signed-in user is a member of are listed.
        /// Each account gives its Git repositories and its top-level TFVC folders.
        /// </summary>
        public async Task<IList<VcsRepository>> GetRepositories(IEnumerable<string> accounts)
        {
            // Only null triggers the lookup; an empty list returns no repositories.
            if (accounts == null)
            {
                // The accounts call is filtered by the member id from the signed-in user's
                // profile.
                var memberId = (await GetUser()).Id;
                var result = await Get(_profileUrl, "_apis/accounts?memberId=" + memberId);
                accounts = result["value"].Select(a => a.Value<string>("accountName")).ToList();
            }

            var repos = new List<VcsRepository>();
            // Accounts are queried one after another, each with one Git call and one TFVC call; a
            // failure in any account fails the whole list.
            foreach (var account in accounts)
            {
                var gitRepos = await Get(AccountUrl(account), "git/repositories");
                repos.AddRange(gitRepos["value"].Select(repo => ParseGitRepository(account, repo)));
                // "$/" is the TFVC root, so its direct subfolders become repositories.
                repos.AddRange(await GetTfvcFolders(account, "$/"));
            }

            return repos;
        }

        public async Task<IList<VcsRepository>> GetChildRepositories(string parentRepositoryName)
        {
            var parent = new VsoRepositoryName(parentRepositoryName);
            // Git repositories have no children here, so an empty list is returned without any
            // request.
            if (parent.RepositoryType != "tfvc")
                return new List<VcsRepository>();

            return await GetTfvcFolders(parent.AccountName, parent.RepositoryName);
        }

        public async Task<VcsRepository> GetRepository(string repoName)
        {
            var name = new VsoRepositoryName(repoName);
            if (name.RepositoryType == "git")
            {
                return ParseGitRepository(name.AccountName, await Get(AccountUrl(name.AccountName), GitUrl(name)));
            }

            // The response is ignored; the call only makes a missing TFVC path fail with
            // ResourceNotFoundException instead of returning a repository.
            await Get(AccountUrl(name.AccountName), "tfvc/items?scopePath=" + Uri.EscapeDataString(name.RepositoryName) + "&recursionLevel=None");
            return ParseTfvcRepository(name.AccountName, name.RepositoryName);
        }

        public async Task<IList<VcsBranch>> GetBranches(string repoName)
        {
            var name = new VsoRepositoryName(repoName);
            if (name.RepositoryType == "git")
            {
                var refs = await Get(AccountUrl(name.AccountName), GitUrl(name) + "/refs/heads");
                // BranchName strips refs/heads/, so refs/heads/main is listed as main.
                return refs["value"].Select(r => new VcsBranch { Name = BranchName(r.Value<string>("name")) }).ToList();
            }

            // TFVC branches are folders; those under the repository path are listed.
            var branches = await Get(AccountUrl(name.AccountName), "tfvc/branches?includeChildren=true");
            return branches["value"].Select(b => b.Value<string>("path"))
                .Where(path => path.StartsWith(name.RepositoryName, StringComparison.OrdinalIgnoreCase))
                .Select(path => new VcsBranch { Name = path }).ToList();
        }

        /// <summary>
        /// A Git commit id or a TFVC changeset number, with the changed file paths.
        /// </summary>
        public async Task<VcsCommit> GetCommit(string repoName, string commitId)
        {
            var name = new VsoRepositoryName(repoName);
            if (name.RepositoryType == "git")
            {
                // changeCount asks for up to 1000 changed items, which ChangedFiles turns into
                // file paths.
                return ParseGitCommit(await Get(AccountUrl(name.AccountName), GitUrl(name) + "/commits/" + commitId + "?changeCount=1000"));
            }

            return ParseChangeset(await Get(AccountUrl(name.AccountName), "tfvc/changesets/" + commitId + "?maxChangeCount=1000"));
        }

        /// <summary>
        /// Returns null when the branch does not exist or the TFVC path has no changesets.
        /// </summary>
        public async Task<VcsCommit> GetLastCommit(string repoName, string branchName)
        {
            var name = new VsoRepositoryName(repoName);
            string commitId;
            if (name.RepositoryType == "git")
            {
                var refs = await Get(AccountUrl(name.AccountName), GitUrl(name) + "/refs/heads/" + branchName);
                // The response may list several refs; only the one whose full name equals
                // refs/heads/{branch} gives the commit id, and none gives null.
                commitId = refs["value"].FirstOrDefault(r => r.Value<string>("name") == "refs/heads/" + branchName)?.Value<string>("objectId");
            }
            else
            {
                // $top=1 asks for a single changeset on the path; the first one in the response is
                // used.
                var changesets = await Get(AccountUrl(name.AccountName), "tfvc/changesets?$top=1&searchCriteria.itemPath=" + Uri.EscapeDataString(name.RepositoryName));
                commitId = changesets["value"].FirstOrDefault()?.Value<string>("changesetId");
            }

            if (commitId == null)
                return null;

            // The commit is fetched again through GetCommit to get its changed files, and Branch
            // is set here because the commit resource does not carry it.
            var commit = await GetCommit(repoName, commitId);
            commit.Branch = branchName;
            return commit;
        }

        /// <summary>
        /// The URL is a Git commit or a TFVC changeset resource, as service hooks send it.
        /// </summary>
        public async Task<VcsCommit> GetCommitByUrl(string commitUrl)
        {
            // A null base URL makes Get take the hook's URL as absolute.
            var commit = await Get(null, commitUrl);
            // Only a changeset resource has changesetId, so its presence picks the parser.
            return commit["changesetId"] != null ? ParseChangeset(commit) : ParseGitCommit(commit);
        }

        /// <summary>
        /// The commit is the new head of the push's first ref update, on that branch.
        /// </summary>
        public async Task<VcsCommit> GetPushCommit(string pushUrl)
        {
            var push = await Get(null, pushUrl);
            // First() throws InvalidOperationException when the push has no ref updates.
            var refUpdate = push["refUpdates"].First();

            // The commit URL is built from the repository URL in the push body and the ref
            // update's new object id.
            var commit = ParseGitCommit(await Get(null, push["repository"].Value<string>("url") + "/commits/" + refUpdate.Value<string>("newObjectId") + "?changeCount=1000"));
            commit.Branch = BranchName(refUpdate.Value<string>("name"));
            return commit;
        }

        public async Task<IList<VcsWebHook>> GetWebhooks(string repoName)
        {
            var target = await GetHookTarget(repoName);
            // Only subscriptions whose publisher inputs match this repository are listed; Url or
            // WebhookId is null when consumerInputs lacks it, as the LandeDex consumer has no url.
            return (await GetSubscriptions(target.accountUrl, target.publisherInputs)).Select(s => (VcsWebHook)new VsoWebHook
            {
                Id = s.Value<string>("id"),
                Url = s["consumerInputs"]?.Value<string>("url"),
                WebhookId = s["consumerInputs"]?.Value<string>("webhookId")
            }).ToList();
        }

        public Task AddGitWebHook(string repoName, string url)
        {
            return AddSubscription(repoName, "git.push", "webHooks", "httpRequest", new JObject { ["url"] = url });
        }

        public Task AddTfvcWebHook(string repoName, string url)
        {
            return AddSubscription(repoName, "tfvc.checkin", "webHooks", "httpRequest", new JObject { ["url"] = url });
        }

        /// <summary>
        /// Subscribes the LandeDex service-hook consumer, which starts the build of the project
        /// named by its webhook id and name.
        /// </summary>
        public Task AddLandedexWebHook(string repoName, string webhookId, string projectName)
        {
            // Git repositories get push events and all other types get check-in events.
            var eventType = new VsoRepositoryName(repoName).RepositoryType == "git" ? "git.push" : "tfvc.checkin";
            return AddSubscription(repoName, eventType, "landedex", "build", new JObject { ["webhookId"] = webhookId, ["projectName"] = projectName });
        }

        public Task DeleteGitWebHook(string repoName, string url)
        {
            // Every subscription matching both event type and URL is deleted, so duplicates all
            // go.
            return DeleteSubscriptions(repoName, s => s.Value<string>("eventType") == "git.push" && s["consumerInputs"]?.Value<string>("url") == url);
        }

        public Task DeleteTfvcWebHook(string repoName, string url)
        {
            return DeleteSubscriptions(repoName, s => s.Value<string>("eventType") == "tfvc.checkin" && s["consumerInputs"]?.Value<string>("url") == url);
        }

        public Task DeleteLandedexWebHook(string repoName, string webhookId)
        {
            // Matched by webhook id alone, whatever the event type.
            return DeleteSubscriptions(repoName, s => s["consumerInputs"]?.Value<string>("webhookId") == webhookId);
        }

        /// <summary>
        /// rev is a commit id (Git) or a changeset number (TFVC); null reads the latest version.
        /// </summary>
        public async Task<string> GetFileContents(string repoName, string path, string rev)
        {
            var name = new VsoRepositoryName(repoName);
            // "\src\a.txt" becomes "src/a.txt": backslashes turn to slashes and leading slashes
            // are dropped, so one separator is added back below.
            path = path.Replace("\\", "/").TrimStart('/');

            string resource;
            if (name.RepositoryType == "git")
                resource = GitUrl(name) + "/items?scopePath=" + Uri.EscapeDataString("/" + path) + (rev != null ? "&versionType=commit&version=" + rev : "");
            else
                resource = "tfvc/items?path=" + Uri.EscapeDataString(name.RepositoryName.TrimEnd('/') + "/" + path) + (rev != null ? "&versionType=changeset&version=" + rev : "");

            // This call asks for API version 2.0; the resource already has a '?', so
            // includeContent is joined with '&'.
            var item = await Get(AccountUrl(name.AccountName), resource + "&includeContent=true", "2.0");
            // The text is read from the item's content property and is null when the response has
            // none.
            return item.Value<string>("content");
        }

        private async Task<IList<VcsRepository>> GetTfvcFolders(string account, string path)
        {
            // OneLevel returns the scope folder itself together with its direct children.
            var items = await Get(AccountUrl(account), "tfvc/items?scopePath=" + Uri.EscapeDataString(path) + "&recursionLevel=OneLevel");
            // The scope folder is dropped by comparing paths without trailing slashes: for scope
            // "$/" both sides trim to "$".
            return items["value"]
                .Where(item => item.Value<bool>("isFolder") && item.Value<string>("path").TrimEnd('/') != path.TrimEnd('/'))
                .Select(item => ParseTfvcRepository(account, item.Value<string>("path"))).ToList();
        }

        private VcsRepository ParseGitRepository(string account, JToken repo)
        {
            // FullName comes from VsoRepositoryName.ToString, so it can be parsed back by the
            // VsoRepositoryName constructor in the other calls.
            var name = new VsoRepositoryName
            {
                RepositoryType = "git",
                AccountName = account,
                ProjectName = repo["project"].Value<string>("name"),
                RepositoryName = repo.Value<string>("name")
            };

            return new VcsRepository
            {
                Name = name.RepositoryName,
                FullName = name.ToString(),
                IsPrivate = true,
                ScmType = "git",
                MasterBranch = BranchName(repo.Value<string>("defaultBranch") ?? "refs/heads/master"),
                GroupName = account + "/" + name.ProjectName,
                GroupType = VcsGroupType.Project,
                ShowScmMoniker = true
            };
        }

        private VcsRepository ParseTfvcRepository(string account, string path)
        {
            // TFVC names carry no project, so these repositories are grouped by account alone.
            var name = new VsoRepositoryName { RepositoryType = "tfvc", AccountName = account, RepositoryName = path };

            return new VcsRepository
            {
                Name = path,
                FullName = name.ToString(),
                IsPrivate = true,
                ScmType = "tfvc",
                GroupName = account,
                GroupType = VcsGroupType.Account,
                ShowScmMoniker = true
            };
        }

        private VcsCommit ParseGitCommit(JToken commit)
        {
            return new VcsCommit
            {
                CommitId = commit.Value<string>("commitId"),
                AuthorName = commit["author"].Value<string>("name"),
                AuthorEmail = commit["author"].Value<string>("email"),
                CommitterName = commit["committer"].Value<string>("name"),
                CommitterEmail = commit["committer"].Value<string>("email"),
                Message = commit.Value<string>("comment"),
                Timestamp = commit["committer"].Value<DateTime>("date"),
                CommitFiles = ChangedFiles(commit)
            };
        }

        private VcsCommit ParseChangeset(JToken changeset)
        {
            // Without checkedInBy, the author is also taken as committer.
            var checkedInBy = changeset["checkedInBy"] ?? changeset["author"];

            return new VcsCommit
            {
                CommitId = changeset.Value<string>("changesetId"),
                AuthorName = changeset["author"].Value<string>("displayName"),
                AuthorUsername = changeset["author"].Value<string>("uniqueName"),
                CommitterName = checkedInBy.Value<string>("displayName"),
                CommitterUsername = checkedInBy.Value<string>("uniqueName"),
                Message = changeset.Value<string>("comment"),
                Timestamp = changeset.Value<DateTime>("createdDate"),
                CommitFiles = ChangedFiles(changeset)
            };
        }

        private static IList<string> ChangedFiles(JToken commit)
        {
            // Returns null, not an empty list, when the resource has no changes; an item without
            // isFolder counts as a file.
            return commit["changes"]?
                .Where(change => change["item"].Value<bool?>("isFolder") != true)
                .Select(change => change["item"].Value<string>("path")).ToList();
        }

        private static string BranchName(string refName)
        {
            // Only refs/heads/ is stripped: refs/heads/feature/x gives feature/x, while
            // refs/tags/v1 is returned unchanged.
            return refName.StartsWith("refs/heads/") ? refName.Substring("refs/heads/".Length) : refName;
        }

        /// <summary>
        /// Service hooks are subscriptions of the account, told apart by their publisher inputs:
        /// the project and Git repository ids, or the project id and TFVC path.
        /// </summary>
        private async Task<(string accountUrl, JObject publisherInputs)> GetHookTarget(string repoName)
        {
            var name = new VsoRepositoryName(repoName);
            var accountUrl = AccountUrl(name.AccountName);

            if (name.RepositoryType == "git")
            {
                var repo = await Get(accountUrl, GitUrl(name));
                // branch is sent as an empty string when subscribing; GetSubscriptions leaves it
                // out when matching.
                return (accountUrl, new JObject { ["projectId"] = repo["project"]["id"], ["repository"] = repo["id"], ["branch"] = "" });
            }

            // The project name is the second segment of the TFVC path: "$/Proj/Sub" splits into
            // "$", "Proj", "Sub" and gives "Proj".
            var project = await Get(accountUrl, "projects/" + Uri.EscapeDataString(name.RepositoryName.Split('/')[1]));
            return (accountUrl, new JObject { ["projectId"] = project["id"], ["path"] = name.RepositoryName });
        }

        private async Task<IEnumerable<JToken>> GetSubscriptions(string accountUrl, JObject publisherInputs)
        {
            var subscriptions = await Get(accountUrl, "hooks/subscriptions");
            // A subscription matches when every publisher input other than branch equals, as a
            // string, the same-named input of the subscription.
            return subscriptions["value"].Where(s => publisherInputs.Properties().Where(p => p.Name != "branch")
                .All(p => s["publisherInputs"]?.Value<string>(p.Name) == (string)p.Value));
        }

        private async Task AddSubscription(string repoName, string eventType, string consumerId, string consumerActionId, JObject consumerInputs)
        {
            var target = await GetHookTarget(repoName);

            // Serialized as JSON; publisherInputs ties the subscription to the repository and
            // consumerInputs carries the consumer's settings.
            var subscription = new
            {
                publisherId = "tfs",
                eventType = eventType,
                resourceVersion = "1.0",
                consumerId = consumerId,
                consumerActionId = consumerActionId,
                publisherInputs = target.publisherInputs,
                consumerInputs = consumerInputs
            };

            using (var client = GetClient(target.accountUrl))
            using (var response = await client.PostAsJsonAsync(WithApiVersion("hooks/subscriptions", "1.0"), subscription))
            {
                await response.EnsureSuccessfulResponse();
            }
        }

        private async Task DeleteSubscriptions(string repoName, Func<JToken, bool> match)
        {
            var target = await GetHookTarget(repoName);

            using (var client = GetClient(target.accountUrl))
            {
                // Matches are collected before any deletion and then deleted one at a time by id;
                // the first failed delete stops the rest.
                foreach (var subscription in (await GetSubscriptions(target.accountUrl, target.publisherInputs)).Where(match).ToList())
                {
                    using (var response = await client.DeleteAsync(WithApiVersion("hooks/subscriptions/" + subscription.Value<string>("id"), "1.0")))
                    {
                        await response.EnsureSuccessfulResponse();
                    }
                }
            }
        }

        private string AccountUrl(string accountName)
        {
            return string.Format(_accountUrlFormat, accountName);
        }

        private static string GitUrl(VsoRepositoryName name)
        {
            // Project and repository names are escaped, so spaces and other reserved characters
            // are sent percent-encoded.
            return "git/" + Uri.EscapeDataString(name.ProjectName) + "/repositories/" + Uri.EscapeDataString(name.RepositoryName);
        }

        private static string WithApiVersion(string resource, string apiVersion)
        {
            // An existing api-version is kept; otherwise one is added with '?' or '&': "projects"
            // gives "projects?api-version=1.0" and "tfvc/items?path=x" gives
            // "tfvc/items?path=x&api-version=1.0".
            return resource.Contains("api-version=") ? resource : resource + (resource.Contains("?") ? "&" : "?") + "api-version=" + apiVersion;
        }

        /// <summary>
        /// A 404 becomes ResourceNotFoundException; a null baseUrl takes resource as an absolute URL.
        /// </summary>
        private async Task<JObject> Get(string baseUrl, string resource, string apiVersion = "1.0")
        {
            using (var client = GetClient(baseUrl))
            using (var response = await client.GetAsync(WithApiVersion(resource, apiVersion)))
            {
                // The 404 is checked before EnsureSuccessfulResponse so callers get
                // ResourceNotFoundException with the requested URI.
                if (response.StatusCode == HttpStatusCode.NotFound)
                    throw new ResourceNotFoundException("Azure DevOps resource not found: " + response.RequestMessage.RequestUri);

                await response.EnsureSuccessfulResponse();
                // The body must be a JSON object; array results come wrapped in its "value"
                // property.
                return await response.Content.ReadAsAsync<JObject>();
            }
        }

        /// <summary>
        /// An OAuth access token goes as a bearer token; a personal access token goes as Basic
        /// authentication with an empty user name.
        /// </summary>
        private HttpClient GetClient(string baseUrl)
        {
            // A new client is made for each call; the callers' using blocks dispose it.
            var client = new HttpClient();

            if (baseUrl != null)
                client.BaseAddress = new Uri(baseUrl);

            if (!string.IsNullOrEmpty(_accessToken))
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
            else
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes(":" + _personalAccessToken)));

            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.Timeout = RequestTimeout;

            return client;
        }
    }
}
