/*
 * Contract for deployment jobs: converting them to models, looking them up by id, creating them,
 * and appending a categorized message that is returned as a model.
 */
using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Services;

public interface IDeploymentJobService
{
    DeploymentJobModel ToListModel(DeploymentJob job);
    DeploymentJobModel ToModel(DeploymentJob job);
    
    DeploymentJob GetJob(string jobId);
    Task<DeploymentJob> CreateJob();
    Task<JobMessageModel> AddMessage(string jobId, string category, string message, string details);
}
