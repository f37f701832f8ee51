/*
 * Describes one GitHub App installation, the user or organization target it belongs to, and its
 * creation time.
 */
using System;

namespace Landedex.Models
{
    public class GitHubAppInstallationModel
    {
        public int InstallationId { get; set; }
        public int TargetId { get; set; }
        public string TargetType { get; set; }
        public string TargetName { get; set; }
        public string AvatarUrl { get; set; }
        public DateTimeOffset Created { get; set; }
    }
}
