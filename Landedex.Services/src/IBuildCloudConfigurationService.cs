using Landedex.Entities;
using Landedex.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Landedex.Services
{
    /// <summary>
    /// Build cloud configuration, availability counters and scheduling state.
    /// </summary>
    public interface IBuildCloudConfigurationService
    {
        IList<BuildCloudModel> GetCloudNames(Account account);
        /// <summary>
        /// Full configurations; GetCloudNames returns only names.
        /// </summary>
        IList<BuildCloudConfigurationModel> GetCloudsNew(Account account);
        BuildCloudConfigurationModel GetCloud(Account account, int buildCloudId);
        BuildCloudConfigurationModel GetCloudById(int buildCloudId);
        IList<BuildCloudJobModel> GetCloudJobsNew(Account account, int buildCloudId);

        /// <summary>
        /// Name matches either a single cloud or a cloud group.
        /// </summary>
        BuildCloudConfigurationModel GetCloudByGroupName(int accountId, string cloudOrGroupName);
        IList<BuildCloudConfigurationModel> GetCloudsByGroupName(int accountId, string cloudOrGroupName);

        IList<BuildCloudConfigurationModel> GetAccountCloudsForCache(int accountId);
        /// <summary>
        /// Cached account clouds; InvalidateAccountCloudsCache drops them after changes.
        /// </summary>
        Task<IList<BuildCloudConfigurationModel>> GetAccountCloudsCache(int accountId);
        Task SaveAccountCloudsCache(int accountId, IList<BuildCloudConfigurationModel> clouds);

        BuildCloudConfigurationModel GetCloudConfiguration(int buildCloudId);
        IList<BuildCloudConfigurationModel> GetCloudsByAuthorizationToken(string authorizationToken);

        /// <summary>
        /// Both counters return the new running-job count for the cloud.
        /// </summary>
        Task<int> IncrementBuildJobsCounter(int accountId, int buildCloudId);
        Task<int> DecrementBuildJobsCounter(int accountId, int buildCloudId);

        Task InvalidateAccountCloudsCache(int accountId);

        /// <exception cref="BuildManagerException">Thrown when wizard step results in an error.</exception>
        Task<AddBuildCloudWizardResults> AddCloudWizard(AccountUser membership, AddBuildCloudWizardRequest request);
        /// <exception cref="AccountPlanException">Thrown when the account cannot have dedicated clouds.</exception>
        /// <exception cref="AccountCloudExistsException">Thrown when cloud with the same name already exists.</exception>
        /// <exception cref="BuildCloudException">Thrown when cloud with the same host group already exists.</exception>
        Task AddCloud(Account account, AddBuildCloudConfigurationRequest request);
        /// <exception cref="ArgumentException">Thrown when validation failed.</exception>
        Task UpdateCloud(Account account, UpdateBuildCloudConfigurationRequest request);
        Task DeleteCloud(Account account, int buildCloudId);

        /// <summary>
        /// Availability expires after expirationSeconds unless renewed.
        /// </summary>
        Task UpdateCloudAvailability(int accountId, int buildCloudId, int availableWorkers, int expirationSeconds);

        Task UpdateCloudAvailability(int accountId, BuildCloudAvailability[] cloudsAvailability, int expirationSeconds);

        string GetCloudHostGroupName(string authorizationToken);
        /// <exception cref="BuildCloudInvalidTokenException">Thrown when provided authentication token cannot be decoded.</exception>
        HostAgentClientInfo GetHostAgentClientInfo(string authorizationToken);
        string GetCloudHostGroupName(BuildCloudConfigurationModel cloudConfig);
        /// <summary>
        /// Counter used to rotate jobs across clouds of a group.
        /// </summary>
        Task<long> GetCloudGroupRoundRobinCounter(int accountId, string cloudGroupName);

        /// <summary>
        /// Failure count is reset by ResetCloudFailuresCounter.
        /// </summary>
        Task IncrementCloudFailuresCounter(BuildCloud cloud);
        Task ResetCloudFailuresCounter(int buildCloudId);

        /// <exception cref="BuildCloudProviderNotFoundException">Thrown when no service to manage build cloud provider could be constructed based on the provided cloud model.</exception>
        IBuildCloudService GetCloudService(BuildCloudConfigurationModel cloudModel);

        /// <summary>
        /// Returns the job assigned to a worker, if any.
        /// </summary>
        Task<string> CheckJobAssignedToWorker(string workerId);
        Task JobStarted(BuildCloudJob cloudJob);

        /// <summary>
        /// Name of the lock guarding changes to an account's clouds.
        /// </summary>
        string GetAccountCloudsMutex(int accountId);

        Task<string> GetImageBuilderMetadata();

        /// <summary>
        /// Probes whether the cloud can take one more job, counting its running jobs and the
        /// worker slots reserved for it ("worker:{accountId}:{slot}") whose jobs are still queued.
        /// </summary>
        BuildCloudDistributedLimits GetDistributedLimitsConcurrent(int accountId, int buildCloudId);
        /// <summary>
        /// Clouds of the name or group that can run the OS and have at least minFreeWorkers free,
        /// in the order the group's distribution strategy gives.
        /// </summary>
        IList<BuildCloudConfigurationModel> GetListByGroupOrName(int accountId, string cloudOrGroupName, string osName, int minFreeWorkers);
        /// <summary>
        /// False when the account has no enabled cloud left, e.g. after its clouds were deleted.
        /// </summary>
        bool ValidateWorkerId(int accountId);
    }
}
