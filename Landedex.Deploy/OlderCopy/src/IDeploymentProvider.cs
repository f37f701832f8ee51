using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Landedex.Deploy
{
    /// <summary>
    /// Represent a custom deployment provider.
    /// </summary>
    public interface IDeploymentProvider
    {
        /// <summary>
        /// Deploy your stuff.
        /// </summary>
        Task Deploy(IDeploymentContext context, IDictionary<string, string> providerSettings, CancellationToken cancellationToken);
    }
}
