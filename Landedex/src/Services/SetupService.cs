/*
 * Performs first-run setup. CreateAdminAccount stores the application URL and adds one plan, an
 * admin account with three system roles, and an owner user, then commits them all in a single
 * Save. After that, ConfigureBuildEnvironment creates an artifacts folder and registers
 * file-system artifact storage, a local-process cloud, a Docker cloud and build worker images
 * chosen by the host OS. It then points the build environment settings at them by name. The
 * storage, cloud and image services are resolved from the Autofac scope only when needed, and
 * server activation runs last with its failures only logged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Utilities;
using Autofac;

namespace Landedex.Services
{
    public class SetupService : ISetupService
    {
        /// <summary>
        /// Docker image for the Linux entry of the Docker cloud on every OS; AddDockerBuildCloud
        /// picks one of the three Windows images below from the host's Windows build number.
        /// </summary>
        public const string DOCKER_IMAGE_LINUX = "landedex/build-image:minimal-ubuntu-18.04";

        public const string DOCKER_IMAGE_NANOSERVER_1809 = "landedex/build-image:minimal-nanoserver-1809";

        public const string DOCKER_IMAGE_NANOSERVER_1803 = "landedex/build-image:minimal-nanoserver-1803";

        public const string DOCKER_IMAGE_WINDOWSSERVERCORE_LTSC2016 = "landedex/build-image:minimal-windowsservercore-ltsc2016";

        /// <summary>
        /// Autofac scope from which the artifact storage, build cloud and build worker image
        /// services are resolved, each at the moment its setup step runs.
        /// </summary>
        private readonly ILifetimeScope scope;
        private readonly IAccountService accountService;
        private readonly IApplicationSettings appSettings;
        private readonly IEncryptionService encryptionService;
        private readonly IAccountRepository accountRepository;
        private readonly IUserRepository userRepository;
        private readonly IAccountUserRepository accountUserRepository;
        private readonly IUnitOfWork unitOfWork;
        private readonly IUserService userService;
        private readonly IRoleService roleService;
        private readonly IScheduleRepository scheduleRepository;
        private readonly ISystemSettingsService systemSettings;
        private readonly IPlanRepository planRepository;
        private readonly IServerLicensingClientService enterpriseLicensingClientService;

        public SetupService(
            ILifetimeScope scope,
            IAccountService accountService,
            IApplicationSettings appSettings,
            IEncryptionService encryptionService,
            IAccountRepository accountRepository,
            IAccountUserRepository accountUserRepository,
            IUserRepository userRepository,
            IUnitOfWork unitOfWork,
            IUserService userService,
            IRoleService roleService,
            IScheduleRepository scheduleRepository,
            ISystemSettingsService systemSettings,
            IPlanRepository planRepository,
            IServerLicensingClientService enterpriseLicensingClientService
            )
        {
            this.scope = scope;
            this.accountService = accountService;
            this.appSettings = appSettings;
            this.encryptionService = encryptionService;
            this.accountRepository = accountRepository;
            this.userRepository = userRepository;
            this.accountUserRepository = accountUserRepository;
            this.unitOfWork = unitOfWork;
            this.userService = userService;
            this.roleService = roleService;
            this.scheduleRepository = scheduleRepository;
            this.systemSettings = systemSettings;
            this.planRepository = planRepository;
            this.enterpriseLicensingClientService = enterpriseLicensingClientService;
        }

        /// <summary>
        /// Counts every account that the repository's GetAll returns, with no filter applied.
        /// </summary>
        public int GetAccountsNumber()
        {
            return accountRepository.GetAll().Count();
        }

        /// <summary>
        /// Runs the setup in a fixed order and returns the created user. Everything up to Save goes
        /// into one Commit, so if ConfigureBuildEnvironment throws afterwards, the exception
        /// reaches the caller with the plan, account, roles and user already stored. Only the
        /// licensing call is guarded.
        /// </summary>
        public async Task<User> CreateAdminAccount(string applicationUrl, string adminName, string adminEmail, string adminPassword, bool subscribeServerUpdates)
        {
            var generalSettings = systemSettings.GetGeneralSettings();
            // Only ApplicationUrl changes; the other general settings are written back exactly as
            // they were read.
            generalSettings.ApplicationUrl = applicationUrl;
            systemSettings.UpdateGeneralSettings(generalSettings);

            var plan = new Plan();
            plan.PlanId = "on_premise";
            plan.Name = "On-premise";
            plan.Price = 0;
            plan.Interval = "month";
            plan.PrivateRepositoriesAllowed = true;
            plan.PrivateRepositoriesLimit = -1;
            plan.PrivateProjectsLimit = -1;
            plan.ConcurrentJobs = 50;
            plan.PrivateCloudConcurrentJobs = 50;
            plan.BuildTimeoutMinutes = 60;
            plan.TrialBuildsNumber = -1;
            plan.BuildCacheSize = 10000;
            plan.ArtifactStorageSize = -1;
            plan.ScheduledBuildsAllowed = true;

            planRepository.Add(plan);

            var account = new Account();
            account.IsAdmin = true;
            account.AllowCustomBuildEnvironment = true;
            account.Name = "LandeDex";
            // PlanId repeats the plan's own PlanId and Plan points at the same object, so both
            // must change together if the plan id changes.
            account.PlanId = "on_premise";
            account.Plan = plan;
            account.PlanStatus = "active";
            account.PlanStart = DateTime.UtcNow;
            account.PlanEnd = null;
            account.Created = DateTime.UtcNow;
            account.BuildTimeoutMinutes = 60;
            account.DeploymentTimeoutMinutes = 60;
            account.BuildCacheSize = 10000;
            account.BuildCloudName = null;
            account.DefaultBuildWorkerImage = null;
            account.ScheduledBuildsAllowed = true;

            accountRepository.Add(account);
            
            // Only the "System Administrator" role is kept, because it becomes the owner's role
            // below. "Administrator" and "User" are created for the account but not assigned to
            // anyone.
            var admins = roleService.AddSystemRole(account, "System Administrator");
            roleService.AddSystemRole(account, "Administrator");
            roleService.AddSystemRole(account, "User");

            var user = userService.CreateUser(adminName, adminEmail, adminPassword, null, null, null, null);

            var accountUser = new AccountUser();
            accountUser.Account = account;
            accountUser.User = user;
            accountUser.Role = admins;
            accountUser.IsOwner = true;

            accountUserRepository.Add(accountUser);

            // One commit covers the plan, account, roles, user and link. ConfigureBuildEnvironment
            // runs after it and works with the stored account.
            Save();

            await this.ConfigureBuildEnvironment(account);

            try
            {
                // The admin email is passed to activation only when subscribeServerUpdates is
                // true; otherwise null is passed.
                await this.enterpriseLicensingClientService.ActivateServer(subscribeServerUpdates ? adminEmail : null);
            }
            catch (Exception ex)
            {
                // Any activation failure becomes a trace warning carrying only the exception
                // message, so CreateAdminAccount still returns the user.
                Trace.TraceWarning("Error activating server installation: {0}", ex.Message);
            }

            return user;
        }

        /// <summary>
        /// Order matters here. The "system-artifacts" storage, the "Process" cloud and the worker
        /// images must exist before UpdateBuildEnvironmentSystemSettings stores those names as
        /// defaults. The two cloud calls are awaited one after the other.
        /// </summary>
        private async Task ConfigureBuildEnvironment(Account account)
        {
            var artifactsDir = this.CreateArtifactsDirectory();

            this.AddArtifactStorage(account, artifactsDir);
            await this.AddProcessBuildCloud(account);
            await this.AddDockerBuildCloud(account);

            this.AddBuildImages(account);

            this.UpdateBuildEnvironmentSystemSettings(account);
        }

        /// <summary>
        /// Builds the path from the System.DataDir setting. Off Windows, every "~/" is replaced
        /// with HOME plus "/", and then environment variables are expanded. For example, "~/data"
        /// with HOME "/home/ci" gives "/home/ci/data/artifacts". If HOME is unset, the null
        /// concatenates as empty, so "~/data" becomes "/data".
        /// </summary>
        private string CreateArtifactsDirectory()
        {
            try
            {
                var dataDir = appSettings.GetSetting("System.DataDir");
                if (!RuntimeInfo.IsWindows)
                {
                    dataDir = dataDir.Replace("~/", Environment.GetEnvironmentVariable("HOME") + "/");
                }
                dataDir = Environment.ExpandEnvironmentVariables(dataDir);
                var artifactsDir = Path.Combine(dataDir, "artifacts");
                // Directory.CreateDirectory also creates missing parent folders; the Exists check
                // only skips the call when the folder is already there.
                if (!Directory.Exists(artifactsDir))
                {
                    Directory.CreateDirectory(artifactsDir);
                }
                return artifactsDir;
            }
            catch (Exception ex)
            {
                // Every failure, including a null setting reaching Replace, is rethrown as one
                // generic exception that keeps the original as its inner exception.
                throw new Exception("Error configuring artifacts directory.", ex);
            }
        }

        private void AddArtifactStorage(Account account, string artifactsDir)
        {
            // Registers a FileSystem storage named "system-artifacts" at the new folder;
            // UpdateBuildEnvironmentSystemSettings later sets that name as ArtifactStorage.
            var artifactStorageService = scope.Resolve<IArtifactStorageConfigurationService>();
            artifactStorageService.AddStorage(account, new AddArtifactStorageConfigurationRequest
            {
                Name = "system-artifacts",
                StorageType = "FileSystem",
                Settings = new ArtifactStorageSettingsFileSystem
                {
                    Path = artifactsDir
                }
            });
        }

        /// <summary>
        /// Registers the "Process" cloud of type LocalProcess with capacity 50; its name becomes
        /// the default BuildCloudName. Its failure strategy matches the Docker cloud's: a 60-second
        /// job start timeout, one provisioning attempt, and 20 failure attempts with a 60-second
        /// backoff.
        /// </summary>
        private async Task AddProcessBuildCloud(Account account)
        {
            var buildCloudService = scope.Resolve<IBuildCloudConfigurationService>();
            await buildCloudService.AddCloud(account, new AddBuildCloudConfigurationRequest
            {
                Name = "Process",
                CloudType = "LocalProcess",
                GroupName = "Process",
                GroupDistributionStrategy = "evenly",
                WorkersCapacity = 50,
                Settings = new BuildCloudConfigurationSettings
                {
                    CloudSettings = new BuildCloudLocalProcessSettings
                    {
                        General = new BuildCloudLocalProcessSettings.GeneralSettings
                        {
                            BuildAgentDirectory = null,
                            ProjectBuildsDirectory = null,
                            DoNotDeleteBuildFolderOnFinish = false
                        }
                    },
                    AvailabilityStrategy = new BuildCloudConfigurationSettings.AvailabilityStrategySettings
                    {
                        AlternateCloudOrGroupName = null
                    },
                    FailureStrategy = new BuildCloudConfigurationSettings.FailureStrategySettings
                    {
                        JobStartTimeoutSeconds = 60,
                        ProvisioningAttempts = 1,
                        FailureAttempts = 20,
                        FailureBackoffTimeSeconds = 60,
                        AlternateCloudOrGroupName = null
                    }
                }
            });
        }

        private async Task AddDockerBuildCloud(Account account)
        {
            var buildCloudService = scope.Resolve<IBuildCloudConfigurationService>();
            // Images starts empty and is filled below. The request holds a reference to this same
            // object, so images added after the request is built are still sent by AddCloud.
            var cloudSettings = new BuildCloudLocalDockerSettings
            {
                General = new BuildCloudLocalDockerSettings.GeneralSettings
                {
                    CustomDockerArgs = null
                },
                Images = new List<BuildCloudLocalDockerSettings.Image>()
            };
            var request = new AddBuildCloudConfigurationRequest
            {
                Name = "Docker",
                CloudType = "LocalDocker",
                GroupName = "Docker",
                GroupDistributionStrategy = "evenly",
                WorkersCapacity = 50,
                Settings = new BuildCloudConfigurationSettings
                {
                    CloudSettings = cloudSettings,
                    AvailabilityStrategy = new BuildCloudConfigurationSettings.AvailabilityStrategySettings
                    {
                        AlternateCloudOrGroupName = null
                    },
                    FailureStrategy = new BuildCloudConfigurationSettings.FailureStrategySettings
                    {
                        JobStartTimeoutSeconds = 60,
                        ProvisioningAttempts = 1,
                        FailureAttempts = 20,
                        FailureBackoffTimeSeconds = 60,
                        AlternateCloudOrGroupName = null
                    }
                }
            };

            if (RuntimeInfo.IsWindows)
            {
                // Worked cases: build 17763 keeps the nanoserver 1809 image, exactly 17134
                // switches to 1803, and 14393 (below 17134) switches to windowsservercore
                // ltsc2016. Any build above 17134 stays on 1809.
                var dockerImageName = DOCKER_IMAGE_NANOSERVER_1809;
                if (RuntimeInfo.WindowsBuildNumber == 17134)
                {
                    dockerImageName = DOCKER_IMAGE_NANOSERVER_1803;
                }
                else if (RuntimeInfo.WindowsBuildNumber < 17134)
                {
                    dockerImageName = DOCKER_IMAGE_WINDOWSSERVERCORE_LTSC2016;
                }
                
                cloudSettings.Images.Add(new BuildCloudLocalDockerSettings.Image
                {
                    Name = "Windows",
                    DockerImageName = dockerImageName
                });
            }

            // The Linux image is added on every OS, after the Windows one, so on Windows the list
            // is Windows then Linux.
            cloudSettings.Images.Add(new BuildCloudLocalDockerSettings.Image
            {
                Name = "Linux",
                DockerImageName = DOCKER_IMAGE_LINUX
            });

            await buildCloudService.AddCloud(account, request);
        }

        /// <summary>
        /// Registers worker images by OS: Linux always, Windows only on Windows, and macOS only
        /// when IsMac. These names must match the DefaultBuildWorkerImageName chosen in
        /// UpdateBuildEnvironmentSystemSettings.
        /// </summary>
        private void AddBuildImages(Account account)
        {
            var buildWorkerImageService = scope.Resolve<IBuildWorkerImageService>();

            if (RuntimeInfo.IsWindows)
            {
                buildWorkerImageService.AddImage(account, new AddBuildWorkerImageRequest
                {
                    Name = "Windows",
                    OsType = "Windows"
                });
            }

            buildWorkerImageService.AddImage(account, new AddBuildWorkerImageRequest
            {
                Name = "Linux",
                OsType = "Linux"
            });

            if (RuntimeInfo.IsMac)
            {
                buildWorkerImageService.AddImage(account, new AddBuildWorkerImageRequest
                {
                    Name = "macOS",
                    OsType = "MacOS"
                });
            }
        }

        private void UpdateBuildEnvironmentSystemSettings(Account account)
        {
            var settings = systemSettings.GetBuildEnvironmentSettings();
            // The three assignments below come after this call, so they are the values both
            // updates receive, whatever this call put into settings.
            accountService.GetSystemAccountBuildSettings(account, settings);

            settings.ArtifactStorage = "system-artifacts";
            settings.BuildCloudName = "Process";
            // Windows gives "Windows", Linux gives "Linux", and any other runtime gives "macOS".
            settings.DefaultBuildWorkerImageName = RuntimeInfo.IsWindows ? "Windows" : RuntimeInfo.IsLinux ? "Linux" : "macOS";

            // The same settings object is written to the account first and then to the system
            // settings.
            accountService.UpdateSystemAccountBuildSettings(account, settings);
            systemSettings.UpdateBuildEnvironmentSettings(settings);
        }

        /// <summary>
        /// CreateAdminAccount calls this once, after all of its repository Add calls.
        /// </summary>
        private void Save()
        {
            unitOfWork.Commit();
        }
    }
}
