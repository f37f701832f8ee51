using System.Collections.Generic;
using System.Linq;
using Landedex.Models;
using Microsoft.Win32;

namespace Landedex.HostAgent
{
    /// <summary>
    /// The pool of one cloud's workers, WorkersCapacity of them, each of the cloud type's own worker.
    /// </summary>
    public abstract class WorkerCloudBase<TWorker> where TWorker : IWorker
    {
        protected readonly List<TWorker> workers = new List<TWorker>();

        public BuildCloudConfigurationModel Configuration { get; protected set; }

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
        /// Saves the configuration, brings the workers to WorkersCapacity (extra ones are deleted)
        /// and starts them; workers already running go on.
        /// </summary>
        public void Start()
        {
            SaveConfig(Configuration);

            lock (workers)
            {
                AddWorkers();
                while (workers.Count > Configuration.WorkersCapacity)
                {
                    workers[workers.Count - 1].Delete();
                    workers.RemoveAt(workers.Count - 1);
                }

                foreach (var worker in workers)
                {
                    worker.Start();
                }
            }
        }

        public void Delete()
        {
            lock (workers)
            {
                // a cloud known only from the registry has no workers yet
                AddWorkers();
                foreach (var worker in workers)
                {
                    worker.Delete();
                }

                workers.Clear();
            }

            DeleteConfig(Configuration);
        }

        public int GetAvailableWorkers()
        {
            lock (workers)
            {
                return workers.Count(w => w.IsReady());
            }
        }

        /// <summary>
        /// Reserves the first Ready worker for the job being assigned and returns its id, or null.
        /// </summary>
        public string GetNextAvailableWorker()
        {
            lock (workers)
            {
                var worker = workers.FirstOrDefault(w => w.IsReady());
                if (worker == null)
                {
                    return null;
                }

                return worker.Reserve();
            }
        }

        /// <summary>
        /// Seconds a started worker waits for its job to start: the cloud's JobStartTimeoutSeconds, 180
        /// when not set.
        /// </summary>
        public int GetJobStartTimeout()
        {
            return Configuration.JobStartTimeoutSeconds ?? 180;
        }

        /// <summary>
        /// The cloud's worker number index (from 0), not yet started.
        /// </summary>
        protected abstract TWorker CreateWorker(int index);

        private void AddWorkers()
        {
            for (var i = workers.Count; i < Configuration.WorkersCapacity; i++)
            {
                workers.Add(CreateWorker(i));
            }
        }

        protected static string GetWorkerName(BuildCloudConfigurationModel cloudConfig, int index)
        {
            return string.Format("{0}-{1}", cloudConfig.Name, index + 1);
        }
    }
}
