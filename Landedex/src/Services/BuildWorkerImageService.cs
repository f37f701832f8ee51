/*
 * Manages build worker images, which are either owned by one account or shared (AccountId null),
 * and are soft-deleted through an IsDeleted flag. Lookups used for building resolve an account's
 * own image first and fall back to a shared image with the same name. The management methods
 * instead work in a single scope chosen by GetImageAccountId: administrators edit the shared
 * images, and other accounts edit only their own. Every change goes through the repository and is
 * committed at once through the unit of work.
 */
using System.Linq.Expressions;
using System;
using System.Collections.Generic;
using System.Linq;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Newtonsoft.Json.Linq;

namespace Landedex.Services
{
    using Landedex.Utilities;

    public class BuildWorkerImageService : IBuildWorkerImageService
    {
        private IAccountQuotasService accountQuotasService;
        private IBuildWorkerImageRepository imageRepository;
        private ISystemSettingsService systemSettings;
        private IUnitOfWork unitOfWork;

        public BuildWorkerImageService(IAccountQuotasService accountQuotasService, IBuildWorkerImageRepository imageRepository, ISystemSettingsService systemSettings, IUnitOfWork unitOfWork)
        {
            this.accountQuotasService = accountQuotasService;
            this.imageRepository = imageRepository;
            this.systemSettings = systemSettings;
            this.unitOfWork = unitOfWork;
        }

        public BuildWorkerImageModel ToModel(BuildWorkerImage image)
        {
            return new BuildWorkerImageModel
            {
                BuildWorkerImageId = image.BuildWorkerImageId,
                Name = image.Name,
                BuildCloudName = image.BuildCloudName,
                OsType = image.OsType
            };
        }

        public IList<BuildWorkerImage> GetAvailableImages(Account account)
        {
            // Own images are loaded first, and a shared image is added only when no own image has
            // the same name ignoring case. For example, an own "Ubuntu" plus shared "ubuntu" and
            // "Windows" yields the own Ubuntu and the shared Windows.
            var images = imageRepository.GetMany(i => i.AccountId == account.AccountId && i.IsDeleted == false).ToList();

            foreach (var hostImage in imageRepository.GetMany(i => i.AccountId == null && i.IsDeleted == false))
            {
                if (!images.Any(i => i.Name.Equals(hostImage.Name, StringComparison.OrdinalIgnoreCase)))
                    images.Add(hostImage);
            }

            return images.OrderBy(i => i.DisplayOrder).ThenBy(i => i.Name).ToList();
        }

        public BuildWorkerImage GetImage(Account account, string imageName)
        {
            // Tries the account's own image first and uses the shared one only when none exists;
            // null comes back when neither matches.
            var image = imageRepository.Get(i => i.AccountId == account.AccountId && i.Name == imageName && i.IsDeleted == false);

            if (image == null)
            {
                image = imageRepository.Get(i => i.AccountId == null && i.Name == imageName && i.IsDeleted == false);
            }

            return image;
        }

        public BuildWorkerImage GetDefaultImage(Account account)
        {
            // Checked in order: the account default, then the plan default, then the image named
            // in the system settings, which GetImage resolves so that an account image can
            // override the shared one by name.
            if (account.DefaultBuildWorkerImageId != null)
                return account.DefaultBuildWorkerImage;

            if (account.Plan.DefaultBuildWorkerImageId != null)
                return account.Plan.DefaultBuildWorkerImage;

            var imageName = systemSettings.GetBuildEnvironmentSettings().DefaultBuildWorkerImageName;

            if (String.IsNullOrEmpty(imageName))
                throw new ArgumentException("System administrator must configure 'Default build worker image' " +
                                            "on 'Settings -> Build environment' page.");

            var image = GetImage(account, imageName);

            if (image == null)
                throw new ArgumentException("'Default build worker image' specified on " +
                                            "'Settings -> Build environment' page cannot be found.");

            return image;
        }

        public IList<BuildWorkerImageModel> GetImages(Account account)
        {
            var accountId = GetImageAccountId(account);
            // For an administrator accountId is null, so this lists shared images only, not the
            // administrator's own.
            return imageRepository.GetMany(i => i.AccountId == accountId && i.IsDeleted == false).OrderBy(i => i.Name)
                .ToList().Select(i => ToModel(i)).ToList();
        }

        public BuildWorkerImageModel GetImage(Account account, int buildWorkerImageId)
        {
            var accountId = GetImageAccountId(account);
            return ToModel(GetImageEntity(accountId, buildWorkerImageId));
        }

        private BuildWorkerImage GetImageEntity(int? accountId, int buildWorkerImageId)
        {
            var image = imageRepository.Get(i => i.AccountId == accountId && i.BuildWorkerImageId == buildWorkerImageId && i.IsDeleted == false);

            // The same exception covers a missing id, a deleted image and an image in the other
            // scope.
            if (image == null)
                throw new ResourceNotFoundException("Build worker image not found or access denied.");

            return image;
        }

        public void AddImage(Account account, AddBuildWorkerImageRequest request)
        {
            var accountId = GetImageAccountId(account);
            // Deleted rows are not excluded here; DeleteImage renames them to a random GUID so
            // their old name is free again.
            var image = imageRepository.Get(i => i.AccountId == accountId && i.Name == request.Name);

            if (image != null)
                throw new ResourceAlreadyExistsException("Build worker image with specified name already exists.");

            image = new BuildWorkerImage
            {
                AccountId = accountId,
                Name = request.Name,
                BuildCloudName = request.BuildCloudName,
                OsType = request.OsType,
                Created = DateTime.UtcNow
            };

            imageRepository.Add(image);
            Save();
        }

        public void UpdateImage(Account account, UpdateBuildWorkerImageRequest request)
        {
            var accountId = GetImageAccountId(account);
            // Excluding the image's own id lets an update keep its current name.
            var image = imageRepository.Get(i => i.AccountId == accountId && i.Name == request.Name && i.BuildWorkerImageId != request.BuildWorkerImageId);

            if (image != null)
                throw new ResourceAlreadyExistsException("Build worker image with specified name already exists.");

            // Fetched only after the name check and only within the caller's scope, so an id from
            // the other scope throws ResourceNotFoundException.
            image = GetImageEntity(accountId, request.BuildWorkerImageId);
            image.Name = request.Name;
            image.BuildCloudName = request.BuildCloudName;
            image.OsType = request.OsType;
            image.Updated = DateTime.UtcNow;
            imageRepository.Update(image);
            Save();
        }

        public void DeleteImage(Account account, int buildWorkerImageId)
        {
            var accountId = GetImageAccountId(account);
            var image = GetImageEntity(accountId, buildWorkerImageId);
            // mangle image name and set deleted flag
            image.Name = Guid.NewGuid().ToString("N");
            image.IsDeleted = true;
            image.Updated = DateTime.UtcNow;
            Save();
        }

        private int? GetImageAccountId(Account account)
        {
            if (!account.IsAdmin)
                return account.AccountId;

            return null;
        }

        private void Save()
        {
            unitOfWork.Commit();
        }
    }
}
