/*
 * Deletes builds, build jobs and deployments together with their dependent records, stored files
 * and NuGet feed packages. The work cascades: DeleteBuild calls DeleteBuildJob for each job,
 * DeleteBuildJob calls DeleteDeployment for each deployment and DeleteJob for its own job, and
 * DeleteDeployment calls DeleteJob for each deployment job. Child records are passed to their
 * repositories before their parents. The save flag is passed down unchanged, and when it is true
 * the unit of work is committed right after each deletion. When it is false, nothing is committed
 * and the caller must commit. Most storage and feed failures are caught and traced so that record
 * deletion can go on.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Repositories;

namespace Landedex.Services
{
    public class DeletionService : IDeletionService
    {
        private IArtifactStorageConfigurationService artifactStorageConfigurationService;
        private IArtifactRepository artifactRepository;
        private IJobService jobService;
        private IJobMessageRepository jobMessageRepository;
        private IDeploymentRepository deploymentRepository;
        private IDeploymentJobRepository deploymentJobRepository;
        private IDeploymentSettingsRepository deploymentSettingsRepository;
        private IBuildRepository buildRepository;
        private IBuildJobRepository buildJobRepository;
        private IBuildJobPerformanceCounterRepository buildJobPerformanceCounterRepository;
        private IBuildJobTestRepository buildJobTestRepository;
        private IBuildJobCompilationMessageRepository buildJobCompilationMessageRepository;
        private IJobDetailsStorageServiceFactory jobDetailsStorageServiceFactory;
        private INuGetServiceV2 nugetService;
        private IAccountQuotasService accountQuotasService;
        private IUnitOfWork unitOfWork;

        public DeletionService(IArtifactStorageConfigurationService artifactStorageConfigurationService, IArtifactRepository artifactRepository, IJobService jobService, IDeploymentRepository deploymentRepository, 
                IDeploymentSettingsRepository deploymentSettingsRepository, IDeploymentJobRepository deploymentJobRepository, IJobMessageRepository jobMessageRepository, 
                IBuildRepository buildRepository, IBuildJobRepository buildJobRepository, IBuildJobTestRepository buildJobTestRepository, IBuildJobCompilationMessageRepository buildJobCompilationMessageRepository, IBuildJobPerformanceCounterRepository buildJobPerformanceCounterRepository,
                IJobDetailsStorageServiceFactory jobDetailsStorageServiceFactory, INuGetServiceV2 nugetService, IAccountQuotasService accountQuotasService, IUnitOfWork unitOfWork)
        {
            this.artifactStorageConfigurationService = artifactStorageConfigurationService;
            this.artifactRepository = artifactRepository;
            this.jobService = jobService;
            this.deploymentRepository = deploymentRepository;
            this.jobMessageRepository = jobMessageRepository;
            this.deploymentJobRepository = deploymentJobRepository;
            this.unitOfWork = unitOfWork;
            this.deploymentSettingsRepository = deploymentSettingsRepository;
            this.buildRepository = buildRepository;
            this.buildJobRepository = buildJobRepository;
            this.buildJobTestRepository = buildJobTestRepository;
            this.buildJobCompilationMessageRepository = buildJobCompilationMessageRepository;
            this.buildJobPerformanceCounterRepository = buildJobPerformanceCounterRepository;
            this.jobDetailsStorageServiceFactory = jobDetailsStorageServiceFactory;
            this.nugetService = nugetService;
            this.accountQuotasService = accountQuotasService;
        }

        /// <summary>
        /// Each build job, with everything under it, is deleted before the build record. The save
        /// flag is passed on to every nested deletion.
        /// </summary>
        public async Task DeleteBuild(Build build, bool save)
        {
            Trace.TraceInformation("[Delete build {0}] Started.", build.BuildId);

            // Loops over a copied list so that deletions made during the loop do not change the
            // sequence being enumerated.
            foreach (var buildJob in build.Jobs.ToList())
            {
                await DeleteBuildJob(buildJob, save);
            }

            Trace.TraceInformation("[Delete build {0}] Delete build record.", build.BuildId);
            buildRepository.Delete(build);
            if (save)
                Save();

            Trace.TraceInformation("[Delete build {0}] Build deleted.", build.BuildId);
        }

        /// <summary>
        /// Order matters. Artifacts and their feed packages go first, then the job configuration,
        /// performance counters, compilation messages and tests, then deployments and the
        /// underlying job, and the build job record last.
        /// </summary>
        public async Task DeleteBuildJob(BuildJob job, bool save)
        {
            Trace.TraceInformation("[Delete build job {0}] Started.", job.JobId);

            // Artifacts are read from the job's own storage when ArtifactStorageId is set,
            // otherwise from the system storage.
            var artifactStorageService = job.ArtifactStorageId.HasValue ? artifactStorageConfigurationService.GetStorageService(job.ArtifactStorageId) : artifactStorageConfigurationService.GetSystemStorageService();

            foreach (var artifact in job.Artifacts.ToList())
            {
                // Any exception for one artifact, including a failed NuGet package deletion, is
                // traced as a warning and the loop moves on to the next artifact. In that case the
                // artifact's record is not deleted.
                try
                {
                    if (artifact.NuGetPackages.Count > 0)
                    {
                        foreach (var nugetPackage in artifact.NuGetPackages.ToList())
                        {
                            foreach (var nugetFeedPackage in nugetPackage.Feeds.ToList())
                            {
                                // A package published to several feeds is removed from each of
                                // them.
                                await nugetService.DeletePackage(nugetFeedPackage.NuGetFeed, nugetFeedPackage.NuGetPackage);
                            }
                        }
                    }

                    var artifactPath = artifactStorageService.Combine(job.ArtifactsStoragePath, artifact.FileName);
                    try
                    {
                        Trace.TraceInformation("[Delete build job {0}] Delete artifact {1}.", job.JobId, artifactPath);
                        // This inner try lets the artifact record below be deleted even when the
                        // file deletion fails.
                        await artifactStorageService.DeleteFile(artifactPath);

                        // The account's artifact storage size is reduced by the artifact's size,
                        // for example by 2048 for a 2048-byte file. This runs only after
                        // DeleteFile succeeded, and only when a size was recorded.
                        if (artifact.Size != null)
                            await accountQuotasService.UpdateArtifactStorageSize(job.Build.Project.AccountId, -artifact.Size.Value);
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError("Error deleting artifact {0}: {1}", artifactPath, ex.Message);
                    }

                    artifactRepository.Delete(artifact);
                    if (save)
                        Save();
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning("[Delete build job {0}] Error deleting artifact file: {1}", job.JobId, ex.ToString());
                }
            }

            // A failure here is traced and does not stop the rest of the deletion.
            try
            {
                await jobService.DeleteJobConfiguration(job.Job);
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Error deleting job configuration {0}: {1}", job.JobId, ex.Message);
            }

            if (job.PerformanceCounters != null)
            {
                Trace.TraceInformation("[Delete build job {0}] Delete job performance counters.", job.JobId);
                buildJobPerformanceCounterRepository.Delete(job.PerformanceCounters);
                if (save)
                    Save();
            }

            Trace.TraceInformation("[Delete build job {0}] Delete compilation messages.", job.JobId);
            // These detail-storage calls are not wrapped in try/catch, so an exception here
            // propagates and leaves the later steps undone. They are also not tied to the save
            // flag.
            var jobDetailsStorageService = jobDetailsStorageServiceFactory.GetService(job.Job);
            jobDetailsStorageService.DeleteCompilationMessages(job.JobId);

            Trace.TraceInformation("[Delete build job {0}] Delete tests.", job.JobId);
            jobDetailsStorageService.DeleteTests(job.JobId);

            Trace.TraceInformation("[Delete build job {0}] Delete deployments.", job.JobId);
            // Deployments are deleted before the build job's own job and record.
            foreach (var deployment in job.Deployments.ToList())
            {
                await DeleteDeployment(deployment, save);
            }

            // Removes the job's console and log files and its messages. It does not delete a job
            // record through a repository.
            await DeleteJob(job.Job, save);

            Trace.TraceInformation("[Delete build job {0}] Delete build job record.", job.JobId);
            buildJobRepository.Delete(job);
            if (save)
                Save();

            Trace.TraceInformation("[Delete build job {0}] Build job deleted.", job.JobId);
        }

        /// <summary>
        /// Deletes the deployment's settings, then each deployment job's files and messages
        /// together with its record, and the deployment record last.
        /// </summary>
        public async Task DeleteDeployment(Deployment deployment, bool save)
        {
            Trace.TraceInformation("[Delete deployment {0}] Started.", deployment.DeploymentId);

            if (deployment.Settings != null)
            {
                deploymentSettingsRepository.Delete(deployment.Settings);
                if (save)
                    Save();
            }

            // The copied list is used both for iteration and for the later check on whether any
            // deployment jobs existed.
            var deploymentJobs = deployment.Jobs.ToList();
            foreach (var deploymentJob in deploymentJobs)
            {
                await DeleteJob(deploymentJob.Job, save);

                deploymentJobRepository.Delete(deploymentJob);
            }

            // All deployment job records are committed together, and only if there were any.
            if (deploymentJobs.Any() && save)
                Save();

            deploymentRepository.Delete(deployment);
            if (save)
                Save();

            Trace.TraceInformation("[Delete deployment {0}] Finished.", deployment.DeploymentId);
        }

        /// <summary>
        /// Files are read from the system storage service only, unlike build job artifacts, which
        /// may use a job-specific storage.
        /// </summary>
        private async Task DeleteJob(Job job, bool save)
        {
            Trace.TraceInformation("[Delete job {0}] Started.", job.JobId);

            var artifactStorageService = artifactStorageConfigurationService.GetSystemStorageService();

            try
            {
                // Empty or null file names are skipped. A failed deletion of one file is traced
                // and does not prevent an attempt on the other file.
                if (!string.IsNullOrEmpty(job.ConsoleFileName))
                {
                    await artifactStorageService.DeleteFile(job.ConsoleFileName);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Error deleting build console file {0}: {1}", job.ConsoleFileName, ex.Message);
            }

            try
            {
                if (!string.IsNullOrEmpty(job.LogFileName))
                {
                    await artifactStorageService.DeleteFile(job.LogFileName);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Error deleting build log file {0}: {1}", job.LogFileName, ex.Message);
            }

            // The message deletion is not inside a try, so its exceptions reach the caller.
            var jobDetailsStorageService = jobDetailsStorageServiceFactory.GetService(job);
            jobDetailsStorageService.DeleteMessages(job.JobId);

            Trace.TraceInformation("[Delete job {0}] Finished.", job.JobId);
        }

        /// <summary>
        /// Commits all pending repository changes through the shared unit of work, not just the
        /// most recent deletion.
        /// </summary>
        private void Save()
        {
            unitOfWork.Commit();
        }
    }
}
