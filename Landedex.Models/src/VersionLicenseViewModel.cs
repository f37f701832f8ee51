/*
 * Pairs a version string with a ServerLicenseModel for display.
 */
namespace Landedex.Models
{
    public class VersionLicenseViewModel
    {
        public string LandeDexVersion { get; set; }
        public ServerLicenseModel License { get; set; }
    }
}
