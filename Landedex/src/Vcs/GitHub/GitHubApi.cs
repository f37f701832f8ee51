/*
 * Wraps the GitHub REST API for users, app installations, OAuth authorizations, teams,
 * repositories, commits, pull requests, webhooks, deploy keys, file contents, commit statuses,
 * marketplace purchases and pull request comments. Each call builds a fresh HttpClient through
 * GetClient, which applies the credentials stored by the constructor, sends its request, checks it
 * with EnsureSuccessfulResponse and maps the JSON reply through a Parse helper or an inline
 * projection. List endpoints go through GetPaged, which keeps requesting pages until one comes
 * back short. The pull request methods first load and vet the pull request through
 * GetPullRequestDetails and only then fetch the commit. The fields are set once in the constructor
 * and only read afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Landedex.Models;
using Landedex.Services;
using Newtonsoft.Json.Linq;

namespace Landedex.Vcs.GitHub
{
    // https://docs.github.com/en/rest
    public class GitHubApi : IGitHubApi
    {
        /// <summary>
        /// Fallback API root, passed as the default when reading LANDEDEX_GITHUB_API_URL; it is
        /// used only when no baseUrl was given.
        /// </summary>
        private const string GITHUB_API_URL = "https://api.github.com/";
        /// <summary>
        /// Page size asked for by GetPaged; a page with fewer items ends the loop, so exactly 100
        /// items cost two requests, the second returning an empty page.
        /// </summary>
        private const int ItemsPerPage = 100;

        /// <summary>
        /// Credential fields are read by GetClient on every call; which one is used is decided
        /// there, not here.
        /// </summary>
        private string _accessToken;
        private string _bearerToken;
        private string _baseUrl;
        private string _username;
        private string _password;
        private bool _skipSslCheck;
        /// <summary>
        /// Applied as the timeout of each client GetClient creates.
        /// </summary>
        private readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// accessToken is an OAuth or personal token; bearerToken is a GitHub App JWT or an
        /// installation token; username and password are basic credentials. baseUrl is the API
        /// root of a GitHub Enterprise server (https://host/api/v3/).
        /// </summary>
        public GitHubApi(string accessToken, string bearerToken = null, string baseUrl = null, string username = null, string password = null, bool skipSslCheck = false)
        {
            // No argument is checked; if every credential is null or empty, requests go out
            // without an Authorization header.
            _accessToken = accessToken;
            _bearerToken = bearerToken;
            _baseUrl = baseUrl;
            _username = username;
            _password = password;
            _skipSslCheck = skipSslCheck;
        }

        public async Task<VcsUser> GetUser()
        {
            // Paths are relative and have no leading slash, so they are appended to the base
            // address, keeping an Enterprise "/api/v3/" prefix.
            using (var client = GetClient())
            using (var response = await client.GetAsync("user"))
            {
                await response.EnsureSuccessfulResponse();
                var user = await response.Content.ReadAsAsync<JObject>();
                return ParseUser(user);
            }
        }

        public async Task<IList<GitHubAppInstallationModel>> GetUserInstallations()
        {
            // This endpoint wraps its array in an object, so the array is read from the
            // "installations" property.
            var installations = await GetPaged("user/installations", "installations");
            return installations.Select(ParseInstallation).ToList();
        }

        public async Task<GitHubAppInstallationModel> GetInstallation(int installationId)
        {
            using (var client = GetClient())
            using (var response = await client.GetAsync($"app/installations/{installationId}"))
            {
                await response.EnsureSuccessfulResponse();
                return ParseInstallation(await response.Content.ReadAsAsync<JObject>());
            }
        }

        public async Task<GitHubAppInstallationToken> GetInstallationToken(int installationId)
        {
            // The POST has no body; the reply holds the token and its expiry time, returned as
            // sent.
            using (var client = GetClient())
            using (var response = await client.PostAsync($"app/installations/{installationId}/access_tokens", null))
            {
                await response.EnsureSuccessfulResponse();
                var token = await response.Content.ReadAsAsync<JObject>();
                return new GitHubAppInstallationToken
                {
                    Token = token.Value<string>("token"),
                    Expires = token.Value<DateTime>("expires_at")
                };
            }
        }

        public async Task<VcsAuthorization> GetAuthorizationDetails(string clientId, string clientSecret)
        {
            // The OAuth app checks its own token: basic auth with the app credentials, the token
            // in the body.
            using (var client = GetClient(clientId, clientSecret))
            using (var response = await client.PostAsJsonAsync($"applications/{clientId}/token", new { access_token = _accessToken }))
            {
                await response.EnsureSuccessfulResponse();
                var authorization = await response.Content.ReadAsAsync<JObject>();
                // Enabled is true whenever this point is reached; a missing "scopes" array gives
                // an empty list and a missing "user" gives a null UserName.
                return new VcsAuthorization
                {
                    Enabled = true,
                    UserName = authorization["user"]?.Value<string>("login"),
                    Timestamp = authorization.Value<DateTime>("created_at"),
                    Scopes = authorization["scopes"]?.Values<string>().ToList() ?? new List<string>()
                };
            }
        }

        public async Task RevokeAuthorization(string clientId, string clientSecret)
        {
            // Deleting the grant revokes every token of the app for this user.
            using (var client = GetClient(clientId, clientSecret))
            using (var request = new HttpRequestMessage(HttpMethod.Delete, $"applications/{clientId}/grant"))
            {
                // DeleteAsync takes no content, so the DELETE is built by hand to carry the token
                // as a JSON body.
                request.Content = new ObjectContent<object>(new { access_token = _accessToken }, new JsonMediaTypeFormatter());
                using (var response = await client.SendAsync(request))
                {
                    await response.EnsureSuccessfulResponse();
                }
            }
        }

        public async Task<IList<VcsTeam>> GetUserOrganizationsTeams()
        {
            // This endpoint returns a bare array, hence no list property; each team embeds its
            // organization, so its id, login and avatar are read from there.
            var teams = await GetPaged("user/teams", null);
            return teams.Select(team => new VcsTeam
            {
                Id = team.Value<int>("id"),
                Name = team.Value<string>("name"),
                Organization = new VcsOrganization
                {
                    Id = team["organization"].Value<int>("id"),
                    Name = team["organization"].Value<string>("login"),
                    AvatarUrl = team["organization"].Value<string>("avatar_url")
                }
            }).ToList();
        }

        public async Task<IList<VcsTeam>> GetInstallationTeams(string orgName)
        {
            // Organization teams are mapped without an embedded organization, so only the name
            // passed in is set and the organization Id and AvatarUrl stay at their defaults.
            var teams = await GetPaged($"orgs/{orgName}/teams", null);
            return teams.Select(team => new VcsTeam
            {
                Id = team.Value<int>("id"),
                Name = team.Value<string>("name"),
                Organization = new VcsOrganization { Name = orgName }
            }).ToList();
        }

        public async Task<IList<VcsUser>> GetTeamMembers(int teamId)
        {
            // List entries may lack name, email and created_at; ParseUser then leaves those null
            // or default.
            var members = await GetPaged($"teams/{teamId}/members", null);
            return members.Select(ParseUser).ToList();
        }

        public async Task<IList<VcsRepository>> GetUserRepositories()
        {
            var repos = await GetPaged("user/repos", null);
            return repos.Select(ParseRepository).ToList();
        }

        public async Task<IList<VcsRepository>> GetInstallationRepositories()
        {
            // Unlike user/repos, this list comes wrapped under "repositories".
            var repos = await GetPaged("installation/repositories", "repositories");
            return repos.Select(ParseRepository).ToList();
        }

        public async Task<VcsRepository> GetRepository(string repoName)
        {
            using (var client = GetClient())
            using (var response = await client.GetAsync($"repos/{repoName}"))
            {
                // A 404 becomes ResourceNotFoundException before the generic check, so callers can
                // tell a missing repository from other failures.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new ResourceNotFoundException($"GitHub repository \"{repoName}\" not found.");
                }

                await response.EnsureSuccessfulResponse();
                return ParseRepository(await response.Content.ReadAsAsync<JObject>());
            }
        }

        public async Task<IList<VcsBranch>> GetBranches(string repoName)
        {
            var branches = await GetPaged($"repos/{repoName}/branches", null);
            // Only branch names are kept; the commit each branch points to is dropped.
            return branches.Select(branch => new VcsBranch { Name = branch.Value<string>("name") }).ToList();
        }

        public async Task<VcsCommit> GetCommit(string repoName, string commitId)
        {
            using (var client = GetClient())
            using (var response = await client.GetAsync($"repos/{repoName}/commits/{commitId}"))
            {
                await response.EnsureSuccessfulResponse();
                return ParseCommit(await response.Content.ReadAsAsync<JObject>());
            }
        }

        public async Task<VcsCommit> GetLastCommit(string repoName, string branchName)
        {
            using (var client = GetClient())
            using (var response = await client.GetAsync($"repos/{repoName}/branches/{branchName}"))
            {
                await response.EnsureSuccessfulResponse();
                var branch = await response.Content.ReadAsAsync<JObject>();
                // The branch reply embeds a commit object that ParseCommit can read; Branch is
                // filled from the argument because the commit has no branch of its own, and
                // without a "files" array CommitFiles stays null.
                var commit = ParseCommit((JObject)branch["commit"]);
                commit.Branch = branchName;
                return commit;
            }
        }

        public async Task<VcsCommit> GetPullRequest(string repoName, string pullRequestId)
        {
            var pullRequest = await GetPullRequestDetails(repoName, pullRequestId);
            // The result mixes two commits: author, message and files come from the head commit,
            // while CommitId and Branch are overwritten with the base; for head abc1 and base
            // def2, CommitId is def2 and PullRequestHeadCommitId is abc1.
            var headCommitId = pullRequest["head"].Value<string>("sha");

            // The base repository serves the head commit of a pull request even when it comes from
            // a fork.
            var commit = await GetCommit(repoName, headCommitId);
            commit.CommitId = pullRequest["base"].Value<string>("sha");
            commit.Branch = pullRequest["base"].Value<string>("ref");
            commit.PullRequestId = pullRequestId;
            commit.PullRequestName = pullRequest.Value<string>("title");
            commit.PullRequestHeadCommitId = headCommitId;
            // head.repo can be a JSON null, so its type is checked before reading full_name; then
            // PullRequestHeadRepository is null.
            commit.PullRequestHeadRepository = pullRequest["head"]["repo"]?.Type == JTokenType.Object
                ? pullRequest["head"]["repo"].Value<string>("full_name") : null;
            commit.PullRequestHeadBranch = pullRequest["head"].Value<string>("ref");
            return commit;
        }

        /// <summary>
        /// Uses the head commit id the caller gives rather than the pull request's current head,
        /// and leaves the head repository and head branch unset.
        /// </summary>
        public async Task<VcsCommit> GetPullRequestCommit(string repoName, string headCommitId, string pullRequestId)
        {
            var pullRequest = await GetPullRequestDetails(repoName, pullRequestId);

            var commit = await GetCommit(repoName, headCommitId);
            commit.CommitId = pullRequest["base"].Value<string>("sha");
            commit.Branch = pullRequest["base"].Value<string>("ref");
            commit.PullRequestId = pullRequestId;
            commit.PullRequestName = pullRequest.Value<string>("title");
            commit.PullRequestHeadCommitId = headCommitId;
            return commit;
        }

        /// <summary>
        /// Checks run in a fixed order: a 404 throws ResourceNotFoundException, other failures go
        /// to EnsureSuccessfulResponse, then a closed state (merged pull requests are closed too)
        /// and finally a false "mergeable" throw their own exceptions.
        /// </summary>
        private async Task<JObject> GetPullRequestDetails(string repoName, string pullRequestId)
        {
            JObject pullRequest;
            using (var client = GetClient())
            using (var response = await client.GetAsync($"repos/{repoName}/pulls/{pullRequestId}"))
            {
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new ResourceNotFoundException($"Pull request #{pullRequestId} was not found.");
                }

                await response.EnsureSuccessfulResponse();
                pullRequest = await response.Content.ReadAsAsync<JObject>();
            }

            if (pullRequest.Value<string>("state") == "closed")
            {
                throw new PullRequestClosedException($"Pull request #{pullRequestId} is closed.");
            }

            // "mergeable" is null while GitHub is still computing it.
            if (pullRequest.Value<bool?>("mergeable") == false)
            {
                throw new PullRequestNonMergeableException($"Pull request #{pullRequestId} cannot be merged.");
            }

            return pullRequest;
        }

        public async Task<bool> BranchPullRequestsExist(string repoName, string headBranch)
        {
            // The head filter has the form "owner:branch" with the owner taken from "owner/repo",
            // so only open pull requests from that owner's branch match; the value is escaped
            // because of the colon and any branch characters.
            var owner = repoName.Split('/').First();
            using (var client = GetClient())
            using (var response = await client.GetAsync($"repos/{repoName}/pulls?state=open&head={Uri.EscapeDataString(owner + ":" + headBranch)}"))
            {
                await response.EnsureSuccessfulResponse();
                var pullRequests = await response.Content.ReadAsAsync<JArray>();
                // Only the first page is read, which is enough because any non-empty page means
                // true.
                return pullRequests != null && pullRequests.Count > 0;
            }
        }

        public async Task<IList<VcsWebHook>> GetWebHooks(string repoName)
        {
            var hooks = await GetPaged($"repos/{repoName}/hooks", null);
            return hooks.Select(hook => new VcsWebHook
            {
                Id = hook.Value<string>("id"),
                Url = hook["config"].Value<string>("url")
            }).ToList();
        }

        public async Task AddWebHook(string repoName, string url)
        {
            // A "web" hook for push and pull_request events, delivering JSON to the given url.
            var webhook = new
            {
                name = "web",
                active = true,
                events = new[] { "push", "pull_request" },
                config = new { url = url, content_type = "json" }
            };

            using (var client = GetClient())
            using (var response = await client.PostAsJsonAsync($"repos/{repoName}/hooks", webhook))
            {
                await response.EnsureSuccessfulResponse();
            }
        }

        public async Task DeleteWebHook(string repoName, string id)
        {
            using (var client = GetClient())
            using (var response = await client.DeleteAsync($"repos/{repoName}/hooks/{id}"))
            {
                await response.EnsureSuccessfulResponse();
            }
        }

        public async Task<IList<VcsRepoKey>> GetRepositoryKeys(string repoName)
        {
            var keys = await GetPaged($"repos/{repoName}/keys", null);
            return keys.Select(key => new VcsRepoKey
            {
                Id = key.Value<int>("id"),
                Key = key.Value<string>("key"),
                Title = key.Value<string>("title")
            }).ToList();
        }

        public async Task AddRepositoryKey(string repoName, string title, string key)
        {
            using (var client = GetClient())
            using (var response = await client.PostAsJsonAsync($"repos/{repoName}/keys", new { title, key, read_only = true }))
            {
                await response.EnsureSuccessfulResponse();
            }
        }

        public async Task DeleteRepositoryKey(string repoName, int id)
        {
            using (var client = GetClient())
            using (var response = await client.DeleteAsync($"repos/{repoName}/keys/{id}"))
            {
                await response.EnsureSuccessfulResponse();
            }
        }

        public async Task<string> GetFileContents(string repoName, string path, string rev)
        {
            // Each segment is escaped on its own so the slashes stay separators; "/docs/my
            // file.yml" becomes "docs/my%20file.yml", and rev is escaped as a query value.
            var escapedPath = string.Join("/", path.TrimStart('/').Split('/').Select(Uri.EscapeDataString));
            using (var client = GetClient())
            using (var response = await client.GetAsync($"repos/{repoName}/contents/{escapedPath}?ref={Uri.EscapeDataString(rev)}"))
            {
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    // The 404 reply's "message" becomes the exception text.
                    var error = await response.Content.ReadAsAsync<JToken>();
                    throw new ResourceNotFoundException(error.Value<string>("message"));
                }

                await response.EnsureSuccessfulResponse();

                // A directory comes back as an array of entries.
                var file = await response.Content.ReadAsAsync<JToken>();
                // An object without a "content" field gives null as well; either way a
                // ResourceNotFoundException with a fixed message follows.
                var content = file.Type == JTokenType.Object ? file.Value<string>("content") : null;
                if (content == null)
                {
                    throw new ResourceNotFoundException("landedex.yml must be a file.");
                }

                // The content is base64 and may hold line breaks, which Convert.FromBase64String
                // skips; StreamReader decodes the bytes as UTF-8 unless a byte order mark says
                // otherwise.
                using (var reader = new StreamReader(new MemoryStream(Convert.FromBase64String(content))))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        public async Task CreateCommitStatus(string repoName, string commitId, string state, string targetUrl, string description, bool pullRequest, string contextName)
        {
            // A non-empty contextName is used as given; otherwise the context depends on
            // pullRequest, so null and true give the ".../pr" context and null and false give
            // ".../branch". state is sent unchanged.
            var status = new
            {
                state,
                target_url = targetUrl,
                description,
                context = string.IsNullOrEmpty(contextName) ? (pullRequest ? "continuous-integration/landedex/pr" : "continuous-integration/landedex/branch") : contextName
            };

            using (var client = GetClient())
            using (var response = await client.PostAsJsonAsync($"repos/{repoName}/statuses/{commitId}", status))
            {
                await response.EnsureSuccessfulResponse();
            }
        }

        public async Task<IList<GitHubMarketplacePurchaseModel>> GetMarketplaceUserPurchases()
        {
            var purchases = await GetPaged("user/marketplace_purchases", null);
            // Each purchase embeds "account" and "plan" objects, which supply the account fields
            // and the plan id.
            return purchases.Select(purchase => new GitHubMarketplacePurchaseModel
            {
                GitHubAccountId = purchase["account"].Value<int>("id"),
                GitHubAccountType = purchase["account"].Value<string>("type"),
                GitHubAccountLogin = purchase["account"].Value<string>("login"),
                GitHubPlanId = purchase["plan"].Value<int>("id"),
                GitHubBillingCycle = purchase.Value<string>("billing_cycle")
            }).ToList();
        }

        public async Task AddPullRequestComment(string repoName, string pullRequestId, string body)
        {
            using (var client = GetClient())
            using (var response = await client.PostAsJsonAsync($"repos/{repoName}/issues/{pullRequestId}/comments", new { body }))
            {
                await response.EnsureSuccessfulResponse();
            }
        }

        /// <summary>
        /// Reads every page of a list. Some lists come wrapped in an object (listProperty names
        /// the array), the others as a bare array.
        /// </summary>
        private async Task<List<JObject>> GetPaged(string path, string listProperty)
        {
            // One client serves every page; items from all pages are gathered in request order.
            var items = new List<JObject>();
            using (var client = GetClient())
            {
                int pageNumber = 1;
                int itemsOnPage;
                do
                {
                    // A path that already has a query string gets "&", so "…pulls?state=open"
                    // becomes "…pulls?state=open&per_page=100&page=1".
                    var separator = path.Contains("?") ? "&" : "?";
                    using (var response = await client.GetAsync($"{path}{separator}per_page={ItemsPerPage}&page={pageNumber}"))
                    {
                        await response.EnsureSuccessfulResponse();
                        var page = await response.Content.ReadAsAsync<JToken>();
                        // With listProperty set, the array is read from that property of the reply
                        // object; otherwise the reply itself is the array.
                        var list = listProperty != null ? page[listProperty] : page;
                        // Children<JObject> keeps only object entries, and itemsOnPage counts
                        // those, so this count is what the loop condition tests.
                        var pageItems = list.Children<JObject>().ToList();
                        itemsOnPage = pageItems.Count;
                        items.AddRange(pageItems);
                    }

                    pageNumber++;
                }
                while (itemsOnPage == ItemsPerPage);
            }

            return items;
        }

        /// <summary>
        /// The id is kept as a string; a missing created_at, as in list entries, gives
        /// default(DateTime) instead of an error.
        /// </summary>
        private static VcsUser ParseUser(JObject user)
        {
            return new VcsUser
            {
                Id = user.Value<string>("id"),
                Username = user.Value<string>("login"),
                FullName = user.Value<string>("name"),
                Email = user.Value<string>("email"),
                Created = user.Value<DateTime?>("created_at") ?? default(DateTime)
            };
        }

        private static GitHubAppInstallationModel ParseInstallation(JObject installation)
        {
            return new GitHubAppInstallationModel
            {
                InstallationId = installation.Value<int>("id"),
                TargetId = installation["account"].Value<int>("id"),
                // GitHub sends "Organization" or "User"; installations are stored lower-case.
                TargetType = installation.Value<string>("target_type")?.ToLowerInvariant(),
                TargetName = installation["account"].Value<string>("login"),
                AvatarUrl = installation["account"].Value<string>("avatar_url"),
                Created = installation.Value<DateTime>("created_at")
            };
        }

        /// <summary>
        /// ShowAccessMoniker and ScmType are constants for every GitHub repository; the owner type
        /// is lower-cased as in ParseInstallation.
        /// </summary>
        private static VcsRepository ParseRepository(JObject repo)
        {
            return new VcsRepository
            {
                Id = repo.Value<int>("id"),
                Name = repo.Value<string>("name"),
                FullName = repo.Value<string>("full_name"),
                Description = repo.Value<string>("description"),
                IsPrivate = repo.Value<bool>("private"),
                ShowAccessMoniker = true,
                ScmType = "git",
                MasterBranch = repo.Value<string>("default_branch"),
                GroupType = repo["owner"].Value<string>("type")?.ToLowerInvariant(),
                GroupName = repo["owner"].Value<string>("login"),
                GroupAvatarUrl = repo["owner"].Value<string>("avatar_url")
            };
        }

        private static VcsCommit ParseCommit(JObject payload)
        {
            // The top-level author and committer are GitHub accounts and can be null, so only
            // their type-checked login is read; names, emails, message and the timestamp come from
            // the nested git commit, with the committer date used as the timestamp.
            var commit = payload["commit"];
            return new VcsCommit
            {
                CommitId = payload.Value<string>("sha"),
                AuthorName = commit["author"].Value<string>("name"),
                AuthorEmail = commit["author"].Value<string>("email"),
                AuthorUsername = payload["author"]?.Type == JTokenType.Object ? payload["author"].Value<string>("login") : null,
                CommitterName = commit["committer"].Value<string>("name"),
                CommitterEmail = commit["committer"].Value<string>("email"),
                CommitterUsername = payload["committer"]?.Type == JTokenType.Object ? payload["committer"].Value<string>("login") : null,
                Message = commit.Value<string>("message"),
                Timestamp = commit["committer"].Value<DateTime>("date"),
                CommitFiles = payload["files"]?.Select(f => f.Value<string>("filename")).ToList()
            };
        }

        /// <summary>
        /// Each call returns a new client that the caller disposes.
        /// </summary>
        private HttpClient GetClient(string basicUsername = null, string basicPassword = null)
        {
            HttpClient client;
            // With skipSslCheck set, the handler's callback accepts every server certificate;
            // passing true makes disposing the client also dispose the handler.
            if (_skipSslCheck)
            {
                var handler = new HttpClientHandler
                {
                    ServerCertificateCustomValidationCallback = (message, cert, chain, errors) => true
                };
                client = new HttpClient(handler, true);
            }
            else
            {
                client = new HttpClient();
            }

            client.BaseAddress = !string.IsNullOrEmpty(_baseUrl) ? new Uri(_baseUrl.TrimEnd('/') + "/") : new Uri(EnvironmentUtility.GetTweakEnvironmentVariable("LANDEDEX_GITHUB_API_URL", GITHUB_API_URL));
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
            client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("LandeDex", "2.0"));

            // Basic credentials passed in, as in the two OAuth app calls, win over the stored
            // ones; otherwise the stored username and password are used.
            if (basicUsername == null && _username != null)
            {
                basicUsername = _username;
                basicPassword = _password;
            }

            // Only one scheme is sent, chosen in this order: Basic with base64 of UTF-8
            // "user:password", then Bearer, then the "token" scheme for the access token.
            if (basicUsername != null)
            {
                var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(basicUsername + ":" + basicPassword));
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);
            }
            else if (!string.IsNullOrEmpty(_bearerToken))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _bearerToken);
            }
            else if (!string.IsNullOrEmpty(_accessToken))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("token", _accessToken);
            }

            client.Timeout = RequestTimeout;

            return client;
        }
    }
}
