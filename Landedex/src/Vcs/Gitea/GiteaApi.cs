/*
 * Wraps the Gitea REST API (v1) for the rest of the program: users, repositories, branches,
 * commits, pull requests, webhooks, commit statuses and file contents, each mapped into the
 * program's Vcs* models. Every public method builds a fresh HttpClient through GetClient, sends
 * one or more relative requests under the instance's base URL, checks the status and reads the
 * JSON body with Json.NET. The only state shared between calls is the URL, token and certificate
 * flag set in the constructor, so calls are independent and need no set order. The pull request
 * methods chain GetPullRequestDetails and GetCommit, merging the pull request's base and head data
 * into one commit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using Landedex.Models;
using Landedex.Services;
using Newtonsoft.Json.Linq;

namespace Landedex.Vcs.Gitea
{
    public class GiteaApi : IGiteaApi
    {
        /// <summary>
        /// Server root as given by the caller; GetClient trims trailing slashes and appends the
        /// api/v1 path.
        /// </summary>
        private string _url;
        /// <summary>
        /// Sent as a Bearer token on every request when it is not null or empty; otherwise requests
        /// go out without an Authorization header.
        /// </summary>
        private string _accessToken;
        /// <summary>
        /// When true, GetClient installs a certificate validation callback that accepts any server
        /// certificate.
        /// </summary>
        private bool _skipSslCheck;

        /// <summary>
        /// Applied as HttpClient.Timeout on every client GetClient creates, so each request has 30
        /// seconds before it is cancelled.
        /// </summary>
        private readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

        public GiteaApi(string url, string accessToken, bool skipSslCheck)
        {
            _url = url;
            _accessToken = accessToken;
            _skipSslCheck = skipSslCheck;
        }

        public async Task<VcsUser> GetUser()
        {
            using (var client = GetClient())
            {
                var userResponse = await client.GetAsync("user");
                await userResponse.EnsureSuccessfulResponse();
                var user = await userResponse.Content.ReadAsAsync<JToken>();
                return new VcsUser
                {
                    Id = user.Value<string>("id"),
                    Username = user.Value<string>("login"),
                    FullName = user.Value<string>("full_name"),
                    Email = user.Value<string>("email"),
                    Created = user.Value<DateTime>("created")
                };
            }
        }

        /// <summary>
        /// Collects every repository the search endpoint returns by walking pages until a short
        /// page signals the end.
        /// </summary>
        public async Task<IList<VcsRepository>> GetRepositories()
        {
            var repos = new List<VcsRepository>();

            using (var client = GetClient())
            {
                // Page size and stop condition are linked: the loop continues only while a page
                // comes back exactly this full.
                int itemsPerPage = 50;

                int itemsOnCurrentPage;
                int pageNumber = 1;
                do
                {
                    using (var reposResponse = await client.GetAsync($"repos/search?limit={itemsPerPage}&page={pageNumber}"))
                    {
                        await reposResponse.EnsureSuccessfulResponse();
                        // Repositories sit in the "data" array of the search response; each
                        // element is mapped by ParseRepository.
                        var resArray = (await reposResponse.Content.ReadAsAsync<JToken>())["data"].Children().ToArray();
                        itemsOnCurrentPage = resArray.Length;

                        foreach (var repo in resArray)
                        {
                            var vcsRepo = ParseRepository(repo);
                            repos.Add(vcsRepo);
                        }
                    }

                    ++pageNumber; //for next iteration
                }
                while (itemsOnCurrentPage == itemsPerPage);
            }

            return repos;
        }

        /// <summary>
        /// repoName is inserted into the path as is, so it is expected in "owner/name" form, the
        /// same form ParseRepository stores in FullName.
        /// </summary>
        public async Task<VcsRepository> GetRepository(string repoName)
        {
            using (var client = GetClient())
            {
                using (var response = await client.GetAsync($"repos/{repoName}"))
                {
                    await response.EnsureSuccessfulResponse();
                    var repo = await response.Content.ReadAsAsync<JObject>();
                    return ParseRepository(repo);
                }
            }
        }

        /// <summary>
        /// Maps one repository JSON object; ScmType, GroupType and ShowAccessMoniker are fixed
        /// values, and the owner's username and avatar become the group name and avatar.
        /// </summary>
        private VcsRepository ParseRepository(JToken repo)
        {
            return new VcsRepository
            {
                Name = repo.Value<string>("name"),
                FullName = repo.Value<string>("full_name"),
                Description = repo.Value<string>("description"),
                IsPrivate = repo.Value<bool>("private"),
                ShowAccessMoniker = true,
                ScmType = "git",
                MasterBranch = repo.Value<string>("default_branch"),
                GroupType = "user",
                GroupName = repo["owner"].Value<string>("username"),
                GroupAvatarUrl = repo["owner"].Value<string>("avatar_url")
            };
        }

        /// <summary>
        /// Returns only branch names; one request is made with no paging parameters, so the list
        /// holds whatever that single response contains.
        /// </summary>
        public async Task<IList<VcsBranch>> GetBranches(string repoName)
        {
            var branches = new List<VcsBranch>();

            using (var client = GetClient())
            {
                using (var reposResponse = await client.GetAsync($"repos/{repoName}/branches"))
                {
                    await reposResponse.EnsureSuccessfulResponse();

                    var branchesList = await reposResponse.Content.ReadAsAsync<JObject[]>();
                    foreach (var branch in branchesList)
                    {
                        var vcsBranch = new VcsBranch
                        {
                            Name = branch.Value<string>("name")
                        };
                        branches.Add(vcsBranch);
                    }
                }
            }

            return branches;
        }

        /// <summary>
        /// Reads the branch endpoint, whose "commit" object describes the branch head; unlike
        /// GetCommit, the commit id comes from "id", the time from "timestamp", and Branch is
        /// filled from the argument.
        /// </summary>
        public async Task<VcsCommit> GetLastCommit(string repoName, string branchName)
        {
            using (var client = GetClient())
            {
                using (var reposResponse = await client.GetAsync($"repos/{repoName}/branches/{branchName}"))
                {
                    await reposResponse.EnsureSuccessfulResponse();

                    var payload = await reposResponse.Content.ReadAsAsync<JObject>();

                    return new VcsCommit
                    {
                        Branch = branchName,
                        CommitId = payload["commit"].Value<string>("id"),
                        AuthorName = payload["commit"]["author"].Value<string>("name"),
                        AuthorEmail = payload["commit"]["author"].Value<string>("email"),
                        AuthorUsername = payload["commit"]["author"].Value<string>("username"),
                        CommitterName = payload["commit"]["committer"].Value<string>("name"),
                        CommitterEmail = payload["commit"]["committer"].Value<string>("email"),
                        CommitterUsername = payload["commit"]["committer"].Value<string>("username"),
                        Message = payload["commit"].Value<string>("message"),
                        Timestamp = payload["commit"].Value<DateTime>("timestamp")
                    };
                }
            }
        }

        /// <summary>
        /// Uses the git commits endpoint, where the sha is at the top level and author and
        /// committer details sit under "commit"; Branch is left unset here, and the timestamp is
        /// the committer's date.
        /// </summary>
        public async Task<VcsCommit> GetCommit(string repoName, string commitId)
        {
            using (var client = GetClient())
            {
                using (var reposResponse = await client.GetAsync($"repos/{repoName}/git/commits/{commitId}"))
                {
                    await reposResponse.EnsureSuccessfulResponse();
                    var payload = await reposResponse.Content.ReadAsAsync<JObject>();
                    return new VcsCommit
                    {
                        CommitId = payload.Value<string>("sha"),
                        AuthorName = payload["commit"]["author"].Value<string>("name"),
                        AuthorEmail = payload["commit"]["author"].Value<string>("email"),
                        AuthorUsername = payload["commit"]["author"].Value<string>("username"),
                        CommitterName = payload["commit"]["committer"].Value<string>("name"),
                        CommitterEmail = payload["commit"]["committer"].Value<string>("email"),
                        CommitterUsername = payload["commit"]["committer"].Value<string>("username"),
                        Message = payload["commit"].Value<string>("message"),
                        Timestamp = payload["commit"]["committer"].Value<DateTime>("date")
                    };
                }
            }
        }

        public async Task<IList<VcsWebHook>> GetWebHooks(string repoName)
        {
            using (var client = GetClient())
            {
                using (var response = await client.GetAsync($"repos/{repoName}/hooks"))
                {
                    await response.EnsureSuccessfulResponse();
                    var hooks = await response.Content.ReadAsAsync<JObject[]>();

                    // Each hook is reduced to its id and its configured target URL, which
                    // DeleteWebHook and callers can use to find or remove it.
                    var vcsHooks = new List<VcsWebHook>();
                    foreach (var hook in hooks)
                    {
                        vcsHooks.Add(new VcsWebHook
                        {
                            Id = hook.Value<string>("id"),
                            Url = hook["config"].Value<string>("url")
                        });
                    }

                    return vcsHooks;
                }

            }
        }

        public async Task AddWebHook(string repoName, string url)
        {
            using (var client = GetClient())
            {
                // Anonymous object serialized as the JSON body; property names are sent exactly as
                // written, so they must match Gitea's field names, and the hook fires on push and
                // pull_request events with a JSON payload.
                var webhook = new
                {
                    active = true,
                    type = "gitea",
                    config = new { content_type = "json", url = url },
                    events = new[] { "push", "pull_request" }
                };
                using (var response = await client.PostAsJsonAsync($"repos/{repoName}/hooks", webhook))
                {
                    await response.EnsureSuccessfulResponse();
                }
            }
        }

        public async Task DeleteWebHook(string repoName, string id)
        {
            using (var client = GetClient())
            {
                using (var response = await client.DeleteAsync($"repos/{repoName}/hooks/{id}"))
                {
                    await response.EnsureSuccessfulResponse();
                }

            }
        }

        /// <summary>
        /// Returns a file's text at a given revision; unlike the other calls it does not use
        /// EnsureSuccessfulResponse and turns any failure into ResourceNotFoundException.
        /// </summary>
        public async Task<string> GetFileContents(string repoName, string path, string rev)
        {
            using (var client = GetClient())
            {
                // HttpUtility.UrlEncode encodes the whole path, so "dir/a b.yml" is sent as
                // "dir%2Fa+b.yml"; rev is appended without encoding.
                using (var response = await client.GetAsync($"repos/{repoName}/contents/{HttpUtility.UrlEncode(path)}?ref={rev}"))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        var file = await response.Content.ReadAsAsync<JToken>();
                        var content = file.Value<string>("content");
                        // A response without a "content" value is treated as not being a file, and
                        // the exception text names the build configuration file.
                        if (content != null)
                        {
                            // The API returns file content base64-encoded; the bytes are decoded
                            // and read as text by StreamReader, which uses a byte order mark if
                            // present and UTF-8 otherwise.
                            var decoded = Convert.FromBase64String(content);
                            using (var reader = new StreamReader(new MemoryStream(decoded)))
                            {
                                return reader.ReadToEnd();
                            }
                        }
                        else
                        {
                            throw new ResourceNotFoundException("landedex.yml must be a file.");
                        }
                    }
                    else
                    {
                        // On a failed request the error body is expected to be JSON with a
                        // "message" field, whose text becomes the exception message.
                        var resp = await response.Content.ReadAsAsync<JToken>();
                        throw new ResourceNotFoundException(resp.Value<string>("message"));
                    }
                }
            }
        }

        public async Task CreateCommitStatus(string repoName, string commitId, string state, string targetUrl,
            string description, bool pullRequest, string contextName = null)
        {
            using (var client = GetClient())
            {
                // The context picks the status line shown on the commit: an explicit contextName
                // wins; if it is null or empty, pullRequest true gives the pull-request context
                // and false gives the branch context.
                var request = new
                {
                    state = state,
                    target_url = targetUrl,
                    description = description,
                    context = string.IsNullOrEmpty(contextName) ? pullRequest ? "continuous-integration/landedex/pull-request" : "continuous-integration/landedex/branch" : contextName
                };

                using (var response = await client.PostAsJsonAsync($"repos/{repoName}/statuses/{commitId}", request))
                {
                    await response.EnsureSuccessfulResponse();
                }
            }
        }

        /// <summary>
        /// Builds a commit describing a pull request: author, committer, message and time come from
        /// the head commit in the head repository, while CommitId and Branch are replaced by the
        /// base branch's sha and name, and the head sha, repository and branch are kept in the
        /// PullRequest* fields.
        /// </summary>
        public async Task<VcsCommit> GetPullRequest(string repoName, string pullRequestId)
        {
            // Throws before any commit lookup if the pull request is missing, closed or not
            // mergeable.
            var pullRequest = await GetPullRequestDetails(repoName, pullRequestId);
            var pullRequestName = pullRequest.Value<string>("title");
            var baseBranchRepoName = pullRequest["base"]["repo"].Value<string>("full_name");
            var branch = pullRequest["base"].Value<string>("ref");
            var headCommitId = pullRequest["head"].Value<string>("sha");
            var headRepositoryName = pullRequest["head"]["repo"].Value<string>("full_name");
            var headBranch = pullRequest["head"].Value<string>("ref");

            // The head commit is fetched from the head repository, which can differ from the base
            // repository when the pull request comes from a fork.
            var headCommit = await GetCommit(headRepositoryName, headCommitId);
            headCommit.CommitId = pullRequest["base"].Value<string>("sha");
            headCommit.Branch = branch;
            headCommit.PullRequestId = pullRequestId;
            headCommit.PullRequestName = pullRequestName;
            headCommit.PullRequestHeadCommitId = headCommitId;
            headCommit.PullRequestHeadRepository = headRepositoryName;
            headCommit.PullRequestHeadBranch = headBranch;

            return headCommit;
        }

        /// <summary>
        /// Looks up the pull request in headRepositoryName, applying the same missing, closed and
        /// non-mergeable checks, then returns the given commit from that repository with Branch set
        /// to the base branch name and CommitId to the base sha.
        /// </summary>
        public async Task<VcsCommit> GetPullRequestCommit(string headRepositoryName, string headCommitId, string pullRequestId)
        {
            var headPr = await GetPullRequestDetails(headRepositoryName, pullRequestId);

            var commit = await GetCommit(headRepositoryName, headCommitId);
            commit.Branch = commit.CommitId = headPr["base"].Value<string>("ref");
            commit.CommitId = commit.CommitId = headPr["base"].Value<string>("sha");

            return commit;
        }

        /// <summary>
        /// Shared by both pull request methods: fetches the pull request JSON and rejects unusable
        /// ones, so callers can read "base" and "head" without further checks.
        /// </summary>
        private async Task<JToken> GetPullRequestDetails(object repoName, string pullRequestId)
        {
            JToken pullRequest = null;

            using (var client = GetClient())
            {
                var pullRequestResponse = await client.GetAsync($"{"repos/" + repoName}/pulls/{pullRequestId}");
                // A 404 is turned into ResourceNotFoundException with a pull request message
                // before the general status check runs.
                if (pullRequestResponse.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new ResourceNotFoundException($"Pull request #{pullRequestId} was not found.");
                }

                await pullRequestResponse.EnsureSuccessfulResponse();
                pullRequest = await pullRequestResponse.Content.ReadAsAsync<JToken>();
            }

            // The state and mergeable checks run after the client is disposed, since they work
            // only on the parsed JSON.
            if (pullRequest.Value<string>("state") == "closed")
            {
                throw new PullRequestClosedException($"Pull request #{pullRequestId} is closed.");
            }

            if (!pullRequest.Value<bool>("mergeable"))
            {
                throw new PullRequestNonMergeableException($"Pull request #{pullRequestId} cannot be merged.");
            }

            return pullRequest;
        }

        /// <summary>
        /// Answers whether any open pull request uses headBranch as its head branch name; one
        /// request is made and only the entries in that response are checked, with no further pages
        /// requested.
        /// </summary>
        public async Task<bool> BranchPullRequestsExist(string repositoryName, string headBranch)
        {
            using (var client = GetClient())
            {
                using (var pullsResponse = await client.GetAsync("repos/" + repositoryName + "/pulls?state=open"))
                {
                    await pullsResponse.EnsureSuccessfulResponse();

                    var pullRequests = await pullsResponse.Content.ReadAsAsync<JArray>();

                    if (pullRequests != null && pullRequests.Count > 0)
                    {
                        // Only the branch name is compared, not the head repository, so a
                        // same-named branch in a fork also counts as a match.
                        if (pullRequests.Any(pr => pr["head"].Value<string>("ref") == headBranch))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Creates a new client per call; each caller disposes it through its using block, and with
        /// the custom handler the true argument makes the client dispose the handler too.
        /// </summary>
        private HttpClient GetClient()
        {
            HttpClient client = null;
            if (_skipSslCheck)
            {
                var handler = new HttpClientHandler();
                // The callback returns true for every certificate, so TLS validation errors do not
                // stop the request when _skipSslCheck is set.
                handler.ServerCertificateCustomValidationCallback += (message, cert, chain, errors) => { return true; };
                client = new HttpClient(handler, true);
            }
            else
            {
                client = new HttpClient();
            }

            client.BaseAddress = new Uri($"{_url.TrimEnd('/')}/api/v1/");
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Adds a product name and version to the User-Agent header of every request.
            client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("LandeDex", "2.0"));
            if (!string.IsNullOrEmpty(_accessToken))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
            }
            client.Timeout = RequestTimeout;

            return client;
        }
    }
}
