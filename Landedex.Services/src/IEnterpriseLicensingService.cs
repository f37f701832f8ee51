/*
 * Given a license id, supplies license data or a temporary file download URL.
 */
namespace Landedex.Services
{
    public interface IEnterpriseLicensingService
    {
        string GetTempDownloadUrl(string licenseId, string fileName);

        string GetLicenseData(string licenseId);
    }
}
