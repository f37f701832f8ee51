/*
 * Provider contract: Deploy takes a console, the context, string settings and a cancellation
 * token, and returns a Task.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Landedex.Deploy
{
    public interface IDeploymentProvider
    {
        Task Deploy(IDeploymentConsole console, IDeploymentContext context, IDictionary<string, string> providerSettings, CancellationToken cancellationToken);
    }
}
