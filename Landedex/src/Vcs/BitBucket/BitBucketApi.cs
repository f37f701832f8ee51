/*
 * Wraps the Bitbucket Cloud REST API so the program can read users, repositories, branches,
 * commits, pull requests and file contents, and can manage webhooks, deploy keys and build
 * statuses. Each public method builds a fresh HttpClient through GetClient. GetClient picks an
 * authentication mode from whichever constructor was used and sets the base address to the 1.0
 * API; most methods then repoint it at 2.0. Responses pass through EnsureSuccessfulResponse, are
 * parsed as JSON objects and are mapped into the program's Vcs model types. Pull request methods
 * first load the request, require it to be open and free of conflicts, then read its head commit
 * through GetCommit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Landedex.Models;
using Landedex.Services;
using Landedex.Utilities;
using Newtonsoft.Json.Linq;

namespace Landedex.Vcs.BitBucket
{
    /// <summary>
    /// An instance holds one set of credentials for its whole life and shares no other state
    /// between calls, so its methods can be called in any order.
    /// </summary>
    public class BitBucketApi : IBitBucketApi
    {
        /// <summary>
        /// GetClient sets the 1.0 root as the default base address. Methods that call 2.0 endpoints
        /// overwrite BaseAddress right after creating the client, before sending any request.
        /// </summary>
        private const string BitBucketApiUrl_10 = "https://api.bitbucket.org/1.0/";
        private const string BitBucketApiUrl_20 = "https://api.bitbucket.org/2.0/";

        /// <summary>
        /// OAuth credentials. GetClient passes them to OAuthMessageHandler only when neither a
        /// basic username and password pair nor a bearer token is set.
        /// </summary>
        private string _consumerKey;
        private string _consumerSecret;
        private string _token;
        private string _tokenSecret;
        /// <summary>
        /// Basic credentials. GetClient uses them only when both are non-empty, and they take
        /// precedence over a bearer token.
        /// </summary>
        private string _username;
        private string _password;
        /// <summary>
        /// Used only when the basic pair is incomplete.
        /// </summary>
        private string _bearerToken;

        /// <summary>
        /// Timeout applied to every client built by GetClient. DownloadRepository raises it to five
        /// minutes for archive downloads.
        /// </summary>
        readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Each constructor fills only its own credential fields and leaves the rest null. Those
        /// null fields decide which branch GetClient takes.
        /// </summary>
        public BitBucketApi(string bearerToken)
        {
            _bearerToken = bearerToken;
        }

        public BitBucketApi(string username, string password)
        {
            _username = username;
            _password = password;
        }

        public BitBucketApi(string consumerKey, string consumerSecret, string token, string tokenSecret)
        {
            _consumerKey = consumerKey;
            _consumerSecret = consumerSecret;
            _token = token;
            _tokenSecret = tokenSecret;
        }

        /// <summary>
        /// Sends two requests on the same client. The first, to "user", gives the username, display
        /// name and creation date. The second, to "user/emails", supplies the email address from
        /// the entry marked is_primary.
        /// </summary>
        public async Task<VcsUser> GetUser()
        {
            using (var client = GetClient())
            {
                client.BaseAddress = new Uri(BitBucketApiUrl_20);

                var response = await client.GetAsync("user");
                await response.EnsureSuccessfulResponse();

                var testResult = await response.Content.ReadAsAsync<JObject>();

                var user = new VcsUser
                {
                    Username = testResult.Value<string>("username"),
                    FullName = testResult.Value<string>("display_name"),
                    Created = testResult.Value<DateTime>("created_on")
                };

                response = await client.GetAsync("user/emails");
                await response.EnsureSuccessfulResponse();

                var emailsResult = await response.Content.ReadAsAsync<JObject>();
                user.Email = emailsResult["values"].FirstOrDefault(e => e.Value<bool>("is_primary")).Value<string>("email");

                return user;
            }
        }

        /// <summary>
        /// Collects the repositories where the account has the admin role, across all pages, and
        /// maps each one through ParseRepository.
        /// </summary>
        public async Task<IList<VcsRepository>> GetRepositories()
        {
            var repos = new List<VcsRepository>();

            var items = await GetPagedResults("repositories?role=admin");

            foreach (var item in items)
            {
                repos.Add(ParseRepository(item));
            }

            return repos;
        }

        /// <summary>
        /// repoName is appended directly after "repositories/", so it is the full name that
        /// contains the owner, in the same form as the full_name field.
        /// </summary>
        public async Task<VcsRepository> GetRepository(string repoName)
        {
            using (var client = GetClient())
            {
                client.BaseAddress = new Uri(BitBucketApiUrl_20);
                var response = await client.GetAsync("repositories/" + repoName);
                await response.EnsureSuccessfulResponse();
                var repository = await response.Content.ReadAsAsync<JObject>();
                return ParseRepository(repository);
            }
        }

        /// <summary>
        /// Maps a 2.0 repository object, read dynamically by property name. GroupName is the text
        /// of full_name before the first slash, so "acme/site" gives "acme". Defaults assume git
        /// with a "master" branch.
        /// </summary>
        private VcsRepository ParseRepository(dynamic repo)
        {
            VcsRepository result;

            var repository = new VcsRepository
            {
                GroupName = ((string)repo.full_name).Substring(0, ((string)repo.full_name).IndexOf('/')),
                GroupType = "account",
                Name = repo.name,
                FullName = repo.full_name,
                Description = repo.description,
                IsPrivate = repo.is_private,
                ShowAccessMoniker = true,
                ShowScmMoniker = true,
                ScmType = "git",
                MasterBranch = "master"
            };

            result = repository;

            // The cast is needed because repo is dynamic. Only "hg" switches the result to
            // mercurial with the "default" branch; any other scm value keeps the git defaults.
            if ((string)repo.scm == "hg")
            {
                result.ScmType = "mercurial";
                result.MasterBranch = "default";
            }

            return result;
        }

        /// <summary>
        /// This method does not override BaseAddress, so the relative path resolves against the 1.0
        /// root set in GetClient. Each top-level property key of the response becomes a branch
        /// name, and the property values are not read.
        /// </summary>
        public async Task<IList<VcsBranch>> GetBranches(string repoName)
        {
            using (var client = GetClient())
            {
                var response = await client.GetAsync("repositories/" + repoName + "/branches");
                await response.EnsureSuccessfulResponse();
                var result = await response.Content.ReadAsAsync<JObject>();

                var branches = new List<VcsBranch>();

                foreach (var item in result)
                {
                    branches.Add(new VcsBranch
                    {
                        Name = item.Key
                    });
                }

                return branches;
            }
        }

        /// <summary>
        /// Sends a single request for up to 100 hooks and does not follow any next link. Each
        /// hook's uuid becomes its Id, which is the value DeleteWebHook expects.
        /// </summary>
        public async Task<IList<VcsWebHook>> GetWebHooks(string repoName)
        {
            var hooks = new List<VcsWebHook>();

            using (var client = GetClient())
            {
                client.BaseAddress = new Uri(BitBucketApiUrl_20);

                using (var response = await client.GetAsync($"repositories/{repoName}/hooks?pagelen=100"))
                {
                    await response.EnsureSuccessfulResponse();
                    var result = await response.Content.ReadAsAsync<JObject>();

                    foreach (JObject item in result["values"])
                    {
                        hooks.Add(new VcsWebHook
                        {
                            Id = item.Value<string>("uuid"),
                            Url = item.Value<string>("url"),
                        });
                    }
                }
            }

            return hooks;
        }

        public async Task AddWebHook(string repoName, string url)
        {
            using (var client = GetClient())
            {
                client.BaseAddress = new Uri(BitBucketApiUrl_20);

                // Subscribes the hook to pushes and to four pull request events, so one URL
                // receives both branch and pull request activity.
                var webHook = new
                {
                    description = "LandeDex project webhook",
                    url = url,
                    active = true,
                    events = new[] { "repo:push", "pullrequest:created", "pullrequest:updated", "pullrequest:fulfilled", "pullrequest:rejected" },
                };

                using (var response = await client.PostAsJsonAsync($"repositories/{repoName}/hooks", webHook))
                {
                    await response.EnsureSuccessfulResponse();
                }
            }
        }

        /// <summary>
        /// id goes into the path exactly as given, so it should be the uuid string returned by
        /// GetWebHooks.
        /// </summary>
        public async Task DeleteWebHook(string repoName, string id)
        {
            using (var client = GetClient())
            {
                client.BaseAddress = new Uri(BitBucketApiUrl_20);

                using (var response = await client.DeleteAsync($"repositories/{repoName}/hooks/{id}"))
                {
                    await response.EnsureSuccessfulResponse();
                }
            }
        }

        /// <summary>
        /// Reads one page of up to 100 deploy keys. The numeric id is what DeleteRepositoryKey
        /// takes, and label maps to Title, mirroring what AddRepositoryKey sends.
        /// </summary>
        public async Task<IList<VcsRepoKey>> GetRepositoryKeys(string repoName)
        {
            using (var client = GetClient())
            {
                client.BaseAddress = new Uri(BitBucketApiUrl_20);

                var response = await client.GetAsync("repositories/" + repoName + "/deploy-keys?pagelen=100");
                await response.EnsureSuccessfulResponse();
                var result = await response.Content.ReadAsAsync<JObject>();

                var keys = new List<VcsRepoKey>();
                foreach (var item in result["values"])
                {
                    keys.Add(new VcsRepoKey
                    {
                        Id = item.Value<int>("id"),
                        Key = item.Value<string>("key"),
                        Title = item.Value<string>("label"),
                    });
                }

                return keys;
            }
        }

        /// <summary>
        /// The title is sent as the key's label, which is where GetRepositoryKeys reads Title from.
        /// </summary>
        public async Task AddRepositoryKey(string repoName, string title, string key)
        {
            using (var client = GetClient())
            {
                client.BaseAddress = new Uri(BitBucketApiUrl_20);

                var repoKey = new
                {
                    key = key,
                    label = title
                };

                var response = await client.PostAsJsonAsync("repositories/" + repoName + "/deploy-keys", repoKey);
                await response.EnsureSuccessfulResponse();
            }
        }

        public async Task DeleteRepositoryKey(string repoName, int id)
        {
            using (var client = GetClient())
            {
                client.BaseAddress = new Uri(BitBucketApiUrl_20);

                var response = await client.DeleteAsync("repositories/" + repoName + "/deploy-keys/" + id);
                await response.EnsureSuccessfulResponse();
            }
        }

        /// <summary>
        /// Loads a commit and then its changed file paths from the diffstat. With prHead set, the
        /// result carries only author, committer and message data, because GetPullRequest fills in
        /// branch, commit id and timestamp from the pull request itself.
        /// </summary>
        public async Task<VcsCommit> GetCommit(string repoName, string commitId, bool prHead = false)
        {
            using (var client = GetClient())
            {
                client.BaseAddress = new Uri(BitBucketApiUrl_20);

                var response = await client.GetAsync("repositories/" + repoName + "/commit/" + commitId);

                // A missing commit yields null rather than an exception, unlike GetLastCommit,
                // which throws for a missing branch.
                if (response.StatusCode == HttpStatusCode.NotFound)
                    return null;

                // The head commit is read from the pull request's source repository, which can
                // differ from the target repository. For that reason a 403 gets an explanatory
                // message, but only when prHead is set.
                if (response.StatusCode == HttpStatusCode.Forbidden && prHead)
                    throw new Exception($"BitBucket API returned 403 (forbidden) while getting commit \"{commitId}\" from repository \"{repoName}\"." +
                        $" Make sure BitBucket account authorized in LandeDex has read permissions on this repository.");

                await response.EnsureSuccessfulResponse();

                var commit = await response.Content.ReadAsAsync<JObject>();

                var authorRaw = commit["author"].Value<string>("raw");
                string authorUsername = null;
                string authorDisplayName = null;
                // Without a user object, the username and display name stay null, and the name
                // falls back to the one parsed from the raw author string.
                if (commit["author"]["user"] != null)
                {
                    authorUsername = commit["author"]["user"].Value<string>("account_id");
                    authorDisplayName = commit["author"]["user"].Value<string>("display_name");
                }

                var message = commit.Value<string>("message");
                var timestamp = commit.Value<DateTime>("date");

                string authorEmail;
                // The parsed name is used only when no display name is available. The email always
                // comes from the raw string.
                var authorName = authorRaw.ParseMailAddress(out authorEmail);

                var result = new VcsCommit();

                // Only the author is read, so every committer field copies the matching author
                // field. In the branch that follows, the timestamp comes from the commit's own
                // date.
                if (prHead)
                {
                    result.AuthorName = string.IsNullOrEmpty(authorDisplayName) ? authorName : authorDisplayName;
                    result.AuthorEmail = authorEmail;
                    result.AuthorUsername = authorUsername;
                    result.CommitterName = string.IsNullOrEmpty(authorDisplayName) ? authorName : authorDisplayName;
                    result.CommitterEmail = authorEmail;
                    result.CommitterUsername = authorUsername;
                    result.Message = message;
                }
                else
                {
                    result.Branch = commit.Value<string>("branch");
                    result.CommitId = commitId;
                    result.AuthorName = string.IsNullOrEmpty(authorDisplayName) ? authorName : authorDisplayName;
                    result.AuthorEmail = authorEmail;
                    result.AuthorUsername = authorUsername;
                    result.CommitterName = string.IsNullOrEmpty(authorDisplayName) ? authorName : authorDisplayName;
                    result.CommitterEmail = authorEmail;
                    result.CommitterUsername = authorUsername;
                    result.Message = message;
                    result.Timestamp = timestamp;
                }

                // The diffstat can span many pages, so it goes through GetPagedResults rather than
                // a single request.
                var commitFilesPage = await GetPagedResults("repositories/" + repoName + "/diffstat/" + commitId);
                // Only paths from each entry's "new" side are kept. Entries whose "new" is null or
                // has no values are skipped.
                result.CommitFiles = commitFilesPage.Where(item => item["new"] != null && item["new"].HasValues).Select(item => item["new"].Value<string>("path")).ToList();

                return result;
            }
        }

        /// <summary>
        /// Reads the branch ref, whose target object is the tip commit. It builds the same author
        /// and committer mapping as GetCommit but does not load changed files. A missing branch
        /// throws ResourceNotFoundException.
        /// </summary>
        public async Task<VcsCommit> GetLastCommit(string repoName, string branchName)
        {
            using (var client = GetClient())
            {
                client.BaseAddress = new Uri(BitBucketApiUrl_20);

                var response = await client.GetAsync("repositories/" + repoName + "/refs/branches/" + branchName);

                if (response.StatusCode == HttpStatusCode.NotFound)
                    throw new ResourceNotFoundException("Repository branch not found: " + branchName);

                await response.EnsureSuccessfulResponse();

                var refs = await response.Content.ReadAsAsync<JObject>();

                var commitId = refs["target"].Value<string>("hash");

                var authorRaw = refs["target"]["author"].Value<string>("raw");
                string authorUsername = null;
                string authorDisplayName = null;
                if (refs["target"]["author"]["user"] != null)
                {
                    authorUsername = refs["target"]["author"]["user"].Value<string>("account_id");
                    authorDisplayName = refs["target"]["author"]["user"].Value<string>("display_name");
                }
                var message = refs["target"].Value<string>("message");
                var timestamp = refs["target"].Value<DateTime>("date");

                string authorEmail;
                var authorName = authorRaw.ParseMailAddress(out authorEmail);

                return new VcsCommit
                {
                    Branch = branchName,
                    CommitId = commitId,
                    AuthorName = string.IsNullOrEmpty(authorDisplayName) ? authorName : authorDisplayName,
                    AuthorEmail = authorEmail,
                    AuthorUsername = authorUsername,
                    CommitterName = string.IsNullOrEmpty(authorDisplayName) ? authorName : authorDisplayName,
                    CommitterEmail = authorEmail,
                    CommitterUsername = authorUsername,
                    Message = message,
                    Timestamp = timestamp
                };
            }
        }

        /// <summary>
        /// Makes a single attempt at each check. The result describes the merge target: Branch and
        /// CommitId come from the destination, while the source side is stored in the
        /// PullRequestHead fields. Timestamp uses updated_on and falls back to created_on when
        /// updated_on is absent.
        /// </summary>
        public async Task<VcsCommit> GetPullRequest(string repoName, string pullRequestId)
        {
            var pr = await GetPullRequestDetails(repoName, pullRequestId, 1);

            EnsurePrIsOpen(pr, pullRequestId);

            await EnsurePrIsMergeable(repoName, pullRequestId, 1);

            var headRepositoryName = pr["source"]["repository"].Value<string>("full_name");
            var headCommitId = pr["source"]["commit"].Value<string>("hash");

            // The head commit is fetched from the source repository, which may not be repoName.
            var result = await GetCommit(headRepositoryName, headCommitId, true);
            result.Branch = pr["destination"]["branch"].Value<string>("name");
            result.CommitId = pr["destination"]["commit"].Value<string>("hash");
            result.Timestamp = pr.Value<DateTime?>("updated_on") ?? pr.Value<DateTime>("created_on");

            result.PullRequestId = pullRequestId;
            result.PullRequestName = pr.Value<string>("title");
            result.PullRequestHeadCommitId = headCommitId;
            result.PullRequestHeadRepository = headRepositoryName;
            result.PullRequestHeadBranch = pr["source"]["branch"].Value<string>("name");

            return result;
        }

        /// <summary>
        /// Same open and mergeable checks, with three attempts each. Unlike GetPullRequest, it
        /// copies no destination or pull request fields onto the result, and repoName is used only
        /// for the checks.
        /// </summary>
        public async Task<VcsCommit> GetPullRequestCommit(string repoName, string headRepoName, string headCommitId, string pullRequestId)
        {
            var pr = await GetPullRequestDetails(repoName, pullRequestId, 3);

            EnsurePrIsOpen(pr, pullRequestId);

            await EnsurePrIsMergeable(repoName, pullRequestId, 3);

            var result = await GetCommit(headRepoName, headCommitId, true);

            return result;
        }

        /// <summary>
        /// Reads a single response of pull requests, without following next links. It returns true
        /// as soon as one entry has a source branch matching headBranch, ignoring case, and the
        /// exact state "OPEN". An empty object gives false.
        /// </summary>
        public async Task<bool> BranchPullRequestsExist(string repoName, string headBranch)
        {
            using (var client = GetClient())
            {
                client.BaseAddress = new Uri(BitBucketApiUrl_20);

                var response = await client.GetAsync("repositories/" + repoName + "/pullrequests");
                await response.EnsureSuccessfulResponse();

                var result = await response.Content.ReadAsAsync<JObject>();

                if (result == null || result.Count < 1)
                    return false;

                foreach (var item in result["values"])
                {
                    if (item["source"]["branch"].Value<string>("name").Equals(headBranch, StringComparison.OrdinalIgnoreCase) &&
                        item.Value<string>("state") == "OPEN")
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Any state other than exactly "OPEN", for example "MERGED", throws
        /// PullRequestClosedException with the actual state in the message.
        /// </summary>
        private void EnsurePrIsOpen(JObject pr, string pullRequestId)
        {
            var status = pr.Value<string>("state");
            if (status != "OPEN")
                throw new PullRequestClosedException($"Pull request #{pullRequestId} state is {status}");
        }

        /// <summary>
        /// The response starts as a placeholder and is replaced by each attempt, so the content
        /// parsed afterwards comes from the last attempt. A 404 throws ResourceNotFoundException
        /// from inside the action given to ActionHelpers.RetryActionAsync, together with
        /// retryNumber and 1000.
        /// </summary>
        private async Task<JObject> GetPullRequestDetails(string repoName, string pullRequestId, int retryNumber)
        {
            using (var client = GetClient())
            {
                client.BaseAddress = new Uri(BitBucketApiUrl_20);

                HttpResponseMessage response = new HttpResponseMessage();

                await ActionHelpers.RetryActionAsync(async () =>
                {
                    response = await client.GetAsync("repositories/" + repoName + "/pullrequests/" + pullRequestId);

                    if (response.StatusCode == HttpStatusCode.NotFound)
                        throw new ResourceNotFoundException("Pull request #" + pullRequestId + " not found");

                    await response.EnsureSuccessfulResponse();
                }, retryNumber, 1000);

                var result = await response.Content.ReadAsAsync<JObject>();

                return result;
            }
        }

        /// <summary>
        /// Fetches the pull request's diffstat with the same retry call as GetPullRequestDetails.
        /// It throws PullRequestNonMergeableException if any listed entry reports a merge conflict.
        /// </summary>
        private async Task EnsurePrIsMergeable(string repoName, string pullRequestId, int retryNumber)
        {
            using (var client = GetClient())
            {
                client.BaseAddress = new Uri(BitBucketApiUrl_20);

                HttpResponseMessage response = new HttpResponseMessage();

                await ActionHelpers.RetryActionAsync(async () =>
                {
                    response = await client.GetAsync("repositories/" + repoName + "/pullrequests/" + pullRequestId + "/diffstat");

                    if (response.StatusCode == HttpStatusCode.Forbidden)
                    {
                        // On a 403, the same URI, taken from the response's request message, is
                        // requested once more before the success check decides whether this
                        // attempt fails.
                        response = await client.GetAsync(response.RequestMessage.RequestUri);
                    }

                    await response.EnsureSuccessfulResponse();
                }, retryNumber, 1000);

                var result = await response.Content.ReadAsAsync<JObject>();

                // Every diffstat entry on the returned page is inspected; an empty list or a missing
                // status is treated as mergeable.
                var status = result["values"].Select(v => v.Value<string>("status")).FirstOrDefault(s => s == "merge conflict");
                if (status != null && status == "merge conflict")
                    throw new PullRequestNonMergeableException($"Pull request #{pullRequestId} is non-mergeable.");
            }
        }

        /// <summary>
        /// Backslashes become forward slashes and leading slashes are dropped, so "\src\app.config"
        /// becomes "src/app.config". rev is inserted into the path unchanged, and the body is
        /// decoded as UTF-8 text.
        /// </summary>
        public async Task<string> GetFileContents(string repoName, string path, string rev)
        {
            using (var client = GetClient())
            {
                client.BaseAddress = new Uri(BitBucketApiUrl_20);

                path = path.Replace("\\", "/").TrimStart('/');

                var response = await client.GetAsync($"repositories/{repoName}/src/{rev}/{path}");

                if (response.StatusCode == HttpStatusCode.NotFound)
                    throw new ResourceNotFoundException("File or revision not found.");

                await response.EnsureSuccessfulResponse();

                var data = await response.Content.ReadAsByteArrayAsync();

                return Encoding.UTF8.GetString(data);
            }
        }

        public async Task DownloadRepository(string repoName, string commitId, string archiveFileName)
        {
            using (var client = GetClient())
            {
                client.BaseAddress = null;
                client.Timeout = TimeSpan.FromMinutes(5);

                var response = await client.GetAsync("https://bitbucket.org/" + repoName + "/get/" + commitId + ".zip");

                await response.EnsureSuccessfulResponse();

                using (var remoteStream = await response.Content.ReadAsStreamAsync())
                using (var fileStream = File.OpenWrite(archiveFileName))
                {
                    await remoteStream.CopyToAsync(fileStream);
                }
            }
        }

        /// <summary>
        /// Posts a build status to the commit. When no key is given, it defaults to one of two
        /// fixed keys, for pull request builds or branch builds, so statuses of the same kind share
        /// a key.
        /// </summary>
        public async Task CreateCommitStatus(string repoName, string commitId, string state, string name, string url, string description, bool pullRequest,
            string key = null)
        {
            using (var client = GetClient())
            {
                client.BaseAddress = new Uri(BitBucketApiUrl_20);

                var status = new
                {
                    state = state,
                    key = string.IsNullOrEmpty(key) ? (pullRequest ? "landedex-build-pull-request" : "landedex-build-branch") : key,
                    name = name,
                    url = url,
                    description = description
                };

                var response = await client.PostAsJsonAsync($"repositories/{repoName}/commit/{commitId}/statuses/build", status);

                await response.EnsureSuccessfulResponse();
            }
        }

        /// <summary>
        /// Walks a paged 2.0 list by following each page's "next" link until none is returned.
        /// Values from every page are appended in page order.
        /// </summary>
        private async Task<IList<Newtonsoft.Json.Linq.JToken>> GetPagedResults(string resourceUrl)
        {
            var results = new List<JToken>();

            using (var client = GetClient())
            {
                client.BaseAddress = new Uri(BitBucketApiUrl_20);
                // Adds the page size with the right separator: "repositories?role=admin" becomes
                // "repositories?role=admin&pagelen=100", while
                // "repositories/acme/site/diffstat/abc" gets "?pagelen=100".
                string nextPage = resourceUrl + (resourceUrl.Contains("?") ? "&" : "?") + $"pagelen=100";
                while (true)
                {
                    using (var pageResponse = await client.GetAsync(nextPage))
                    {
                        await pageResponse.EnsureSuccessfulResponse();
                        var pageValue = await pageResponse.Content.ReadAsAsync<JObject>();
                        results.AddRange(pageValue["values"]);
                        // The next link is an absolute URL, which HttpClient requests as-is
                        // regardless of BaseAddress. A missing "next" returns null and ends the
                        // loop.
                        nextPage = pageValue.Value<string>("next");
                        if (nextPage == null)
                            break;
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Returns a new client on every call, and the caller disposes it. Authentication is chosen
        /// in this order: basic when both username and password are set, then bearer, then the
        /// OAuth handler.
        /// </summary>
        private HttpClient GetClient()
        {
            HttpClient client = null;

            if (!String.IsNullOrEmpty(_username) && !String.IsNullOrEmpty(_password))
            {
                client = new HttpClient();
                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Basic",
                                                  Convert.ToBase64String(
                                                      System.Text.Encoding.ASCII.GetBytes(string.Format("{0}:{1}", _username, _password))));
            }
            else if (!string.IsNullOrEmpty(_bearerToken))
            {
                client = new HttpClient();
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _bearerToken);
            }
            else
            {
                client = new HttpClient(new OAuthMessageHandler(new HttpClientHandler(), _consumerKey, _consumerSecret, _token, _tokenSecret));
            }

            // Every client starts on the 1.0 root, asks for JSON and uses the shared timeout.
            // Callers may change BaseAddress and Timeout before their first request.
            client.BaseAddress = new Uri(BitBucketApiUrl_10);
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.Timeout = RequestTimeout;

            return client;
        }
    }
}
