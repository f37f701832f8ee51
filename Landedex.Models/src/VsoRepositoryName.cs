/*
 * Parses and prints slash-separated repository names whose first segment gives the type. Git names
 * hold account, project and repository; tfvc names hold an account and a repository path that may
 * contain slashes.
 */
using System;
using System.Linq;

namespace Landedex.Models
{
    public class VsoRepositoryName
    {
        public string RepositoryType { get; set; }
        public string AccountName { get; set; }
        public string ProjectName { get; set; }
        public string RepositoryName { get; set; }

        public VsoRepositoryName()
        { }

        public VsoRepositoryName(string repoName)
        {
            var rn = repoName.Split('/');
            if (rn.Length < 3)
            {
                throw new ArgumentOutOfRangeException("Invalid repository name: " + repoName);
            }

            RepositoryType = rn[0];
            // Any type other than git or tfvc keeps only RepositoryType; the other names stay
            // null.
            if (RepositoryType == "git")
            {
                AccountName = rn[1];
                ProjectName = rn[2];
                RepositoryName = rn[3];
            }
            else if (RepositoryType == "tfvc")
            {
                AccountName = rn[1];
                // Rejoins all segments after the account, so "tfvc/a/b/c" gives RepositoryName
                // "b/c".
                RepositoryName = string.Join("/", rn, 2, rn.Length - 2);
            }
        }

        public override string ToString()
        {
            if (RepositoryType == "git")
            {
                return $"{RepositoryType}/{AccountName}/{ProjectName}/{RepositoryName}";
            }

            // Covers tfvc and any other type, leaving out ProjectName even if it is set.
            return $"{RepositoryType}/{AccountName}/{RepositoryName}";
        }
    }
}
