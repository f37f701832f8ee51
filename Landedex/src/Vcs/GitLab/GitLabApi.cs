/*
 * Wraps the GitLab REST API v4 for a CI service: it reads the user, projects, branches, commits,
 * files and merge requests, and it manages webhooks, deploy keys and commit statuses. Every public
 * call builds a fresh HttpClient through GetClient, sends one or more requests and maps the JSON
 * into the shared Vcs* models. Most methods that take a repository path first call GetProjectId,
 * which costs one extra request, and then use the numeric id in later URLs. Failed responses go
 * through EnsureSuccessfulResponse, apart from a few status codes that are turned into specific
 * exceptions first. The merge request methods chain GetPullRequestDetails, ValidatePr and
 * GetCommit.
 */
using Landedex.Models;
using Landedex.Services;
using Landedex.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web;

namespace Landedex.Vcs.GitLab
{
    // http://doc.gitlab.com/ce/api/
    public class GitLabApi : IGitLabApi
    {
        /// <summary>
        /// Default API root used when no server URL was given, as with the access-token
        /// constructor.
        /// </summary>
        private const string GITLAB_API_URL = "https://gitlab.com/api/v4/";

        /// <summary>
        /// Server root for a self-hosted instance; GetClient appends "/api/v4/" to it.
        /// </summary>
        private string _url;
        /// <summary>
        /// OAuth token, sent as a Bearer header. When it is set, GetClient uses it in preference to
        /// the private token.
        /// </summary>
        private string _accessToken;
        /// <summary>
        /// Personal token, sent in the Private-Token header only when no access token is set.
        /// </summary>
        private string _privateToken;
        private bool _skipSslCheck;
        /// <summary>
        /// Applied to each client built by GetClient, so it limits every single request to 30
        /// seconds.
        /// </summary>
        private readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// For self-hosted servers; the access token stays null, so requests authenticate with the
        /// private token.
        /// </summary>
        public GitLabApi(string url, string privateToken, bool skipSslCheck)
        {
            _url = url;
            _privateToken = privateToken;
            _skipSslCheck = skipSslCheck;
        }

        /// <summary>
        /// For gitlab.com with OAuth; _url stays null, so GetClient falls back to GITLAB_API_URL.
        /// </summary>
        public GitLabApi(string accessToken)
        {
            _accessToken = accessToken;
        }

        /// <summary>
        /// Reads the account that owns the configured token from the "user" endpoint.
        /// </summary>
        public async Task<VcsUser> GetUser()
        {
            using (var client = GetClient())
            {
                var response = await client.GetAsync("user");
                await response.EnsureSuccessfulResponse();
                var obj = await response.Content.ReadAsAsync<JToken>();
                return new VcsUser
                {
                    Id = obj.Value<string>("id"),
                    Username = obj.Value<string>("username"),
                    FullName = obj.Value<string>("name"),
                    Email = obj.Value<string>("email"),
                    Created = obj.Value<DateTime>("created_at")
                };
            }
        }

        /// <summary>
        /// Collects every project the token's user is a member of, most recently updated first, one
        /// page of 100 at a time.
        /// </summary>
        public async Task<IList<VcsRepository>> GetRepositories()
        {
            var repos = new List<VcsRepository>();
            using (var client = GetClient())
            {
                const int itemsPerPage = 100;
                // Counts the items on the last page; the loop ends once a page holds fewer than
                // itemsPerPage items.
                var lastPageItemsCount = 0;
                var pageNumber = 1;
                // With 250 projects the pages hold 100, 100 and 50, so three requests are made.
                // With exactly 200 a third request returns 0 items and ends the loop.
                do
                {
                    using (var reposResponse = await client.GetAsync(string.Format("projects?membership=true&order_by=updated_at&per_page={0}&page={1}", itemsPerPage, pageNumber)))
                    {
                        await reposResponse.EnsureSuccessfulResponse();
                        var objects = await reposResponse.Content.ReadAsAsync<JObject[]>();
                        lastPageItemsCount = objects.Length;
                        foreach (var obj in objects)
                        {
                            var vcsRepository = ParseRepository(obj);
                            repos.Add(vcsRepository);
                        }
                    }

                    pageNumber++;
                } while (lastPageItemsCount == itemsPerPage);
            }
            return repos;
        }

