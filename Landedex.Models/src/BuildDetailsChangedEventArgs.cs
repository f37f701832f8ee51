/*
 * Payload of a build-details change, raised both per account and per project. It carries build id,
 * version and status, commit id and message, author and committer identities, and optional start
 * and finish times.
 */
using System;
using System.Collections.Generic;

namespace Landedex.Models
{
    public class BuildDetailsChangedEventArgs
    {
        public int BuildId { get; set; }
        public string Version { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
        public string CommitId { get; set; }
        public DateTimeOffset? Committed { get; set; }
        public string AuthorName { get; set; }
        public string AuthorEmail { get; set; }
        public string AuthorUsername { get; set; }
        public string CommitterName { get; set; }
        public string CommitterEmail { get; set; }
        public string CommitterUsername { get; set; }
        public DateTimeOffset? Started { get; set; }
        public DateTimeOffset? Finished { get; set; }
    }
}
