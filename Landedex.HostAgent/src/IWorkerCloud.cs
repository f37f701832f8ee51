namespace Landedex.HostAgent
{
    /// <summary>
    /// A pool of workers for one build cloud, configured from a cloud model.
    /// </summary>
    public interface IWorkerCloud
    {
        void Configure(Models.BuildCloudConfigurationModel config);

        void Start();

        void Delete();

        int GetAvailableWorkers();

        string GetNextAvailableWorker();
    }

    /// <summary>
    /// One worker of a cloud's pool, whatever the cloud type.
    /// </summary>
    public interface IWorker
    {
        void Start();

        void Delete();

        bool IsReady();

        /// <summary>
        /// Marks the worker Reserved for the job being assigned and returns its worker id.
        /// </summary>
        string Reserve();
    }
}
