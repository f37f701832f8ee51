/*
 * Contract for build worker images scoped to an account. Entity lookups go by name or default
 * image, model lookups go by numeric id, and add, update and delete are driven by request objects
 * or by an image id.
 */
using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Services;

public interface IBuildWorkerImageService
{
    BuildWorkerImageModel ToModel(BuildWorkerImage image);

    // Returns those images which current account can see
    IList<BuildWorkerImage> GetAvailableImages(Account account);
    BuildWorkerImage GetImage(Account account, string imageName);
    BuildWorkerImage GetDefaultImage(Account account);

    IList<BuildWorkerImageModel> GetImages(Account account);
    BuildWorkerImageModel GetImage(Account account, int buildWorkerImageId);
    void AddImage(Account account, AddBuildWorkerImageRequest request);
    void UpdateImage(Account account, UpdateBuildWorkerImageRequest request);
    void DeleteImage(Account account, int buildWorkerImageId);
}
