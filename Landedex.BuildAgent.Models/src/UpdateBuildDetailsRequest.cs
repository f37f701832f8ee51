/*
 * Request body for updating a build's version, message and commit details.
 */
using System;

namespace Landedex.BuildAgent.Models
{
    public class UpdateBuildDetailsRequest
    {
        public string Version { get; set; }
        public string Message { get; set; }
        public string CommitId { get; set; }
        /// <summary>
        /// Nullable, so an update can leave the commit time unset.
        /// </summary>
        public DateTimeOffset? Committed { get; set; }
        public string AuthorName { get; set; }
        public string AuthorEmail { get; set; }
        public string AuthorUsername { get; set; }
        public string CommitterName { get; set; }
        public string CommitterEmail { get; set; }
        public string CommitterUsername { get; set; }
    }
}
