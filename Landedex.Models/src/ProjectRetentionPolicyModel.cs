namespace Landedex.Models
{
    /// <summary>
    /// Retention policy.
    /// </summary>
    public class ProjectRetentionPolicyModel
    {
        /// <summary>
        /// Determines whether retention policy is disabled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if disabled; otherwise, <c>false</c>.
        /// </value>
        public bool DisableRetentionPolicy { get; set; }

        /// <summary>
        /// Gets or sets the number of days to delete builds.
        /// </summary>
        /// <value>
        /// The delete builds older than days.
        /// </value>
        public int DeleteBuildsOlderThanDays { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether <see cref="DeleteBuildsOlderThanDays"/> excepts NuGet packages.
        /// </summary>
        /// <value>
        ///   <c>true</c> if exclude builds with nuget packages; otherwise, <c>false</c>.
        /// </value>
        public bool ExceptBuildsWithNugetPackages { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether <see cref="DeleteBuildsOlderThanDays"/> excepts deployed builds.
        /// </summary>
        /// <value>
        ///   <c>true</c> if exclude deployed builds; otherwise, <c>false</c>.
        /// </value>
        public bool ExceptDeployedBuilds { get; set; }

        /// <summary>
        /// Gets or sets the branch builds regex exception for <see cref="DeleteBuildsOlderThanDays"/>.
        /// </summary>
        /// <value>
        /// The regex to exclude branch builds.
        /// </value>
        public string ExceptBranchBuilds { get; set; }

        /// <summary>
        /// Gets or sets the tag builds regex exception for <see cref="DeleteBuildsOlderThanDays"/>.
        /// </summary>
        /// <value>
        /// The regex to exclude tag builds.
        /// </value>
        public string ExceptTagBuilds { get; set; }

        /// <summary>
        /// Gets or sets the build commit message regex exception for <see cref="DeleteBuildsOlderThanDays"/>.
        /// </summary>
        /// <value>
        /// The regex to exclude builds from commit message.
        /// </value>
        public string ExceptBuildsWithMessage { get; set; }
    }
}
