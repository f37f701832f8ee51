using Landedex.Models;
using Microsoft.Win32;

namespace Landedex.HostAgent
{
    public abstract class WorkerCloudBase
    {
        /// <summary>
        /// Writes the cloud's settings as JSON under its own registry key, keyed by BuildCloudId.
        /// Returns true only when the key had to be created; an existing key is overwritten and
        /// returns false.
        /// </summary>
        protected bool SaveConfig(BuildCloudConfigurationModel cloudConfig)
        {
            var result = false;
            var regKeyName = string.Format(@"{0}\{1}", @"SOFTWARE\Landedex\Host Agent\Clouds", cloudConfig.BuildCloudId);
            
            RegistryKey subKey = null;

            try
            {
                subKey = Registry.LocalMachine.OpenSubKey(regKeyName, true);
                if (subKey == null)
                {
                    subKey = Registry.LocalMachine.CreateSubKey(regKeyName);
                    result = true;
                }

                subKey.SetValue("Configuration", JsonUtility.Serialize(cloudConfig));
            }
            finally
            {
                subKey.Dispose();
            }

            return result;
        }
    }
}
