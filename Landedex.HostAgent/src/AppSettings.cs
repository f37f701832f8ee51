using System;
using Microsoft.Win32;

namespace Landedex.HostAgent
{
    /// <summary>
    /// Host agent settings, read from values under HKLM\SOFTWARE\Landedex\Host Agent, the key
    /// whose Clouds subkey holds the clouds.
    /// </summary>
    public static class AppSettings
    {
        private const string HostAgentRegistryKey = @"SOFTWARE\Landedex\Host Agent";

        public static string LandeDexUrl
        {
            get { return GetSetting("LandeDexUrl"); }
        }

        public static string AuthorizationToken
        {
            get { return GetSetting("AuthorizationToken"); }
        }

        /// <summary>
        /// "true" (any case) makes workers hand jobs to AppHost's simulated build worker instead of
        /// starting a build agent.
        /// </summary>
        public static bool SimulationMode
        {
            get { return "true".Equals(GetSetting("SimulationMode"), StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Seconds a worker stays in Maintenance before it is recreated; 0 when not set or not a number.
        /// </summary>
        public static int MaintenanceBackoffTimeout
        {
            get
            {
                int.TryParse(GetSetting("MaintenanceBackoffTimeout"), out var result);
                return result;
            }
        }

        private static string GetSetting(string settingName)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(HostAgentRegistryKey, false))
            {
                if (key == null)
                {
                    throw new InvalidOperationException(string.Format("Registry key 'HKEY_LOCAL_MACHINE\\{0}' with Landedex Host Agent settings not found.", HostAgentRegistryKey));
                }

                var result = key.GetValue(settingName);
                return result != null ? result.ToString() : null;
            }
        }
    }
}
