/*
 * Persists one NuGet package version. It records the optional artifact and artifact storage it
 * came from, its storage path and the feeds it belongs to. It also keeps a flat copy of the
 * package metadata, hash, size, listing flag and download counts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class NuGetPackage
    {
        /// <summary>
        /// Feeds starts empty, so a new package can be added to feeds before it is saved.
        /// </summary>
        public NuGetPackage()
        {
            Feeds = new HashSet<NuGetFeedPackage>();
        }

        [Key]
        public int NuGetPackageId { get; set; }

        #region Artifact

        /// <summary>
        /// Both this and ArtifactStorageId are nullable, so a package row can exist without an
        /// artifact or a storage reference.
        /// </summary>
        [ForeignKey("Artifact")]
        public int? ArtifactId { get; set; }
        public virtual Artifact Artifact { get; set; }

        #endregion

        #region Artifact storage reference

        [ForeignKey("ArtifactStorage")]
        public int? ArtifactStorageId { get; set; }
        public virtual ArtifactStorage ArtifactStorage { get; set; }

        #endregion

        public virtual ICollection<NuGetFeedPackage> Feeds { get; set; }

        public string StoragePath { get; set; }

        /// <summary>
        /// Id is the package identifier text, separate from the NuGetPackageId primary key; Id and
        /// Version are both required and capped at 200 characters.
        /// </summary>
        [StringLength(200)]
        [Required]
        public string Id { get; set; }

        [StringLength(200)]
        [Required]
        public string Version { get; set; }

        public string Description { get; set; }

        public string Tags { get; set; }

        public long VersionNumber { get; set; }
        public bool IsAbsoluteLatestVersion { get; set; }
        public bool IsLatestVersion { get; set; }
        public bool IsPrerelease { get; set; }
        public string VersionSpecial { get; set; }
        public string Title { get; set; }
        public string Authors { get; set; }
        public string Owners { get; set; }

        public string IconUrl { get; set; }
        public string LicenseUrl { get; set; }
        public string ProjectUrl { get; set; }
        public string ReportAbuseUrl { get; set; }
        public bool RequireLicenseAcceptance { get; set; }

        public string Summary { get; set; }
        public string ReleaseNotes { get; set; }
        /// <summary>
        /// Dependencies and SupportedFrameworks are each kept as a single string rather than as
        /// child rows.
        /// </summary>
        public string Dependencies { get; set; }
        public string SupportedFrameworks { get; set; }
        public string PackageHash { get; set; }
        public string PackageHashAlgorithm { get; set; }
        public long PackageSize { get; set; }
        public DateTimeOffset LastUpdated { get; set; }
        public DateTimeOffset Published { get; set; }
        public string MinClientVersion { get; set; }
        /// <summary>
        /// Download counts are plain ints, while PackageSize and VersionNumber are longs.
        /// </summary>
        public int DownloadCount { get; set; }
        public int VersionDownloadCount { get; set; }
        public bool Listed { get; set; }
        public string Language { get; set; }
        public string Copyright { get; set; }

        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? Updated { get; set; }
    }
}
