/*
 * Contract for producing a temporary download URL for a named file.
 */
namespace Landedex.Services
{
    public interface IEnterpriseDistStorageService
    {
        string GenerateTempDownloadUrl(string fileName);
    }
}
