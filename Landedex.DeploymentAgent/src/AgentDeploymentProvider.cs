/*
 * Adapts the shared deployment provider to agent settings read through IApplicationSettings:
 * deployment-group filtering, deploy-script and artifact-cleanup switches, web proxy and
 * PowerShell execution policy. Each value is read on every access, so settings changes take effect
 * on the next deployment.
 */
using System;
using System.Net;
using Landedex.Deploy.Applications;

namespace Landedex.DeploymentAgent
{
    public class AgentDeploymentProvider : ApplicationDeploymentProvider
    {
        private IApplicationSettings appSettings;

        public AgentDeploymentProvider(IApplicationSettings appSettings)
        {
            this.appSettings = appSettings;
        }

        /// <summary>
        /// Deploys when either the agent's DeploymentGroup or the application's Group is empty, or
        /// when they match ignoring case: "Web" with "web" deploys, "Web" with "Db" does not.
        /// </summary>
        protected override bool ShouldDeploy(DeployableApplication application)
        {
            var deploymentGroup = appSettings.GetSetting("DeploymentGroup");
            return string.IsNullOrEmpty(deploymentGroup) || string.IsNullOrEmpty(application.Group) ||
                   string.Equals(deploymentGroup, application.Group, StringComparison.OrdinalIgnoreCase);
        }

        protected override bool EnableDeployScripts
        {
            get
            {
                var enableDeployScripts = true;
                var enableDeployScriptsSetting = appSettings.GetSetting("EnableDeployScripts");
                if (!string.IsNullOrEmpty(enableDeployScriptsSetting))
                {
                    // A non-empty value that is not a boolean, such as "yes", yields false,
                    // because TryParse writes false on failure.
                    bool.TryParse(enableDeployScriptsSetting, out enableDeployScripts);
                }
                return enableDeployScripts;
            }
        }

        protected override bool DeleteDownloadedArtifacts
        {
            get
            {
                var deleteDownloadedArtifacts = true;
                var deleteDownloadedArtifactsSetting = appSettings.GetSetting("DeleteDownloadedArtifacts");
                bool deleteDownloadedArtifactsValue;
                // Unlike EnableDeployScripts, an unparseable value keeps the default of true.
                if (!string.IsNullOrEmpty(deleteDownloadedArtifactsSetting) && bool.TryParse(deleteDownloadedArtifactsSetting, out deleteDownloadedArtifactsValue))
                {
                    deleteDownloadedArtifacts = deleteDownloadedArtifactsValue;
                }
                return deleteDownloadedArtifacts;
            }
        }

        protected override IWebProxy GetWebProxy()
        {
            return appSettings.GetWebProxy();
        }

        protected override string PowerShellExecutionPolicy
        {
            // Only a null setting falls back to "Unrestricted"; an empty string is returned as is.
            get { return appSettings.GetSetting("PowerShellExecutionPolicy") ?? "Unrestricted"; }
        }
    }
}
