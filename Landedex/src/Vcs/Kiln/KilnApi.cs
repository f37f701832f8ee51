/*
 * Wraps a Kiln site's JSON REST API to check a token and to list repositories, branches, the
 * latest commit on a branch and raw file contents. Every request builds a fresh HttpClient from
 * the site name and sends the access token as a query parameter. Repositories come from flattening
 * the project, repo group and repo tree of the Project endpoint. The branch, commit and file
 * methods call that listing first to turn a slug path into the numeric repo id that the per-repo
 * endpoints need. Lookup misses throw ResourceNotFoundException, and rejected listing or
 * connectivity requests throw ForbiddenException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Formatting;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using Newtonsoft.Json.Linq;
using Landedex.Models;
using Landedex.Services;

namespace Landedex.Vcs.Kiln
{
    public class KilnApi : IKilnApi
    {
        /// <summary>
        /// GetClient fills the {0} placeholder with the site name. The trailing slash makes
        /// relative paths such as Person?token=... resolve after the version segment instead of
        /// replacing it.
        /// </summary>
        private const string KilnApiUrl = "https://{0}.kilnhg.com/Api/1.0/";

        private string siteName;
        private string accessToken;
        /// <summary>
        /// Set as HttpClient.Timeout on every client that GetClient builds, so a single request
        /// running longer than ten seconds is cancelled.
        /// </summary>
        private readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Both values are stored without checking; CheckConnectivity is the call that tests them
        /// against the server.
        /// </summary>
        public KilnApi(string siteName, string accessToken)
        {
            this.siteName = siteName;
            this.accessToken = accessToken;
        }

        /// <summary>
        /// Calls the Person endpoint only to see whether the token is accepted. The body is
        /// ignored, and a non-success status becomes a ForbiddenException carrying the reason
        /// phrase.
        /// </summary>
        public async Task CheckConnectivity()
        {
            using (var client = GetClient())
            {
                HttpResponseMessage response = await client.GetAsync(string.Format("Person?token={0}", accessToken));

                if (!response.IsSuccessStatusCode)
                {
                    throw new ForbiddenException(response.ReasonPhrase);
                }
            }
        }

        public async Task<IList<VcsRepository>> GetRepositories()
        {
            var repos = new List<VcsRepository>();

            using (var client = GetClient())
            {
                HttpResponseMessage response = await client.GetAsync(string.Format("Project?token={0}", accessToken));

                if (!response.IsSuccessStatusCode)
                {
                    throw new ForbiddenException(response.ReasonPhrase);
                }

                // Reading as Object lets the formatter yield either a JArray of projects or a
                // JObject error payload, and the branches below tell the two apart.
                dynamic jsonResult = await response.Content.ReadAsAsync<Object>();

                var projects = jsonResult as JArray;
                if (projects != null)
                {
                    foreach (var project in projects)
                    {
                        string projectName = project.Value<string>("sName");
                        string projectSlug = project.Value<string>("sSlug");

                        foreach (var repoGroup in project["repoGroups"])
                        {
                            string repoGroupSlug = repoGroup.Value<string>("sSlug");
                            string repoGroupName = repoGroup.Value<string>("sName");

                            // A group with no name falls back to its slug, so the display Name
                            // never has an empty middle segment.
                            if (string.IsNullOrEmpty(repoGroupName))
                                repoGroupName = repoGroupSlug;

                            foreach (var repo in repoGroup["repos"])
                            {
                                string repoName = repo.Value<string>("sName");
                                string repoSlug = repo.Value<string>("sSlug");
                                // A creator with no values is attributed to the group name Kiln
                                // below. A vcs value of 2 selects Git naming and master, and any
                                // other value gets Mercurial naming and default.
                                var personObject = repo["personCreator"];
                                bool isGit = repo.Value<int>("vcs") == 2;

                                // Name joins display names while FullName joins slugs. For
                                // example, slugs web, core and api give FullName web/core/api,
                                // which is the key every lookup method matches against.
                                repos.Add(new VcsRepository()
                                    {
                                        Id = repo.Value<int>("ixRepo"),
                                        GroupName = personObject.HasValues ? personObject.Value<string>("sName") : "Kiln",
                                        GroupType = "user",
                                        Name = string.Format("{0}/{1}/{2}", projectName, repoGroupName, repoName),
                                        FullName = string.Format("{0}/{1}/{2}", projectSlug, repoGroupSlug, repoSlug),
                                        Description = repo.Value<string>("sDescription"),
                                        IsPrivate = true,
                                        ScmType = isGit ? "git" : "mercurial",
                                        MasterBranch = isGit ? "master" : "default",
                                        ShowScmMoniker = true
                                    });
                            }
                        }
                    }
                }
                else
                {
                    // A non-array body is checked for an errors array, and the first entry's
                    // sError text is thrown. Any other shape falls through, and an empty list is
                    // returned.
                    var errors = jsonResult as JObject;
                    if (errors != null)
                    {
                        var firstError = errors["errors"];
                        if (firstError != null)
                        {
                            throw new ForbiddenException(firstError.First().Value<string>("sError"));
                        }
                    }
                }
            }

            return repos;
        }

        public async Task<VcsRepository> GetRepository(string repositoryName)
        {
            // The whole listing is fetched again on each call. SingleOrDefault returns null when
            // nothing matches and throws if two repositories share a FullName, compared ignoring
            // case.
            IEnumerable<VcsRepository> repos = await GetRepositories();

            return repos.SingleOrDefault(r => r.FullName.Equals(repositoryName, StringComparison.OrdinalIgnoreCase));
        }

        public async Task<IList<VcsBranch>> GetBranches(string repoName)
        {
            // get repo id first
            var repo = (await GetRepositories()).SingleOrDefault(r => r.FullName.Equals(repoName, StringComparison.OrdinalIgnoreCase));
            if (repo != null)
            {
                using (var client = GetClient())
                {
                    // The numeric Id from the listing addresses the per-repo endpoints. A name
                    // missing from the listing throws before any branch request is sent.
                    HttpResponseMessage response = await client.GetAsync(string.Format("Repo/{0}/NamedBranches?token={1}", repo.Id, accessToken));
                    await response.EnsureSuccessfulResponse();

                    // The body is read as an array of dynamic objects, and each element's sBranch
                    // member becomes one branch name.
                    dynamic result = await response.Content.ReadAsAsync<dynamic[]>();
                    var branchesArray = (dynamic[])result;
                    var branches = new List<VcsBranch>();
                    foreach (var branch in branchesArray)
                    {
                        branches.Add(new VcsBranch() { Name = branch.sBranch });
                    }

                    return branches;
                }
            }
            else
            {
                throw new ResourceNotFoundException("Kiln repo not found.");
            }
        }

        public async Task<VcsCommit> GetLastCommit(string repoName, string branchName)
        {
            // get repo id first
            var repo = (await GetRepositories()).SingleOrDefault(r => r.FullName.Equals(repoName, StringComparison.OrdinalIgnoreCase));
            if (repo != null)
            {
                using (var client = GetClient())
                {
                    // The branch name is percent-escaped because it sits in a path segment and may
                    // contain slashes or spaces.
                    HttpResponseMessage response = await client.GetAsync(string.Format("Repo/{0}/History/{1}?token={2}", repo.Id, Uri.EscapeDataString(branchName), accessToken));
                    await response.EnsureSuccessfulResponse();

                    dynamic commitInfo = await response.Content.ReadAsAsync<JToken>();
                    string commitId = commitInfo.Value<string>("rev");
                    string author = commitInfo.Value<string>("sAuthor");
                    string message = commitInfo.Value<string>("sDescription");
                    // Appending +00:00 makes DateTime.Parse read the offset-free dt text as UTC
                    // and return it converted to local time.
                    DateTime timestamp = DateTime.Parse(commitInfo.Value<string>("dt") + "+00:00");

                    string email = null;
                    // ParseMailAddress splits the author string into a name and an email. Both
                    // fill the author and the committer fields, since only one identity is read.
                    string authorName = author.ParseMailAddress(out email);

                    return new VcsCommit()
                        {
                            Branch = branchName,
                            CommitId = commitId,
                            AuthorName = authorName,
                            AuthorEmail = email,
                            CommitterName = authorName,
                            CommitterEmail = email,
                            Message = message,
                            Timestamp = timestamp
                        };
                }
            }
            else
            {
                throw new ResourceNotFoundException("Repository or branch not found.");
            }
        }

        public async Task<string> GetFileContents(string repoName, string path, string rev)
        {
            var repo = (await GetRepositories()).SingleOrDefault(r => r.FullName.Equals(repoName, StringComparison.OrdinalIgnoreCase));
            if (repo != null)
            {
                using (var client = GetClient())
                {
                    // The path is hex-encoded rather than URL-escaped, so the file segment holds
                    // only 0-9 and A-F. rev is inserted as given.
                    HttpResponseMessage response = await client.GetAsync(string.Format("Repo/{0}/Raw/File/{1}?rev={2}&token={3}", repo.Id, HexEncode(path), rev, accessToken));
                    await response.EnsureSuccessfulResponse();

                    // A JSON content type here means an error payload rather than file bytes. Only
                    // the first error entry is examined: FileNotFound and ChangesetNotFound become
                    // ResourceNotFoundException, and any other code becomes a general exception.
                    if (response.Content.Headers.ContentType.MediaType == "application/json")
                    {
                        dynamic error = await response.Content.ReadAsAsync<JToken>();
                        foreach (dynamic err in error["errors"])
                        {
                            string errCode = err.Value<string>("codeError");
                            if (errCode == "FileNotFound")
                            {
                                throw new ResourceNotFoundException("File not found: " + path);
                            }
                            else if (errCode == "ChangesetNotFound")
                            {
                                throw new ResourceNotFoundException("Changeset not found: " + rev);
                            }
                            else
                            {
                                throw new Exception("Error getting repository file contents: " + errCode);
                            }
                        }
                    }
                    else
                    {
                        // Any non-JSON body is taken as the raw file and decoded as UTF-8.
                        byte[] fileBytes = await response.Content.ReadAsByteArrayAsync();
                        return Encoding.UTF8.GetString(fileBytes);
                    }
                }
            }

            // Reached when no listed repository matches repoName.
            throw new ResourceNotFoundException("Kiln repository not found: " + repoName);
        }

        /// <summary>
        /// Each call gets a new client with the site-specific base address, a JSON Accept header, a
        /// fixed user agent and the timeout. Callers dispose it through their using blocks.
        /// </summary>
        private HttpClient GetClient()
        {
            return new HttpClient()
                {
                    BaseAddress = new Uri(string.Format(KilnApiUrl, siteName)),
                    DefaultRequestHeaders =
                    {
                        UserAgent =
                        {
                            new ProductInfoHeaderValue("LandeDex", "3.0")
                        },
                        Accept =
                        {
                            new MediaTypeWithQualityHeaderValue("application/json")
                        }
                    },
                    Timeout = RequestTimeout
                };
        }

        /// <summary>
        /// Encodes the string to UTF-8 and writes each byte as two uppercase hex digits. For
        /// example, a/b gives bytes 61, 2F and 62, so the result is 612F62.
        /// </summary>
        private string HexEncode(string str)
        {
            var converter = new UTF8Encoding();
            byte[] bytes = converter.GetBytes(str);
            return string.Join("", bytes.Select(b => string.Format("{0:X2}", b)).ToArray());
        }
    }
}
