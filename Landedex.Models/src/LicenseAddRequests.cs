using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    /// <summary>
    /// Adds license using RAW license data.
    /// </summary>
    public class AddLicenseByDataRequest
    {
        /// <summary>
        /// As retrieved from LandeDex license manager.
        /// </summary>
        [Required]
        public string LicenseData { get; set; }
    }

    /// <summary>
    /// Activates license by license key.
    /// </summary>
    public class AddLicenseByIdRequest
    {
        /// <summary>
        /// An ID of license.
        /// </summary>
        [Required]
        public string LicenseId { get; set; }
    }
}
