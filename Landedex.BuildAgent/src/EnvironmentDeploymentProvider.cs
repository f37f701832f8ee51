/*
 * Deploys by asking the server to run a deployment to a named environment. The build's environment
 * variables are copied into the settings. Every provider setting other than name then overrides a
 * variable with the same name, compared ignoring case, or is appended. A false result from the hub
 * call becomes an exception.
 */
using Landedex.Deploy;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Landedex.BuildAgent
{
    public class EnvironmentDeploymentProvider : DeploymentProviderBase, IDeploymentProvider
    {
        private IBuildContext context;
        private IBuildJobHubClient jobHubClient;

        public EnvironmentDeploymentProvider(IBuildContext context, IBuildJobHubClient jobHubClient)
        {
            this.context = context;
            this.jobHubClient = jobHubClient;
        }

        /// <summary>
        /// Inside this method, context is the deployment context parameter, not the field.
        /// </summary>
        public async Task Deploy(IDeploymentConsole console, IDeploymentContext context, IDictionary<string, string> providerSettings, CancellationToken cancellationToken)
        {
            var name = GetMandatorySetting(providerSettings, "name");

            console.WriteLine(string.Format("Started deployment to {0} environment", name), ConsoleColor.Green);

            var settings = new Landedex.Models.DeploymentSettingsModel();

            foreach (var ev in context.EnvironmentVariables)
            {
                settings.EnvironmentVariables.Add(new Landedex.Models.SimpleVariable { Name = ev.Key, Value = ev.Value });
            }
            // Example: variables A=1 with settings name=prod, a=2, B=3 give A=2 and B=3, and the
            // existing variable keeps its spelling A.
            foreach (var prot in providerSettings.Where(s => !string.Equals(s.Key, "name", StringComparison.OrdinalIgnoreCase)))
            {
                var ev = settings.EnvironmentVariables.SingleOrDefault(ev2 => string.Equals(ev2.Name, prot.Key, StringComparison.OrdinalIgnoreCase));
                if (ev != null)
                {
                    ev.Value = prot.Value;
                }
                else
                {
                    settings.EnvironmentVariables.Add(new Landedex.Models.SimpleVariable { Name = prot.Key, Value = prot.Value });
                }
            }

            if (!await jobHubClient.StartEnvironmentDeployment(context.JobId, name, settings))
            {
                throw new InvalidOperationException(string.Format("Environment \"{0}\" name not found or access denied.", name));
            }
        }
    }
}