        /// <summary>
        /// Fetches one project by its full path, such as "group/project".
        /// </summary>
        public async Task<VcsRepository> GetRepository(string repoName)
        {
            using (var client = GetClient())
            {
                // UrlEncode turns the '/' in the path into %2F, so GitLab reads the whole
                // namespaced path as a single id segment.
                using (var response = await client.GetAsync(string.Format("projects/{0}", HttpUtility.UrlEncode(repoName))))
                {
                    await response.EnsureSuccessfulResponse();
                    var repo = await response.Content.ReadAsAsync<JObject>();
                    return ParseRepository(repo);
                }
            }
        }
        
        /// <summary>
        /// Reads the same project resource as GetRepository but keeps only the HTTP clone URL and
        /// the runners token.
        /// </summary>
        public async Task<GitLabCloneSettings> GetRepositoryCloneSettings(string repoName)
        {
            using (var client = GetClient())
            {
                using (var response = await client.GetAsync(string.Format("projects/{0}", HttpUtility.UrlEncode(repoName))))
                {
                    await response.EnsureSuccessfulResponse();
                    var repo = await response.Content.ReadAsAsync<JObject>();
                    return new GitLabCloneSettings
                    {
                        HttpCloneUrl = repo.Value<string>("http_url_to_repo"),
                        RunnerToken = repo.Value<string>("runners_token")
                    };
                }
            }
        }

