using System.Collections.Generic;
using System.Linq;
using Landedex.HostAgent.BuildAgentProcess;
using Landedex.Models;

namespace Landedex.HostAgent
{
    /// <summary>
    /// "Process" cloud: WorkersCapacity workers on this machine, each starting a build agent
    /// process for the job it receives.
    /// </summary>
    public class BuildAgentProcessWorkerCloud : WorkerCloudBase, IWorkerCloud
    {
        private readonly List<Worker> workers = new List<Worker>();

        public BuildCloudConfigurationModel Configuration { get; private set; }

        public BuildCloudProcessSettings ProcessSettings { get; private set; }

        public void Configure(BuildCloudConfigurationModel config)
        {
            Configuration = config;
            ProcessSettings = GetCloudSettings<BuildCloudProcessSettings>(config) ?? new BuildCloudProcessSettings();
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
                return workers.Count(w => w.Metadata.Status == WorkerStatus.Ready);
            }
        }

        /// <summary>
        /// Reserves the first Ready worker for the job being assigned and returns its id, or null.
        /// </summary>
        public string GetNextAvailableWorker()
        {
            lock (workers)
            {
                var worker = workers.FirstOrDefault(w => w.Metadata.Status == WorkerStatus.Ready);
                if (worker == null)
                {
                    return null;
                }

                worker.Metadata.Status = WorkerStatus.Reserved;
                return worker.Metadata.WorkerId;
            }
        }

        public int GetJobStartTimeout()
        {
            return GetJobStartTimeout(Configuration);
        }

        private void AddWorkers()
        {
            for (var i = workers.Count; i < Configuration.WorkersCapacity; i++)
            {
                workers.Add(new Worker(this, GetWorkerName(Configuration, i)));
            }
        }
    }
}
