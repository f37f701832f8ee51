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
}