        /// <summary>
        /// Maps a project JSON object to VcsRepository. It is shared by GetRepositories and
        /// GetRepository.
        /// </summary>
        private VcsRepository ParseRepository(JObject repo)
        {
            var result = new VcsRepository
            {
                Name = repo.Value<string>("name"),
                FullName = repo.Value<string>("path_with_namespace"),
                Description = repo.Value<string>("description"),
                IsPrivate = repo.Value<string>("visibility") != "public",
                ShowAccessMoniker = true,
                ScmType = "git",
                MasterBranch = repo.Value<string>("default_branch")
            };

            // Projects with an "owner" object are treated as personal projects. All others are
            // filed under their namespace as an organization.
            if (repo["owner"] != null)
            {
                result.GroupType = "user";
                result.GroupName = repo["owner"].Value<string>("username");
                result.GroupAvatarUrl = repo["owner"].Value<string>("avatar_url");
            }
            else
            {
                result.GroupType = "organization";
                result.GroupName = repo["namespace"].Value<string>("path");
                // The namespace avatar is read only when it exists and has child values, so an
                // empty or absent avatar leaves GroupAvatarUrl null.
                if (repo["namespace"]["avatar"] != null && repo["namespace"]["avatar"].HasValues)
                {
                    result.GroupAvatarUrl = repo["namespace"]["avatar"].Value<string>("url");
                    if (!string.IsNullOrEmpty(result.GroupAvatarUrl) && result.GroupAvatarUrl.StartsWith("/"))
                    {
                        result.GroupAvatarUrl = "https://gitlab.com" + result.GroupAvatarUrl;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Lists the branch names of a project with a single request, after resolving the path to
        /// the numeric id.
        /// </summary>
        public async Task<IList<VcsBranch>> GetBranches(string repoName)
        {
            var projectId = await GetProjectId(repoName);
            var result = new List<VcsBranch>();

            using (var client = GetClient())
            {
                using (var reposResponse = await client.GetAsync(string.Format("projects/{0}/repository/branches", projectId)))
                {
                    await reposResponse.EnsureSuccessfulResponse();
                    var objects = await reposResponse.Content.ReadAsAsync<JObject[]>();
                    foreach (var obj in objects)
                    {
                        var branch = new VcsBranch();
                        branch.Name = obj.Value<string>("name");
                        result.Add(branch);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the tip commit of a branch from the branch resource, whose "commit" object holds
        /// the commit fields.
        /// </summary>
        public async Task<VcsCommit> GetLastCommit(string repoName, string branchName)
        {
            var projectId = await GetProjectId(repoName);

            using (var client = GetClient())
            {
                // The branch name is URL-encoded because names such as "feature/x" contain '/'.
                using (var reposResponse = await client.GetAsync(string.Format("projects/{0}/repository/branches/{1}", projectId, HttpUtility.UrlEncode(branchName))))
                {
                    await reposResponse.EnsureSuccessfulResponse();
                    var branchCommit = await reposResponse.Content.ReadAsAsync<JObject>();

                    // The committer fields are filled from the author values, and both username
                    // fields take the author's name.
                    return new VcsCommit
                    {
                        Branch = branchName,
                        CommitId = branchCommit["commit"].Value<string>("id"),
                        AuthorName = branchCommit["commit"].Value<string>("author_name"),
                        AuthorEmail = branchCommit["commit"].Value<string>("author_email"),
                        AuthorUsername = branchCommit["commit"].Value<string>("author_name"),
                        CommitterName = branchCommit["commit"].Value<string>("author_name"),
                        CommitterEmail = branchCommit["commit"].Value<string>("author_email"),
                        CommitterUsername = branchCommit["commit"].Value<string>("author_name"),
                        Message = branchCommit["commit"].Value<string>("message"),
                        Timestamp = branchCommit["commit"].Value<DateTime>("authored_date"),
                    };
                }
            }
        }

        /// <summary>
        /// Fetches a commit by id. When prHead is true the project lookup gives a clearer 404
        /// error, and CommitId, Branch and Timestamp are left unset for the caller to fill.
        /// </summary>
        public async Task<VcsCommit> GetCommit(string repoName, string commitId, bool prHead = false)
        {
            var projectId = await GetProjectId(repoName, prHead);

            using (var client = GetClient())
            {
                using (var reposResponse = await client.GetAsync(string.Format("projects/{0}/repository/commits/{1}", projectId, commitId)))
                {
                    await reposResponse.EnsureSuccessfulResponse();
                    var commitObj = await reposResponse.Content.ReadAsAsync<JObject>();
                    var commit = new VcsCommit();
                    // The head-commit branch is used by GetPullRequest and GetPullRequestCommit,
                    // which set the id and timestamp from merge request data afterwards.
                    if (prHead)
                    {
                        commit.AuthorName = commitObj.Value<string>("author_name");
                        commit.AuthorEmail = commitObj.Value<string>("author_email");
                        commit.AuthorUsername = commitObj.Value<string>("author_name");
                        commit.CommitterName = commitObj.Value<string>("committer_name");
                        commit.CommitterEmail = commitObj.Value<string>("committer_email");
                        commit.CommitterUsername = commitObj.Value<string>("committer_name");
                        commit.Message = commitObj.Value<string>("message");
                    }
                    else
                    {
                        commit.Branch = null;
                        commit.CommitId = commitObj.Value<string>("id");
                        commit.AuthorName = commitObj.Value<string>("author_name");
                        commit.AuthorEmail = commitObj.Value<string>("author_email");
                        commit.AuthorUsername = commitObj.Value<string>("author_name");
                        commit.CommitterName = commitObj.Value<string>("committer_name");
                        commit.CommitterEmail = commitObj.Value<string>("committer_email");
                        commit.CommitterUsername = commitObj.Value<string>("committer_name");
                        commit.Message = commitObj.Value<string>("message");
                        commit.Timestamp = commitObj.Value<DateTime>("authored_date");
                    }

                    return commit;
                }
            }
        }

        /// <summary>
        /// Lists the project's webhooks, keeping only their id and target URL.
        /// </summary>
        public async Task<IList<VcsWebHook>> GetWebHooks(string repoName)
        {
            var projectId = await GetProjectId(repoName);

            using (var client = GetClient())
            {
                using (var response = await client.GetAsync(string.Format("projects/{0}/hooks", projectId)))
                {
                    await response.EnsureSuccessfulResponse();
                    var webHooks = await response.Content.ReadAsAsync<JObject[]>();
                    var result = new List<VcsWebHook>();
                    foreach (var webHook in webHooks)
                    {
                        result.Add(new VcsWebHook
                        {
                            Id = webHook.Value<string>("id"),
                            Url = webHook.Value<string>("url")
                        });
                    }
                    return result;
                }
            }
        }

        /// <summary>
        /// Registers a webhook on the project for push, tag push, merge request and issue events.
        /// </summary>
        public async Task AddWebHook(string repoName, string url)
        {
            var projectId = await GetProjectId(repoName);

            using (var client = GetClient())
            {
                // The event flags are sent as the JSON strings "true" rather than as booleans.
                var data = new
                {
                    url = url,
                    push_events = "true",
                    tag_push_events = "true",
                    merge_requests_events = "true",
                    issue_events = "true"
                };
                using (var response = await client.PostAsJsonAsync(string.Format("projects/{0}/hooks", projectId), data))
                {
                    await response.EnsureSuccessfulResponse();
                }
            }
        }

        /// <summary>
        /// Removes a webhook by the id returned from GetWebHooks.
        /// </summary>
        public async Task DeleteWebHook(string repoName, string id)
        {
            var projectId = await GetProjectId(repoName);

            using (var client = GetClient())
            {
                using (var response = await client.DeleteAsync(string.Format("projects/{0}/hooks/{1}", projectId, id)))
                {
                    await response.EnsureSuccessfulResponse();
                }
            }
        }

        /// <summary>
        /// Lists the project's deploy keys with their numeric id, public key text and title.
        /// </summary>
        public async Task<IList<VcsRepoKey>> GetRepositoryKeys(string repoName)
        {
            var projectId = await GetProjectId(repoName);

            using (var client = GetClient())
            {
                var response = await client.GetAsync(string.Format("projects/{0}/deploy_keys", projectId));
                await response.EnsureSuccessfulResponse();
                var objects = await response.Content.ReadAsAsync<JObject[]>();
                var keys = new List<VcsRepoKey>();
                foreach (var obj in objects)
                {
                    keys.Add(new VcsRepoKey
                    {
                        Id = obj.Value<int>("id"),
                        Key = obj.Value<string>("key"),
                        Title = obj.Value<string>("title")
                    });
                }
                return keys;
            }
        }

        /// <summary>
        /// Posts a new deploy key; the anonymous object serializes to {"title":…, "key":…}.
        /// </summary>
        public async Task AddRepositoryKey(string repoName, string title, string key)
        {
            var projectId = await GetProjectId(repoName);

            using (var client = GetClient())
            {
                var data = new { title, key };
                var response = await client.PostAsJsonAsync(string.Format("projects/{0}/deploy_keys", projectId), data);
                await response.EnsureSuccessfulResponse();
            }
        }

        /// <summary>
        /// Removes a deploy key by the numeric id from GetRepositoryKeys.
        /// </summary>
        public async Task DeleteRepositoryKey(string repoName, int id)
        {
            var projectId = await GetProjectId(repoName);

            using (var client = GetClient())
            {
                var response = await client.DeleteAsync(string.Format("projects/{0}/deploy_keys/{1}", projectId, id));
                await response.EnsureSuccessfulResponse();
            }
        }

        /// <summary>
        /// Resolves a full project path to GitLab's numeric project id. Most methods here call it
        /// before building their own URLs.
        /// </summary>
        public async Task<int> GetProjectId(string repoName, bool prHead = false)
        {
            using (var client = GetClient())
            using (var response = await client.GetAsync(string.Format("projects/{0}", HttpUtility.UrlEncode(repoName))))
            {
                // Only head-repository lookups from the merge request flow get this explanatory
                // message. Other 404s go to EnsureSuccessfulResponse.
                if (response.StatusCode == HttpStatusCode.NotFound && prHead)
                {
                    throw new Exception($"GitLab API returned 404 (Not Found) while getting details for repository \"{repoName}\". Make sure GitLab account authorized in LandeDex has read permissions on this repository.");
                }

                await response.EnsureSuccessfulResponse();
                var project = await response.Content.ReadAsAsync<JObject>();
                return project.Value<int>("id");
            }
        }


        /// <summary>
        /// Returns the text of one file at a revision by decoding the base64 "content" field of the
        /// repository files endpoint.
        /// </summary>
        public async Task<string> GetFileContents(string repoName, string path, string rev)
        {
            var projectId = await GetProjectId(repoName);

            using (var client = GetClient())
            using (var response = await client.GetAsync($"projects/{projectId}/repository/files/{HttpUtility.UrlEncode(path)}?ref={rev}"))
            {
                // On 404 the JSON error body's "message" becomes a ResourceNotFoundException,
                // which lets callers tell a missing file from other failures.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    var errorToken = await response.Content.ReadAsAsync<JToken>();
                    throw new ResourceNotFoundException(errorToken.Value<string>("message"));
                }
                    
                if (response.IsSuccessStatusCode)
                {
                    var fileToken = await response.Content.ReadAsAsync<JToken>();
                    var contentBase64Encoded = fileToken.Value<string>("content");
                    // A successful response without "content" is reported as not found.
                    if (contentBase64Encoded != null)
                    {
                        var contentBytes = Convert.FromBase64String(contentBase64Encoded);
                        // StreamReader decodes the bytes as UTF-8 unless a byte-order mark names
                        // another encoding.
                        using (var stream = new StreamReader(new MemoryStream(contentBytes)))
                            return stream.ReadToEnd();
                    }

                    throw new ResourceNotFoundException("landedex.yml must be a file.");
                }
                
                // Other failure codes go to EnsureSuccessfulResponse first. If that returns, the
                // generic exception below reports the status code and reason phrase.
                await response.EnsureSuccessfulResponse();
                throw new Exception($"Error getting file contents ({(int) response.StatusCode}): {response.ReasonPhrase}");
            }
        }

        /// <summary>
        /// Posts a build status to a commit. The state is translated to GitLab's values, and the
        /// status name defaults to one of two fixed labels.
        /// </summary>
        public async Task CreateCommitStatus(string repoName, string commitId, string state, string targetUrl, string description, bool pullRequest, string contextName = null)
        {
            // GitLab uses "failed" instead of "failure" and "error"
            if (state == "failure" || state == "error")
            {
                state = "failed";
            }

            var projectId = await GetProjectId(repoName);

            using (var client = GetClient())
            {
                // With no contextName, merge request builds report as ".../merge-request" and
                // branch builds as ".../branch", so the two kinds show as separate statuses on a
                // commit.
                var data = new
                {
                    state,
                    target_url = targetUrl,
                    description,
                    name = string.IsNullOrEmpty(contextName) ? (pullRequest ? "continuous-integration/landedex/merge-request" : "continuous-integration/landedex/branch") : contextName
                };
                using (var response = await client.PostAsJsonAsync(string.Format("projects/{0}/statuses/{1}", projectId, commitId), data))
                {
                    await response.EnsureSuccessfulResponse();
                }
            }
        }

        /// <summary>
        /// Builds a VcsCommit for the merge-request build. The author and message come from the
        /// source project's head commit, and the branch, timestamp and title come from the merge
        /// request.
        /// </summary>
        public async Task<VcsCommit> GetPullRequest(string repoName, string pullRequestId)
        {
            // The path is encoded here, before GetPullRequestDetails adds it to the URL by plain
            // concatenation. The retry count of 1 is passed on to the retry helper.
            var pr = await GetPullRequestDetails(HttpUtility.UrlEncode(repoName), pullRequestId, 1);

            ValidatePr(pr, pullRequestId);

            // get head repo
            var headRepositoryName = await GetRepositoryName(pr.Value<string>("source_project_id"));
            // diff_refs holds head_sha, the last commit on the source branch, and start_sha, which
            // is used below as CommitId.
            var headCommitId = pr["diff_refs"].Value<string>("head_sha");
            // The head commit is looked up in the source project, which for a fork differs from
            // the target project.
            var lastCommit = await GetCommit(headRepositoryName, headCommitId, true);
            // Branch is the target branch, and the source branch is kept separately in
            // PullRequestHeadBranch.
            lastCommit.Branch = pr.Value<string>("target_branch");
            lastCommit.CommitId = pr["diff_refs"].Value<string>("start_sha");
            lastCommit.Timestamp = pr.Value<DateTime>("updated_at");
            lastCommit.PullRequestId = pullRequestId;
            lastCommit.PullRequestName = pr.Value<string>("title");
            lastCommit.PullRequestHeadCommitId = headCommitId;
            lastCommit.PullRequestHeadRepository = headRepositoryName;
            lastCommit.PullRequestHeadBranch = pr.Value<string>("source_branch");

            return lastCommit;
        }

        /// <summary>
        /// Maps a numeric project id, passed as a string, back to its "namespace/path" so it can be
        /// reused with the path-based methods.
        /// </summary>
        private async Task<string> GetRepositoryName(string projectId)
        {
            using (var client = GetClient())
            {
                using (var response = await client.GetAsync(string.Format("projects/{0}", projectId)))
                {
                    await response.EnsureSuccessfulResponse();
                    var project = await response.Content.ReadAsAsync<JObject>();
                    return project.Value<string>("path_with_namespace");
                }
            }
        }

        /// <summary>
        /// Like GetPullRequest but the caller already knows the head repository and commit, so only
        /// CommitId and Timestamp are taken from the merge request. It passes a retry count of 3.
        /// </summary>
        public async Task<VcsCommit> GetPullRequestCommit(string repoName, string headRepositoryName, string headCommitId, string pullRequestId)
        {
            var pr = await GetPullRequestDetails(HttpUtility.UrlEncode(repoName), pullRequestId, 3);

            ValidatePr(pr, pullRequestId);

            var lastCommit = await GetCommit(headRepositoryName, headCommitId, true);
            lastCommit.CommitId = pr["diff_refs"].Value<string>("start_sha");
            lastCommit.Timestamp = pr.Value<DateTime>("updated_at");

            return lastCommit;
        }

        /// <summary>
        /// Rejects merge requests that are unsuitable for a build by throwing an exception the
        /// caller can tell apart.
        /// </summary>
        private void ValidatePr(JObject pr, string pullRequestId)
        {
            // PR is closed?
            var prStatus = pr.Value<string>("state");
            // Any state other than "opened", such as "merged" or "closed", throws
            // PullRequestClosedException.
            if (prStatus != "opened")
            {
                throw new PullRequestClosedException(string.Format($"Merge request #{pullRequestId} state is {prStatus}"));
            }

            // make sure it's mergeable
            if (pr.Value<string>("merge_status") == "cannot_be_merged")
            {
                throw new PullRequestNonMergeableException(string.Format("Merge request #{0} cannot be merged.", pullRequestId));
            }
        }

        /// <summary>
        /// Fetches a merge request through ActionHelpers.RetryActionAsync, passing retryNumber and
        /// 1000. repoName must already be URL-encoded because it is concatenated into the path as
        /// is.
        /// </summary>
        private async Task<JObject> GetPullRequestDetails(object repoName, string pullRequestId, int retryNumber)
        {
            HttpResponseMessage response;
            using (var client = GetClient())
            {
                // The placeholder lets the variable be read after the lambda. Each attempt
                // overwrites it, so the body read below belongs to the last response the lambda
                // stored.
                response = new HttpResponseMessage();
                await ActionHelpers.RetryActionAsync(async () =>
                {
                    response = await client.GetAsync("projects/" + repoName + "/merge_requests/" + pullRequestId);
                    // A 404 inside the lambda throws ResourceNotFoundException with the merge
                    // request number instead of the generic failure.
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        throw new ResourceNotFoundException("Merge request #" + pullRequestId + " not found");
                    }

                    await response.EnsureSuccessfulResponse();
                }, retryNumber, 1000);

                return await response.Content.ReadAsAsync<JObject>();
            }
        }

        /// <summary>
        /// Reports whether any open merge request in this project has headBranch as its source
        /// branch.
        /// </summary>
        public async Task<bool> BranchPullRequestsExist(string repositoryName, string headBranch)
        {
            var projectId = await GetProjectId(repositoryName);

            using (var client = GetClient())
            {
                // The merge request list is filtered on the server by state and source branch
                // name.
                using (var response = await client.GetAsync($"projects/{projectId}/merge_requests?state=opened&source_branch={headBranch}"))
                {
                    await response.EnsureSuccessfulResponse();
                    var prs = await response.Content.ReadAsAsync<JArray>();
                    // The source_project_id check drops merge requests whose source branch of the
                    // same name lives in another project, such as a fork.
                    if (prs != null
                        && prs.Count > 0
                        && prs.Any(pr => pr.Value<int>("source_project_id") == projectId))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a configured HttpClient for a single request sequence; each caller disposes it
        /// through its using block.
        /// </summary>
        private HttpClient GetClient()
        {
            HttpClient client;
            if (_skipSslCheck)
            {
                var handler = new HttpClientHandler
                {
                    ServerCertificateCustomValidationCallback = (message, cert, chain, errors) => true
                };
                client = new HttpClient(handler);
            }
            else
            {
                client = new HttpClient();
            }

            client.BaseAddress = !string.IsNullOrEmpty(_url) ? new Uri(string.Format("{0}/api/v4/", _url.TrimEnd('/'))) : new Uri(GITLAB_API_URL);
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("LandeDex", "2.0"));

            // The OAuth token wins when both are set; with neither, requests go out
            // unauthenticated.
            if (!string.IsNullOrEmpty(_accessToken))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
            }
            else if (!string.IsNullOrEmpty(_privateToken))
            {
                client.DefaultRequestHeaders.Add("Private-Token", _privateToken);
            }

            client.Timeout = RequestTimeout;

            return client;
        }
    }
}
