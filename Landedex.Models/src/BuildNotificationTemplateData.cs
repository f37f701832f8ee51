/*
 * A flat snapshot of one build for templates to read: status with separate pass and fail flags,
 * times and duration as ready-made strings, project, repository, commit and pull request fields,
 * build messages and per-job data.
 */
using System.Collections.Generic;

namespace Landedex.Models
{
    /// <summary>
    /// Build data handed to notification templates.
    /// </summary>
    public class BuildNotificationTemplateData
    {
        /// <summary>
        /// Jobs starts as an empty list; jobs are added one by one after the build fields are set.
        /// </summary>
        public BuildNotificationTemplateData()
        {
            Jobs = new List<BuildJobNotificationTemplateData>();
        }

        public string Status { get; set; }
        /// <summary>
        /// Passed and Failed are independent flags beside Status; nothing here derives one from
        /// another.
        /// </summary>
        public bool Passed { get; set; }
        public bool Failed { get; set; }
        /// <summary>
        /// Started, Finished and Duration are strings, so any formatting is done before templates
        /// get them.
        /// </summary>
        public string Started { get; set; }
        public string Finished { get; set; }
        public string Duration { get; set; }
        public int ProjectId { get; set; }
        public string ProjectName { get; set; }
        public int BuildId { get; set; }
        public int BuildNumber { get; set; }
        public string BuildVersion { get; set; }
        public string BuildUrl { get; set; }
        public string NotificationSettingsUrl { get; set; }
        public string RepositoryProvider { get; set; }
        public string RepositoryScm { get; set; }
        public string RepositoryName { get; set; }
        public string Branch { get; set; }
        public string Tag { get; set; }
        public string CommitId { get; set; }
        public string CommitUrl { get; set; }
        public string CommitAuthor { get; set; }
        public string CommitAuthorEmail { get; set; }
        public string CommitAuthorUsername { get; set; }
        public string CommitMessage { get; set; }
        public string CommitMessageExtended { get; set; }
        public string CommitDate { get; set; }
        public string CommitterName { get; set; }
        public string CommitterEmail { get; set; }
        /// <summary>
        /// PullRequestId is a string even though the build and project ids are ints.
        /// </summary>
        public bool IsPullRequest { get; set; }
        public string PullRequestId { get; set; }
        /// <summary>
        /// Unlike Jobs, Messages is not set by the constructor and stays null until assigned.
        /// </summary>
        public IList<BuildMessageModel> Messages { get; set; }
        public IList<BuildJobNotificationTemplateData> Jobs { get; set; }
    }
}
