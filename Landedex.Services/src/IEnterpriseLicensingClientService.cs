/*
 * Contract for reading the product version and enterprise license settings, checking the license,
 * and updating it by license id or from license data.
 */
using System.Threading.Tasks;
using Landedex.Models;

namespace Landedex.Services
{
    public interface IEnterpriseLicensingClientService
    {
        string GetLandeDexVersion();

        EnterpriseLicenseModel GetLicenseSettings();

        Task CheckLicense();

        Task<EnterpriseLicenseModel> UpdateLicenseId(string licenseId);

        EnterpriseLicenseModel UpdateLicenseData(string licenseData);
    }
}
