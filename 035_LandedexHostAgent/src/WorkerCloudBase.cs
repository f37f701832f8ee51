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

        /// <summary>
        /// Removes only the stored configuration, so the cloud is no longer listed by the host;
        /// its workers remove their own metadata as they terminate.
        /// </summary>
        protected void DeleteConfig(BuildCloudConfigurationModel cloudConfig)
        {
            using (var subKey = Registry.LocalMachine.OpenSubKey(string.Format(@"{0}\{1}", AppHost.HOST_CLOUDS_REGISTRY_KEYS, cloudConfig.BuildCloudId), true))
            {
                if (subKey != null)
                {
                    subKey.DeleteValue("Configuration", false);
                }
            }
        }

        /// <summary>
        /// The cloud type's settings from the untyped CloudSettings; null when absent or of another shape.
        /// </summary>
        protected static T GetCloudSettings<T>(BuildCloudConfigurationModel cloudConfig) where T : class
        {
            try
            {
                return JsonUtility.Deserialize<T>(JsonUtility.Serialize(cloudConfig.Settings.CloudSettings, false));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Seconds a started worker waits for its job to start: the cloud's JobStartTimeoutSeconds, 180
        /// when not set.
        /// </summary>
        protected static int GetJobStartTimeout(BuildCloudConfigurationModel cloudConfig)
        {
            return cloudConfig.JobStartTimeoutSeconds ?? 180;
        }

        protected static string GetWorkerName(BuildCloudConfigurationModel cloudConfig, int index)
        {
            return string.Format("{0}-{1}", cloudConfig.Name, index + 1);
        }
    }
}
