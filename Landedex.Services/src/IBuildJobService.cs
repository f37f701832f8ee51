/*
 * Contract for build job data: turning job entities and their compilation messages, tests and
 * artifacts into models, loading jobs, and appending messages, tests, artifacts and log events.
 * Read methods take a loaded BuildJob entity, while write methods take only the job id string.
 * FinishJob closes out a job.
 */
using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Services;

public interface IBuildJobService
{
    BuildJobModel ToListModel(BuildJob job);
    Task<BuildJobModel> ToModel(BuildJob job);

    BuildJobCompilationMessageModel ToModel(BuildJobCompilationMessage message);
    BuildJobTestModel ToModel(BuildJobTest test);
    ArtifactModel ToModel(Artifact artifact);

    BuildJob GetJob(string jobId);
    /// <summary>
    /// encrypted defaults to false, so callers that omit it get the default form of the
    /// configuration.
    /// </summary>
    Task<BuildConfigurationModel> GetBuildJobConfiguration(BuildJob job, bool encrypted = false);
    BuildJob GetJobWithProject(string jobId);

    Task<IList<ArtifactModel>> GetDownloadableArtifacts(BuildJob job, int leaseTimeoutMinutes);

    BuildJobCompilationMessagesModel GetCompilationMessages(BuildJob job);
    BuildJobCompilationMessagesModel GetCompilationMessageCounters(BuildJob job);
    Task AddMessage(string jobId, JobMessageModel messagesData);
    Task AddCompilationMessage(string jobId, BuildJobCompilationMessageModel messagesData);

    Task<BuildJobTestsModel> GetTests(BuildJob job);
    Task<BuildJobTestsModel> GetTestCounters(BuildJob job);
    Task AddTests(string jobId, BuildJobTestModel[] testsData);
    Task UpdateTests(string jobId, BuildJobTestModel[] testsData);

    bool ArtifactExists(BuildJob job, string artifactFileName);
    BuildJobArtifactsModel GetArtifactCounters(BuildJob job);
    Task<ArtifactContentsModel> GetArtifactContents(BuildJob job, string artifactFileName, bool asStream);
    Task<ArtifactContentsModel> GetArtifactContents(BuildJob job, string artifactFileName, string token, bool asStream);
    /// <summary>
    /// AddArtifact returns a string, and UpdateArtifact later takes the same job id and file name
    /// along with a size, so the two calls are matched by job and file name.
    /// </summary>
    Task<string> AddArtifact(string jobId, string fileName, string name, string type, long size);
    Task<Artifact> UpdateArtifact(string jobId, string fileName, long size);
    Task PublishNuGetPackage(string jobId, string artifactFilename);
    Task PushLogEventsBatch(string jobId, string[] serializedEvents);

    Task FinishJob(BuildJob job);
}
