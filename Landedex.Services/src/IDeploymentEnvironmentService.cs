/*
 * Contract for deployment environments: converting them to models, listing them under a security
 * context, looking them up by id, name or access key, and adding, updating and deleting them.
 * Listing comes in two families, entity-returning methods and StoredProc variants.
 */
using Landedex.Entities;
using Landedex.Models;
using ISecurityContext = Landedex.Services.ISecurityContext;

namespace Landedex.Services;

public interface IDeploymentEnvironmentService
{
    DeploymentEnvironmentModel ToListModel(DeploymentEnvironment entity);
    DeploymentEnvironmentModel ToModel(DeploymentEnvironment entity);

    string GetDeploymentEnvironmentUrl(DeploymentEnvironment environment);

    IList<string> GetEnvironmentTags(ISecurityContext securityContext);
    IList<DeploymentEnvironment> GetEnvironments(ISecurityContext securityContext);
    /// <summary>
    /// pageSize is nullable and totalPages comes back through an out parameter. The StoredProc
    /// variant below returns an EnvironmentsPagedResults object instead.
    /// </summary>
    IList<DeploymentEnvironment> GetEnvironmentsPaged(ISecurityContext securityContext, User user, string filterByName, string filterByTag, int pageIndex, int? pageSize, out int totalPages);
    IList<DeploymentEnvironmentModel> GetProjectEnvironments(ISecurityContext securityContext, int projectId);

    IList<DeploymentEnvironmentModel> GetEnvironmentsStoredProc(ISecurityContext securityContext);
    EnvironmentsPagedResults GetEnvironmentsPagedStoredProc(ISecurityContext securityContext, User user, string filterByName, string filterByTag, int pageIndex, int? pageSize);
    
    DeploymentEnvironment GetEnvironment(int environmentId);
    DeploymentEnvironment GetEnvironmentByName(Account account, string environmentName);
    DeploymentEnvironment GetEnvironmentByAccessKey(string accessKey);

    Task<DeploymentEnvironment> AddEnvironment(Account account, AddEnvironmentRequest request);
    Task<DeploymentEnvironment> UpdateEnvironment(DeploymentEnvironment environment, UpdateEnvironmentRequest update);
    Task DeleteEnvironment(DeploymentEnvironment environment);
    Task DeleteEnvironmentInternal(int environmentId);
}
