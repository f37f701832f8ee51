/*
 * Reads agent settings from a fixed key under HKEY_LOCAL_MACHINE and builds the outbound web proxy
 * from them. GetWebProxy reads every value through GetSetting, so a missing key makes it throw
 * too.
 */
using System;
using System.Net;
using Microsoft.Win32;

namespace Landedex.DeploymentAgent.Service
{
    public class ApplicationSettings : IApplicationSettings
    {
        private const string AgentRegistryKey = @"SOFTWARE\Landedex\DeploymentAgent\";

        public string GetSetting(string settingName)
        {
            var key = Registry.LocalMachine.OpenSubKey(AgentRegistryKey, writable: false);
            
            if (key == null)
            {
                throw new InvalidOperationException(string.Format("Registry key 'HKEY_LOCAL_MACHINE\\{0}' with Landedex Deployment Agent settings not found.", AgentRegistryKey));
            }
            
            // A missing value gives null, not an error. Non-string values such as DWORDs come back
            // through ToString.
            var result = key.GetValue(settingName);
            
            if (result == null)
            {
                return null;
            }

            return result.ToString();
        }
        
        public IWebProxy GetWebProxy()
        {
            var proxyUri = GetSetting("ProxyUri");

            // A null or empty ProxyUri returns null before any credential setting is read.
            if (string.IsNullOrEmpty(proxyUri))
            {
                return null;
            }

            var result = new WebProxy(proxyUri);

            // Any letter case of true enables default credentials, and it overrides a username and
            // password. Those are used only when both are non-empty, so a username alone leaves
            // the proxy without credentials.
            var proxyUseDefaultCredentials = "true".Equals(GetSetting("ProxyUseDefaultCredentials"), StringComparison.OrdinalIgnoreCase);
            var proxyUsername = GetSetting("ProxyUsername");
            var proxyPassword = GetSetting("ProxyPassword");

            if (proxyUseDefaultCredentials)
            {
                result.UseDefaultCredentials = true;
            }
            else if (!string.IsNullOrEmpty(proxyUsername) && !string.IsNullOrEmpty(proxyPassword))
            {
                result.Credentials = new NetworkCredential(proxyUsername, proxyPassword);
            }

            return result;
        }
    }
}
