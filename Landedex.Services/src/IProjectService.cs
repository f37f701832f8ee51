/*
 * Manages projects: it turns entities into models at several levels of detail, queries the
 * projects visible to a security context, and looks projects up by id, slug, webhook, badge or
 * repository. It also lists repositories per provider, creates and updates projects, and deletes
 * projects and their build cache. Queries come in two forms: IQueryable over entities, and
 * StoredProc variants that return models. The paged StoredProc form returns ProjectsPagedResults,
 * while the IQueryable form reports totalPages through an out parameter.
 */
using Landedex.Entities;
using Landedex.Models;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Landedex.Services;

public interface IProjectService
{
    ProjectModel ToLookupModel(Project project);
    ProjectModel ToListModel(Project project);
    ProjectModel ToBriefModel(Project project);
    ProjectModel ToSettingsModel(Project project, bool decrypt = true);
    IQueryable<Project> GetProjects(ISecurityContext securityContext);
    IQueryable<Project> GetEnvironmentProjects(ISecurityContext securityContext, int environmentId);
    /// <summary>
    /// pageSize is nullable, and totalPages is set through the out parameter alongside the returned
    /// query.
    /// </summary>
    IQueryable<Project> GetProjectsPaged(ISecurityContext securityContext, User user, string filterByName, string filterByTag, int pageIndex, int? pageSize, out int totalPages);
    IList<string> GetProjectTags(ISecurityContext securityContext);
    IList<ProjectModel> GetProjectsStoredProc(ISecurityContext securityContext);
    ProjectsPagedResults GetProjectsPagedStoredProc(ISecurityContext securityContext, User user, string filterByName, string filterByTag, int pageIndex, int? pageSize);
    IList<ProjectModel> GetEnvironmentProjectsStoredProc(ISecurityContext securityContext, int environmentId);

    Project GetProject(int projectId);
    Project GetProject(string accountName, string projectSlug);
    SecurityDescriptorModel GetSecurityDescriptor(Account account, IEnumerable<IAccessRight> accessRights);
    Project GetProjectByWebHook(string webhookId);
    Project GetProjectByStatusBadgeId(string statusBadgeId);
    Project GetPublicProjectByRepositoryName(string repositoryType, string repositoryName);
    IEnumerable<Project> GetGitHubAppProjectsByRepositoryName(string repositoryName);

    ProjectRetentionPolicyModel GetProjectRetentionPolicy(Project project);
    Task<IList<VcsRepositoryGroup>> GetRepositories(Account account, string provider);
    Task<IList<VcsRepository>> GetChildRepositories(Account account, string provider, string parentRepositoryName);

    /// <summary>
    /// Repository credentials are passed as separate strings for the authentication kind, username
    /// and password.
    /// </summary>
    Task<Project> AddProject(Account account, string repositoryType, string repositoryName, string projectName, string repositoryAuthentication, string repositoryUsername, string repositoryPassword);
    Task<Project> UpdateProject(Project project, UpdateProjectRequest update);
    Task<Project> UpdateProjectYamlSettings(Project project, string yaml);
    Task<Project> UpdateProjectEnvironmentVariables(Project project, IList<SecurableVariable> variables);
    Task<Project> UpdateProjectBuildNumber(Project project, int nextBuildNumber);
    void UpdateProjectRetentionPolicy(Project project, UpdateProjectRetentionPolicyRequest request);
    /// <summary>
    /// Takes a project id and a schedule correlation id rather than the Project entity.
    /// </summary>
    Task StartScheduledBuild(int projectId, string scheduleCorrelationId);

    Task DeleteProjectBuildCache(Project project);
    /// <summary>
    /// Each Internal variant takes a project id, while DeleteProjectBuildCache and DeleteProject
    /// take the entity.
    /// </summary>
    Task DeleteProjectBuildCacheInternal(int projectId);
    Task DeleteProject(Project project);
    Task DeleteProjectInternal(int projectId);
}
