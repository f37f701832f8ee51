/*
 * Talks to a Stash server's REST endpoints to read the current user, projects, repositories,
 * branches, commits and file contents, and to manage a repository's post-receive webhook URLs and
 * SSH access keys. Each request runs on a new HttpClient from GetClient, which chooses Basic or
 * OAuth authentication and points at /rest/api/1.0/; some methods then move the base address to
 * the site root or to the keys endpoint. Repository names arrive as "PROJECT/slug" and are split
 * by RepoName. Webhook changes follow a fixed order: confirm the hook add-on exists, read the
 * current URL list, change it, write the whole list back, and, when adding, enable the hook.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Landedex.Models;
using Newtonsoft.Json;
using Landedex.Services;
using Newtonsoft.Json.Linq;
using System.Threading;
using System.Security.Cryptography;

namespace Landedex.Vcs.Stash
{
    public class StashApi : IStashApi
    {
        /// <summary>
        /// Root URL of the server with no trailing slash; GetClient and the methods that change the
        /// base address append paths to it.
        /// </summary>
        private string _stashUrl;
        /// <summary>
        /// GetClient uses Basic authentication only when both this and _password are non-empty;
        /// otherwise it falls back to OAuth.
        /// </summary>
        private string _username;
        private string _password;
        /// <summary>
        /// The consumer key, token and RSA key are used only on the OAuth path, where they are
        /// handed to OAuthMessageHandler.
        /// </summary>
        private string _consumerKey;
        private string _oauthToken;
        private RSACryptoServiceProvider _signingKey;

        /// <summary>
        /// Compared against each installed hook's details key in EnsurePostReceiveHookInstalled;
        /// the settings and enable URLs below spell out the same string literally, so both places
        /// must change together.
        /// </summary>
        private const string POST_RECEIVE_HOOK_TYPE = "com.atlassian.stash.plugin.stash-web-post-receive-hooks-plugin:postReceiveHook";

        /// <summary>
        /// Applied to each HttpClient, so each single request fails after 10 seconds, not the whole
        /// multi-request operation.
        /// </summary>
        private readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Stores the connection settings without checking them; bad values only show up once a
        /// request is built or sent.
        /// </summary>
        public StashApi(string stashUrl, string username, string password, string consumerKey, string oauthToken, RSACryptoServiceProvider signingKey)
        {
            this._stashUrl = stashUrl;
            this._consumerKey = consumerKey;
            this._username = username;
            this._password = password;
            this._oauthToken = oauthToken;
            this._signingKey = signingKey;
        }

        /// <summary>
        /// Takes two requests: the first returns the caller's user slug as plain text, and the
        /// second looks up that slug in the REST API.
        /// </summary>
        public async Task<VcsUser> GetUser()
        {
            string userSlug = null;

            using (var client = this.GetClient())
            {
                // The whoami servlet sits outside /rest/api/1.0/, so this client is moved to the
                // site root; the second client keeps the default REST base.
                client.BaseAddress = new Uri(this._stashUrl + "/");

                var response = await client.GetAsync("plugins/servlet/applinks/whoami");
                await response.EnsureSuccessfulResponse();

                // The whole response body is used as the slug without trimming, so it goes into
                // the next URL exactly as the server sent it.
                userSlug = await response.Content.ReadAsStringAsync();
            }

            using (var client = this.GetClient())
            {
                var response = await client.GetAsync($"users/{userSlug}");
                await response.EnsureSuccessfulResponse();

                var result = await response.Content.ReadAsAsync<JObject>();

                return new VcsUser
                {
                    Id = result.Value<string>("id"),
                    Username = result.Value<string>("name"),
                    FullName = result.Value<string>("displayName"),
                    Email = result.Value<string>("emailAddress")
                };
            }
        }


        /// <summary>
        /// Lists projects first and then requests each project's repositories on the same client.
        /// Each listing asks for one page of at most 1000 entries, so anything past that limit is
        /// not returned.
        /// </summary>
        public async Task<IList<VcsRepository>> GetRepositories()
        {
            var repos = new List<VcsRepository>();

            using (var client = this.GetClient())
            {
                var response = await client.GetAsync("projects?limit=1000");
                await response.EnsureSuccessfulResponse();

                var result = await response.Content.ReadAsAsync<JObject>();

                // The loop reads only the project keys it needs. It then reuses response and
                // result for the per-project request, so the outer listing is not read again after
                // this point.
                foreach (var project in result["values"])
                {
                    var projectKey = project.Value<string>("key");

                    response = await client.GetAsync($"projects/{projectKey}/repos?limit=1000");
                    await response.EnsureSuccessfulResponse();

                    result = await response.Content.ReadAsAsync<JObject>();

                    foreach (JObject repo in result["values"])
                    {
                        repos.Add(this.ParseRepository(repo));
                    }
                }
            }

            return repos;
        }

        /// <summary>
        /// Splits the name with RepoName, so a name without '/' throws before any request is made.
        /// </summary>
        public async Task<VcsRepository> GetRepository(string repoName)
        {
            var name = new RepoName(repoName);

            using (var client = this.GetClient())
            {
                var response = await client.GetAsync($"projects/{name.ProjectKey}/repos/{name.RepositorySlug}");
                await response.EnsureSuccessfulResponse();

                var repo = await response.Content.ReadAsAsync<JObject>();

                return this.ParseRepository(repo);
            }
        }

        /// <summary>
        /// Shared by GetRepositories and GetRepository. FullName is built as key + "/" + slug, for
        /// example "PRJ" and "web" give "PRJ/web", which is the form RepoName parses, so the result
        /// can be passed back into the other methods. The SCM type and the master branch are fixed
        /// values, not read from the response.
        /// </summary>
        private VcsRepository ParseRepository(JObject repo)
        {
            return new VcsRepository()
            {
                GroupName = repo["project"].Value<string>("name"),
                GroupType = "project",

                Name = repo.Value<string>("name"),
                FullName = repo["project"].Value<string>("key") + "/" + repo.Value<string>("slug"),

                Description = null,
                IsPrivate = !repo.Value<bool>("public"),

                ShowAccessMoniker = true,
                ShowScmMoniker = false,

                ScmType = "git",
                MasterBranch = "master"

            };
        }


        /// <summary>
        /// Returns the branch display names from one page of up to 1000 branches, in the order the
        /// server lists them.
        /// </summary>
        public async Task<IList<VcsBranch>> GetBranches(string repoName)
        {
            var name = new RepoName(repoName);

            using (var client = this.GetClient())
            {
                var response = await client.GetAsync($"projects/{name.ProjectKey}/repos/{name.RepositorySlug}/branches?limit=1000");
                await response.EnsureSuccessfulResponse();

                var result = await response.Content.ReadAsAsync<JObject>();

                var list = new List<VcsBranch>();

                foreach (var branchToken in result["values"])
                {
                    list.Add(new VcsBranch() { Name = branchToken.Value<string>("displayId") });
                }

                return list;
            }
        }

        /// <summary>
        /// Throws InvalidOperationException before making any change if the add-on is missing. The
        /// URL is appended only when it is absent, so repeat calls leave one copy, and the hook is
        /// enabled after the list is saved.
        /// </summary>
        public async Task AddWebHook(string repoName, string webhookUrl)
        {
            await EnsurePostReceiveHookInstalled(repoName);

            var hooks = await GetWebhooks(repoName);

            if (!hooks.Contains(webhookUrl))
            {
                hooks.Add(webhookUrl);
            }

            await SaveWebhooks(repoName, hooks);
            await EnablePostReceiveHooks(repoName);
        }

        /// <summary>
        /// The saved list is rewritten even when the URL was not present. Remove drops only the
        /// first match, and the hook's enabled state is left as it is.
        /// </summary>
        public async Task DeleteWebHook(string repoName, string webhookUrl)
        {
            await EnsurePostReceiveHookInstalled(repoName);

            var hooks = await GetWebhooks(repoName);

            if (hooks.Contains(webhookUrl))
            {
                hooks.Remove(webhookUrl);
            }

            await SaveWebhooks(repoName, hooks);
        }

        /// <summary>
        /// Sends the complete list as one settings object whose keys are numbered from zero by
        /// position. For example, ["a","b"] becomes {"hook-url-0":"a","hook-url-1":"b"}, and an
        /// empty list becomes {}. Callers must therefore pass every URL to keep, not just the
        /// changed one.
        /// </summary>
        public async Task SaveWebhooks(string repoName, IList<string> webhooks)
        {
            var payload = new JObject();

            for (int i = 0; i < webhooks.Count; i++)
            {
                payload.Add("hook-url-" + i, webhooks[i]);
            }

            var name = new RepoName(repoName);

            using (var client = this.GetClient())
            {
                var response = await client.PutAsJsonAsync($"projects/{name.ProjectKey}/repos/{name.RepositorySlug}/settings/hooks/com.atlassian.stash.plugin.stash-web-post-receive-hooks-plugin:postReceiveHook/settings", payload);
                await response.EnsureSuccessfulResponse();
            }
        }

        /// <summary>
        /// Returns every property value of the settings object as a string, in property order, and
        /// ignores the keys. The same numbering that SaveWebhooks writes is therefore read back as
        /// a plain list.
        /// </summary>
        public async Task<IList<string>> GetWebhooks(string repoName)
        {
            var name = new RepoName(repoName);

            using (var client = this.GetClient())
            {
                var response = await client.GetAsync($"projects/{name.ProjectKey}/repos/{name.RepositorySlug}/settings/hooks/com.atlassian.stash.plugin.stash-web-post-receive-hooks-plugin:postReceiveHook/settings");
                await response.EnsureSuccessfulResponse();

                var result = await response.Content.ReadAsAsync<JObject>();

                // A body that deserializes to null is treated as no hooks configured and gives an
                // empty list.
                if (result != null)
                {
                    var urls = result.Values().Select(v => v.ToString());
                    return urls.ToList();
                }

                return new List<string>();
            }
        }

        /// <summary>
        /// Searches one page of up to 1000 installed hooks for the post-receive hook key; it only
        /// checks and never installs anything.
        /// </summary>
        async Task EnsurePostReceiveHookInstalled(string repoName)
        {
            var name = new RepoName(repoName);

            using (var client = this.GetClient())
            {
                var response = await client.GetAsync($"projects/{name.ProjectKey}/repos/{name.RepositorySlug}/settings/hooks?limit=1000");
                await response.EnsureSuccessfulResponse();

                var result = await response.Content.ReadAsAsync<JObject>();

                // The match is made on the details key alone, so the hook counts as installed
                // whether or not it is enabled; enabling is done separately.
                var isInstalled = result["values"].Any(hook => hook["details"].Value<string>("key") == POST_RECEIVE_HOOK_TYPE);

                if (!isInstalled)
                {
                    throw new InvalidOperationException("\"Post-Receive WebHooks\" add-on is not installed. Install \"Stash Web Post Hooks Plugin\" from Atlassian Marketplace.");
                }
            }
        }

        /// <summary>
        /// A PUT with no body on the hook's enabled path; AddWebHook calls it after the URL list
        /// has been saved.
        /// </summary>
        async Task EnablePostReceiveHooks(string repoName)
        {
            var name = new RepoName(repoName);

            using (var client = this.GetClient())
            {
                var response = await client.PutAsync($"projects/{name.ProjectKey}/repos/{name.RepositorySlug}/settings/hooks/com.atlassian.stash.plugin.stash-web-post-receive-hooks-plugin:postReceiveHook/enabled", null);
                await response.EnsureSuccessfulResponse();
            }
        }

        /// <summary>
        /// These calls go to the separate keys endpoint, not /rest/api/1.0/. Each entry holds a
        /// nested "key" object that supplies the id, label and text.
        /// </summary>
        public async Task<IList<VcsRepoKey>> GetRepositoryKeys(string repoName)
        {
            var name = new RepoName(repoName);

            using (var client = this.GetClient())
            {
                // This replaces the default base set by GetClient, so the relative path below
                // resolves under /rest/keys/1.0/.
                client.BaseAddress = new Uri(this._stashUrl + "/rest/keys/1.0/");

                var response = await client.GetAsync($"projects/{name.ProjectKey}/repos/{name.RepositorySlug}/ssh");
                await response.EnsureSuccessfulResponse();

                var result = await response.Content.ReadAsAsync<JObject>();

                return result["values"].Select(key => new VcsRepoKey()
                {
                    Id = key[ "key" ].Value<int>( "id" ),
                    Title = key[ "key" ].Value<string>( "label" ),
                    Key = key[ "key" ].Value<string>( "text" )
                }).ToList();
            }
        }

        /// <summary>
        /// The key is registered with read-only permission on the repository.
        /// </summary>
        public async Task AddRepositoryKey(string repoName, string title, string key)
        {
            var name = new RepoName(repoName);

            using (var client = this.GetClient())
            {
                client.BaseAddress = new Uri(this._stashUrl + "/rest/keys/1.0/");

                var data = new
                {
                    key = new { text = key + " " + title },
                    permission = "REPO_READ"
                };

                var response = await client.PostAsJsonAsync($"projects/{name.ProjectKey}/repos/{name.RepositorySlug}/ssh", data);
                await response.EnsureSuccessfulResponse();
            }
        }

        /// <summary>
        /// The id is the numeric Id that GetRepositoryKeys returns.
        /// </summary>
        public async Task DeleteRepositoryKey(string repoName, int id)
        {
            var name = new RepoName(repoName);

            using (var client = this.GetClient())
            {
                client.BaseAddress = new Uri(this._stashUrl + "/rest/keys/1.0/");

                var response = await client.DeleteAsync($"projects/{name.ProjectKey}/repos/{name.RepositorySlug}/ssh/{id}");
                await response.EnsureSuccessfulResponse();
            }
        }

        /// <summary>
        /// Returns null for an unknown commit, while other failures go through
        /// EnsureSuccessfulResponse. Only author data is read, and it also fills the committer
        /// fields; the author's name is used for both username fields.
        /// </summary>
        public async Task<VcsCommit> GetCommit(string repoName, string commitId)
        {
            var name = new RepoName(repoName);

            using (var client = this.GetClient())
            {
                var response = await client.GetAsync($"projects/{name.ProjectKey}/repos/{name.RepositorySlug}/commits/{commitId}");

                // This runs before the success check so that a 404 returns null instead of
                // reaching the general failure handling.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return null;   // commit not found
                }

                await response.EnsureSuccessfulResponse();

                var result = await response.Content.ReadAsAsync<JObject>();

                var message = result.Value<string>("message");
                // The author timestamp is read as a long and converted with the
                // UnixTimestampToDateTime extension.
                var date = result.Value<long>("authorTimestamp").UnixTimestampToDateTime();
                var authorEmail = result["author"].Value<string>("emailAddress");
                var authorName = result["author"].Value<string>("name");

                return new VcsCommit()
                {
                    Branch = null,   // don't know at this point

                    CommitId = commitId,
                    AuthorName = authorName,
                    AuthorEmail = authorEmail,
                    AuthorUsername = authorName,
                    CommitterName = authorName,
                    CommitterEmail = authorEmail,
                    CommitterUsername = authorName,
                    Message = message,
                    Timestamp = date
                };
            }
        }

        /// <summary>
        /// Finds the branch's latest changeset id and then loads that commit with GetCommit. The
        /// returned commit is given the branch name, because GetCommit leaves Branch empty.
        /// </summary>
        public async Task<VcsCommit> GetLastCommit(string repoName, string branchName)
        {
            var name = new RepoName(repoName);
            string commitId = null;

            using (var client = this.GetClient())
            {
                // The listing is read page by page until the branch is found or the last page
                // is reached.
                JToken branch = null;
                int start = 0;

                while (true)
                {
                    // Unlike GetBranches, this sends no limit, so the server's page size applies
                    // and the start offset moves through the pages.
                    var response = await client.GetAsync($"projects/{name.ProjectKey}/repos/{name.RepositorySlug}/branches?start={start}");
                    await response.EnsureSuccessfulResponse();

                    var result = await response.Content.ReadAsAsync<JObject>();
                    // SingleOrDefault matches on the display name, for example "master", and
                    // throws if one page holds two branches with the same display id.
                    branch = result["values"].SingleOrDefault(b => b.Value<string>("displayId") == branchName);

                    // A missing isLastPage is taken as true, so a response without paging fields
                    // stops the loop instead of repeating.
                    if (branch != null || (result.Value<bool?>("isLastPage") ?? true))
                    {
                        break;
                    }

                    start = result.Value<int>("nextPageStart");
                }

                if (branch != null)
                {
                    commitId = branch.Value<string>("latestChangeset");
                }
                else
                {
                    throw new ResourceNotFoundException($"Repository branch not found: {branchName}");
                }
            }

            // The lookup client is disposed by this point, and GetCommit opens its own.
            var commit = await this.GetCommit(repoName, commitId);
            commit.Branch = branchName;

            return commit;
        }

        /// <summary>
        /// Returns the file at the given revision, reading one page after another. A 404 from the
        /// first request becomes ResourceNotFoundException; path and rev are placed into the URL
        /// without escaping.
        /// </summary>
        public async Task<string> GetFileContents(string repoName, string path, string rev)
        {
            var name = new RepoName(repoName);

            using (var client = this.GetClient())
            {
                var response = await client.GetAsync($"projects/{name.ProjectKey}/repos/{name.RepositorySlug}/browse/{path}?at={rev}"); 

                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    throw new ResourceNotFoundException($"File or revision not found.");
                }

                await response.EnsureSuccessfulResponse();

                var lines = new List<string>();

                while (true)
                {
                    var result = await response.Content.ReadAsAsync<JObject>();
                    lines.AddRange(result["lines"].Select(line => line.Value<string>("text")));

                    // The loop ends as soon as isLastPage is true or missing, and later requests
                    // repeat the query with start set to the server's nextPageStart.
                    if (result.Value<bool?>("isLastPage") ?? true)
                    {
                        break;
                    }

                    var start = result.Value<int>("nextPageStart");
                    response = await client.GetAsync($"projects/{name.ProjectKey}/repos/{name.RepositorySlug}/browse/{path}?at={rev}&start={start}");
                    await response.EnsureSuccessfulResponse();
                }

                // Lines are rejoined with "\n", so original line endings and any trailing newline
                // are not kept; every page of lines is included.
                return String.Join("\n", lines.ToArray());
            }
        }

        /// <summary>
        /// Creates a new client for each call, which the caller must dispose, as every method here
        /// does with using. Callers may change BaseAddress afterwards, as GetUser and the key
        /// methods do.
        /// </summary>
        private HttpClient GetClient()
        {
            HttpClient httpClient = null;

            // Basic authentication is chosen only when both the username and the password are
            // non-empty, and the two are joined as "user:password" in ASCII and Base64-encoded. In
            // every other case the OAuth handler signs the requests with the RSA key.
            if (!string.IsNullOrEmpty(this._username) && !string.IsNullOrEmpty(this._password))
            {
                httpClient = new HttpClient();
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.ASCII.GetBytes(string.Format("{0}:{1}", this._username, this._password))));
            }
            else
            {
                httpClient = new HttpClient(new OAuthMessageHandler(new HttpClientHandler(), this._consumerKey, null, this._oauthToken, null, this._signingKey));
            }

            // The trailing slash is needed so that relative paths such as "projects" are appended
            // after "1.0/" and do not replace it.
            httpClient.BaseAddress = new Uri(this._stashUrl + "/rest/api/1.0/");

            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            httpClient.Timeout = RequestTimeout;
            
            return httpClient;
        }

        /// <summary>
        /// Parses "PROJECT/slug" names. For example, "PRJ/web" gives ProjectKey "PRJ" and
        /// RepositorySlug "web". A name with more slashes keeps only its first two segments, and
        /// either part may be empty, as with "/web".
        /// </summary>
        public class RepoName
        {
            public string ProjectKey { get; set; }
            public string RepositorySlug { get; set; }

            public RepoName(string name)
            {
                // A null or empty name throws ArgumentException; a non-empty name without '/'
                // throws ArgumentOutOfRangeException.
                if (string.IsNullOrEmpty(name))
                {
                    throw new ArgumentException("name");
                }

                if (!name.Contains('/'))
                {
                    throw new ArgumentOutOfRangeException("Repo name doesn't contain /.");
                }

                var parts = name.Split('/');

                this.ProjectKey = parts[0];
                this.RepositorySlug = parts[1];
            }
        }
    }
}
