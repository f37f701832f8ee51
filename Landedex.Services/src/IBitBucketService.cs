using Landedex.Entities;
using Landedex.Models;
using System.Threading.Tasks;

namespace Landedex.Services
{
    /// <summary>
    /// Bitbucket authorization storage and API creation per account.
    /// </summary>
    public interface IBitBucketService
    {
        /// <exception cref="BitBucketConfigurationException">Thrown when configuration failed.</exception>
        Task<BitBucketAuthorization> GetAuthorization(Account account);

        /// <exception cref="BitBucketConfigurationException">Thrown when configuration failed.</exception>
        void UpdateAuthorization(Account account, UpdateBitBucketAuthorizationRequest request);
        /// <exception cref="BitBucketConfigurationException">Thrown when configuration failed.</exception>
        void UpdateAuthorization(Account account, string requestTokenSecret, string token, string tokenSecret);
        /// <exception cref="BitBucketConfigurationException">Thrown when configuration failed.</exception>
        void UpdateAuthorization(Account account, string authToken, int expiresIn, string refreshToken);

        /// <exception cref="BitBucketConfigurationException">Thrown when configuration failed.</exception>
        Task<IBitBucketApi> GetApi(Account account);
    }
}
