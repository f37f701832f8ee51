/*
 * Reads the agent's configuration anew on every property access, with nothing cached. Each value
 * comes from an environment variable with the LANDEDEX_BUILD_AGENT_WORKER_PROCESS_ prefix when
 * set, and otherwise from the HKLM registry key. Strings are returned as stored, while the flag
 * and the mode are parsed.
 */
using System;
using Microsoft.Win32;

namespace Landedex.BuildAgent
{
    public class ApplicationSettings : IApplicationSettings 
    {
        private const string AgentRegistryKey = @"SOFTWARE\Landedex\Build Agent\";

        public bool DoNotDeleteBuildFolderOnFinish 
        {
            get
            {
                var result = false;
                // Missing, empty or unparsable values leave result false; parsing accepts "true"
                // in any case.
                bool.TryParse((string)GetSetting("DoNotDeleteBuildFolderOnFinish"), out result);
                return result;
            }
        }

        public BuildAgentMode Mode 
        {
            get
            {
                var mode = (string)GetSetting("Mode");
                if (mode != null)
                {
                    // Matching ignores case, so "cloud" yields Cloud; an unknown name or an empty
                    // override string makes Enum.Parse throw ArgumentException.
                    return (BuildAgentMode)Enum.Parse(typeof(BuildAgentMode), mode, true);
                }

                // default value
                return BuildAgentMode.HyperV;
            }
        }

        public string LandeDexUrl
        {
            get
            {
                return (string)GetSetting("LandeDexUrl");
            }
        }

        public string WorkerId
        {
            get
            {
                return (string)GetSetting("WorkerId");
            }
        }

        public string ProjectBuildsDirectory
        {
            get
            {
                return (string)GetSetting("ProjectBuildsDirectory");
            }
        }

        /// <summary>
        /// An environment variable named LANDEDEX_BUILD_AGENT_WORKER_PROCESS_&lt;name&gt; overrides
        /// the registry value, even when it is empty. The registry key must exist unless every
        /// setting that is read is overridden.
        /// </summary>
        private object GetSetting(string settingName)
        {
            var value = Environment.GetEnvironmentVariable("LANDEDEX_BUILD_AGENT_WORKER_PROCESS_" + settingName);
            if (value != null)
            {
                return value;
            }

            // Opened read-only and disposed after each lookup.
            using (var registryKey = Registry.LocalMachine.OpenSubKey(AgentRegistryKey))
            {
                if (registryKey == null)
                {
                    throw new InvalidOperationException(string.Format("Registry key 'HKEY_LOCAL_MACHINE\\{0}' with Landedex settings not found.", AgentRegistryKey));
                }

                // Null when the named value is absent, which the string properties pass straight
                // through.
                return registryKey.GetValue(settingName);
            }
        }
    }
}
