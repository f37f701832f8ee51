/*
 * Client contract for the job hub. Connect takes a callback that receives a BuildJobContextModel,
 * the same model IBuildContext.Load accepts. The per-job methods then take that job's id. Most
 * calls return tasks, but AddTests and UpdateTests return void, so TestsController cannot await
 * them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Landedex.BuildAgent.Api;
using Landedex.Models;

namespace Landedex.BuildAgent
{
    public interface IBuildJobHubClient
    {
        Task Connect(Action<BuildJobContextModel> startBuild, string[] args);
        void Disconnect();
        Task UpdateBuildDetails(string jobId, Models.UpdateBuildDetailsRequest request);
        Task RunJob(string jobId);
        Task CompleteJob(string jobId, string status);
        Task<bool> StartEnvironmentDeployment(string jobId, string environmentName, DeploymentSettingsModel settings);        
        Task AddMessage(string jobId, string message, string category, string details);
        Task AddCompilationMessage(string jobId, string message, string category, string details, string fileName,
            int? line, int? column, string projectName, string projectFileName);
        void AddTests(string jobId, AddTestRequest[] tests);
        void UpdateTests(string jobId, UpdateTestRequest[] tests);
        /// <summary>
        /// Returns the upload URL; ArtifactsController rewrites its host only when the context's
        /// storage type is "FileSystem".
        /// </summary>
        Task<string> AddArtifact(string jobId, string fileName, string name, string type, string storageType, long size);
        Task UpdateArtifact(string jobId, string fileName, long size);
        Task<IList<ArtifactModel>> GetDownloadableArtifacts(string jobId, int leaseMinutes);
        Task<IList<BuildCacheItem>> GetBuildCacheItems(string jobId);
        Task<string> GetBuildCacheItemUploadUrl(string jobId, BuildCacheItem buildCacheItem);
        Task WaitCommandsBufferIsFlushed();
    }    
}
