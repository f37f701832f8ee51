/*
 * Join row placing one NuGet package in one NuGet feed; a package reaches its feeds through
 * NuGetPackage.Feeds, and a package can appear in several feeds.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class NuGetFeedPackage
    {
        #region NuGetFeed

        [ForeignKey("NuGetFeed")]
        public int NuGetFeedId { get; set; }
        public virtual NuGetFeed NuGetFeed { get; set; }

        #endregion

        #region NuGetPackage

        [ForeignKey("NuGetPackage")]
        public int NuGetPackageId { get; set; }
        public virtual NuGetPackage NuGetPackage { get; set; }

        #endregion
    }
}
