/*
 * Declares the licensing client side of an installation: reading the version and license settings,
 * checking the license, replacing the license ID or data, and activating by email.
 */
using Landedex.Models;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public interface IServerLicensingClientService
    {
        string GetLandeDexVersion();
        ServerLicenseModel GetLicenseSettings();
        Task CheckLicense();
        Task<ServerLicenseModel> UpdateLicenseId(string licenseId);
        ServerLicenseModel UpdateLicenseData(string licenseData);
        Task ActivateServer(string email);
    }
}
