/*
 * Names of the settings read through IApplicationSettings.GetSetting. The host reads the URL,
 * access key and job timeout. AgentDeploymentProvider uses literal strings equal to
 * DeploymentGroup, EnableDeployScripts, DeleteDownloadedArtifacts and PowerShellExecutionPolicy.
 */
namespace Landedex.DeploymentAgent
{
    public class Setting
    {
        public const string ApplicationUrl = "ApplicationUrl";
        public const string EnvironmentAccessKey = "EnvironmentAccessKey";
        public const string DeploymentGroup = "DeploymentGroup";
        public const string EnableDeployScripts = "EnableDeployScripts";
        public const string DeleteDownloadedArtifacts = "DeleteDownloadedArtifacts";
        public const string PowerShellExecutionPolicy = "PowerShellExecutionPolicy";

        /// <summary>
        /// Whole minutes, parsed as an integer; the host defaults to 20.
        /// </summary>
        public const string DeploymentJobTimeout = "DeploymentJobTimeout";

        public const string ProxyUri = "ProxyUri";
        public const string ProxyUseDefaultCredentials = "ProxyUseDefaultCredentials";
        public const string ProxyUsername = "ProxyUsername";
        public const string ProxyPassword = "ProxyPassword";
    }
}
