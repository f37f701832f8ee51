/*
 * Parses and formats slash-separated repository names in two forms, one for git and one for tfvc.
 * The first segment selects the form, and ToString rebuilds a name from the parsed parts.
 */
using System;

namespace Landedex.BuildAgent.Models
{
    public class VsoRepositoryName
    {
        // git | tfvc
        public string RepositoryType { get; set; } 
        public string AccountName { get; set; }
        public string ProjectName { get; set; }
        public string RepositoryName { get; set; }

        public VsoRepositoryName()
        {

        }

        /// <summary>
        /// Splits on "/"; for example, "git/acme/web/api" sets account "acme", project "web" and
        /// repository "api", and any segments after the fourth are ignored.
        /// </summary>
        public VsoRepositoryName(string repoName)
        {
            // git/<accountName>/<projectName>/<repositoryName>
            // tfvc/<accountName>/<repositoryName>

            var repoValues = repoName.Split('/');

            // Fewer than three segments is rejected before any property is set.
            if (repoValues.Length < 3)
            {
                throw new ArgumentOutOfRangeException("Invalid repository name: " + repoName);
            }

            this.RepositoryType = repoValues[0];

            // The type comparison is case-sensitive; a type other than "git" or "tfvc" sets only
            // RepositoryType.
            if (this.RepositoryType == "git")
            {
                this.AccountName = repoValues[1];
                this.ProjectName = repoValues[2];
                this.RepositoryName = repoValues[3];
            }
            else if (this.RepositoryType == "tfvc")
            {
                this.AccountName = repoValues[1];
                // Rejoins every segment from the third onward, so "tfvc/acme/a/b" gives
                // RepositoryName "a/b".
                this.RepositoryName = String.Join("/", repoValues, 2, repoValues.Length - 2);
            }
        }

        /// <summary>
        /// Every type other than "git" uses the three-part form, so a tfvc name parsed with nested
        /// segments is rebuilt with the same slashes.
        /// </summary>
        public override string ToString()
        {
            // git/<accountName>/<projectName>/<repositoryName>
            // tfvc/<accountName>/<repositoryName>

            if (this.RepositoryType == "git")
            {
                return string.Format("{0}/{1}/{2}/{3}", this.RepositoryType, this.AccountName, this.ProjectName, this.RepositoryName);
            }
            else 
            {
                return string.Format("{0}/{1}/{2}", this.RepositoryType, this.AccountName, this.RepositoryName);
            }
        }
    }
}
