using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Services.Builds;
using Autofac;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using NuGet.Versioning;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;

namespace Landedex.Services
{
    public class ProjectService : IProjectService
    {
        public const int MAX_PROJECTS_PAGE_SIZE = 100;
        private IAccountService accountService;
        private IAccountQuotasService accountQuotasService;
        private IRoleService roleService;
        private INuGetServiceV2 nuGetService;
        private IBuildService buildService;
        private IApplicationSettings appSettings;
        private ISystemSettingsService systemSettings;
        private IQueueingService queueService;
        private IUnitOfWork unitOfWork;        
        private IProjectEvents projectEvents;
        private IProjectRepository projectRepository;
        private IProjectAccessRightRepository projectAccessRightRepository;
        private IDeploymentEnvironmentRepository environmentRepository;
        private IProjectTagRepository projectTagRepository;
        private IProjectDeployKeyRepository projectDeployKeyRepository;
        private IBuildConfigurationRepository buildConfigurationRepository;
        private IEncryptionService encryptionService;
        private IAccountEvents accountEvents;
        private ILifetimeScope scope;
        private IBuildCacheConfigurationService buildCacheConfigurationService;
        private IProjectUtilityService projectUtility;
        private IProjectRetentionPolicyRepository projectRetentionPolicyRepository;
        private IGitHubService gitHubService;
        private IEventLogService eventLog;
        private ICacheService cache;

        public ProjectService(
            IAccountService accountService, 
            IAccountQuotasService accountQuotasService, 
            IRoleService roleService,             
            IBuildService buildService,
            INuGetServiceV2 nuGetService,
            IApplicationSettings appSettings,
            ISystemSettingsService systemSettings,
            IQueueingService queueService,
            IProjectEvents projectEvents,
            IAccountEvents accountEvents,
            IUnitOfWork unitOfWork,
            IProjectRepository projectRepository,
            IProjectAccessRightRepository projectAccessRightRepository,
            IDeploymentEnvironmentRepository environmentRepository,
            IProjectTagRepository projectTagRepository,
            IProjectDeployKeyRepository projectDeployKeyRepository,
            IBuildConfigurationRepository buildConfigurationRepository,
            IEncryptionService encryptionService,
            ILifetimeScope scope,
            IBuildCacheConfigurationService buildCacheConfigurationService,
            IProjectUtilityService projectUtility,
            IProjectRetentionPolicyRepository projectRetentionPolicyRepository,
            IGitHubService gitHubService,
            IEventLogService eventLog,
            ICacheService cache)
        {
            this.accountService = accountService;
            this.accountQuotasService = accountQuotasService;
            this.buildService = buildService;
            this.roleService = roleService;
            this.nuGetService = nuGetService;
            this.appSettings = appSettings;
            this.systemSettings = systemSettings;
            this.queueService = queueService;
            this.projectEvents = projectEvents;
            this.unitOfWork = unitOfWork;
            this.projectRepository = projectRepository;
            this.environmentRepository = environmentRepository;
            this.projectTagRepository = projectTagRepository;
            this.projectDeployKeyRepository = projectDeployKeyRepository;
            this.projectAccessRightRepository = projectAccessRightRepository;
            this.buildConfigurationRepository = buildConfigurationRepository;
            this.encryptionService = encryptionService;
            this.accountEvents = accountEvents;
            this.scope = scope;
            this.buildCacheConfigurationService = buildCacheConfigurationService;
            this.projectUtility = projectUtility;
            this.projectRetentionPolicyRepository = projectRetentionPolicyRepository;
            this.gitHubService = gitHubService;
            this.eventLog = eventLog;
            this.cache = cache;
        }

        public ProjectModel ToLookupModel(Project project)
        {
            return new ProjectModel()
            {
                ProjectId = project.ProjectId,
                AccountId = project.AccountId,
                AccountName = project.Account.Name,
                Name = project.Name,
                Slug = project.Slug
            };
        }

        public ProjectModel ToListModel(Project project)
        {
            return new ProjectModel()
            {
                ProjectId   = project.ProjectId,
                AccountId   = project.AccountId,
                AccountName = project.Account.Name,
                Name = project.Name,
                Slug = project.Slug,                
                RepositoryType = project.RepositoryType,
                RepositoryScm = project.RepositoryScm,
                RepositoryName = project.RepositoryName,                
                IsPrivate = project.IsPrivateRepository,
                Tags = String.Join(", ", project.Tags.Select(t => t.Name).ToArray()),
                SecurityDescriptor = GetSecurityDescriptor(project.Account, project.AccessRights),
                Created = project.Created,
                Updated = project.Updated
            };
        }

        public ProjectModel ToBriefModel(Project project)
        {
            var model = ToListModel(project);

            var feed = this.nuGetService.GetProjectFeed(project);
            model.NuGetFeed = this.nuGetService.ToModel(feed);

            model.RepositoryBranch = project.RepositoryBranch;
            return model;
        }

        public ProjectModel ToSettingsModel(Project project, bool decrypt = true)
        {
            var model = ToBriefModel(project);
            model.VersionFormat = project.VersionFormat;
            model.NextBuildNumber = project.NextBuildNumber;
            model.ScheduleCrontabExpression = project.ScheduleCrontabExpression;
            model.RepositoryBranch = project.RepositoryBranch;
            model.RepositoryAuthentication = project.RepositoryAuthentication;            
            model.RepositoryUsername = project.RepositoryUsername;
            model.WebhookId = project.WebhookId;
            model.WebhookUrl = this.projectUtility.GetWebhookUrl(project);
            model.StatusBadgeId = project.StatusBadgeId;

            if (project.RepositoryDeployKey != null)
            {
                model.SshPublicKey = this.encryptionService.Decrypt(project.RepositoryDeployKey.PublicKey);
            }

            model.IgnoreLandedexYml = project.IgnoreLandedexYml;
            model.CustomYmlName = project.CustomYmlName;
            model.CommitStatusContextName = project.CommitStatusContextName;
            model.SkipBranchesWithoutLandedexYml = project.SkipBranchesWithoutLandedexYml;
            model.EnableSecureVariablesInPullRequests = project.EnableSecureVariablesInPullRequests;
            model.EnableSecureVariablesInPullRequestsFromSameRepo = project.EnableSecureVariablesInPullRequestsFromSameRepo;
            model.EnableDeploymentInPullRequests = project.EnableDeploymentInPullRequests;
            model.SaveBuildCacheInPullRequests = project.SaveBuildCacheInPullRequests;
            model.BuildPriority = project.BuildPriority;
            model.BuildTimeout = project.BuildTimeout;
            model.RollingBuilds = project.RollingBuilds;
            model.RollingBuildsDoNotCancelRunningBuilds = project.RollingBuildsDoNotCancelRunningBuilds && project.RollingBuilds;
            model.RollingBuildsOnlyForPullRequests = project.RollingBuildsOnlyForPullRequests && project.RollingBuilds;
            model.AlwaysBuildClosedPullRequests = project.AlwaysBuildClosedPullRequests;
            model.DisablePushWebhooks = project.DisablePushWebhooks;
            model.DisablePullRequestWebhooks = project.DisablePullRequestWebhooks;

            string configuration = project.Configuration.ConfigurationJson;
            try
            {
                configuration = this.encryptionService.Decrypt(configuration);
            }
            catch { }

            model.Configuration = JsonUtility.Deserialize<BuildConfigurationModel>(configuration);

            if (model.Configuration.TestCategories != null && model.Configuration.TestCategories.Count > 0 && string.IsNullOrEmpty(model.Configuration.TestCategoriesMode))
            {
                model.Configuration.TestCategoriesMode = "include";
            }

            if (model.Configuration.TestAssemblies != null && model.Configuration.TestAssemblies.Count > 0 && string.IsNullOrEmpty(model.Configuration.TestAssembliesMode))
            {
                model.Configuration.TestAssembliesMode = "include";
            }

            if (decrypt)
            {
                var encryptionKey = this.accountService.GetEncryptionKey(project.Account);
                Func<string, string> decoder = (data) =>
                {
                    try
                    {
                        return this.encryptionService.Decrypt(encryptionKey, data);
                    }
                    catch
                    {
                        return "";
                    }
                };

                Action<IList<SecurableVariable>> decodeVariables = (settings) =>
                    {
                        if (settings != null)
                        {
                            foreach (var setting in settings.Where(s => s.Value != null))
                            {
                                if (setting.Value.IsEncrypted)
                                {
                                    setting.Value.Value = decoder(setting.Value.Value);
                                }
                            }
                        }
                    };

                decodeVariables(model.Configuration.EnvironmentVariables);

                if (model.Configuration.EnvironmentVariablesMatrix != null)
                {
                    foreach (var entry in model.Configuration.EnvironmentVariablesMatrix)
                    {
                        decodeVariables(entry.Variables);
                    }
                }

                if (model.Configuration.Deployments != null)
                {
                    foreach (var deployment in model.Configuration.Deployments)
                    {
                        decodeVariables(deployment.ProviderSettings);
                    }
                }

                if (model.Configuration.Notifications != null)
                {
                    foreach (var notification in model.Configuration.Notifications)
                    {
                        notification.Settings.Decode(decoder);
                    }
                }

                if (model.Configuration.XamarinPassword != null && !String.IsNullOrEmpty(model.Configuration.XamarinPassword.Value))
                {
                    model.Configuration.XamarinPassword.Value = decoder(model.Configuration.XamarinPassword.Value);
                }
            }

            model.IsGitHubApp = model.RepositoryType == "gitHub" && this.gitHubService.IsAppAuthorization(project.Account);
            return model;
        }

        public IQueryable<Project> GetProjects(ISecurityContext securityContext)
        {
            if (securityContext.Account == null)
            {
                throw new ArgumentNullException("account");
            }
            var projects = this.projectRepository.GetMany(p => p.AccountId == securityContext.Account.AccountId && !p.IsDeleted)
                .OrderBy(p => p.Name)
                .Include(p => p.NuGetFeeds)
                .Include(p => p.Tags)
                .Include(p => p.AccessRights);

            IQueryable<Project> filteredProjects = null;
            if (securityContext.HasPermission("DenyAllProjectsEnvironments") && !securityContext.Membership.Role.IsSystem)
            {                
                filteredProjects = projects.Where(p => p.AccessRights.Any(ar => ar.RoleId == securityContext.Membership.RoleId && ar.RightName == "View" && ar.Allowed == true));
            }
            else
            {
                filteredProjects = projects.Where(p => !p.AccessRights.Any(ar => ar.RoleId == securityContext.Membership.RoleId && ar.RightName == "View" && ar.Allowed == false));                
            }
            
            return filteredProjects;
        }

        public IList<ProjectModel> GetProjectsStoredProc(ISecurityContext securityContext)
        {
            if (securityContext.Account == null)
            {
                throw new ArgumentNullException("account");
            }

            var projects = this.projectRepository.GetProjects(securityContext.Account.AccountId, securityContext.Membership.RoleId,
                securityContext.HasPermission("DenyAllProjectsEnvironments") && !securityContext.Membership.Role.IsSystem);

            foreach (var project in projects)
            {
                project.SecurityDescriptor = GetSecurityDescriptor(securityContext.Account, project.AccessRights.Select(r => new ProjectAccessRightModel()
                {
                    RoleId = r.RoleId,
                    RightName = r.RightName,
                    Allowed = r.Allowed
                }));

                project.AccessRights = null;

                foreach(var build in project.Builds)
                {
                    this.buildService.UpdateListModel(build);
                }
            }
            return projects;
        }

        /// <summary>
        /// Returns projects filtered and sorted according to deployment environment settings
        /// </summary>
        public IQueryable<Project> GetEnvironmentProjects(ISecurityContext securityContext, int environmentId)
        {
            if (securityContext.Account == null)
            {
                throw new ArgumentNullException("account");
            }

            DeploymentEnvironment environment = this.environmentRepository.Get(e => e.DeploymentEnvironmentId == environmentId && e.AccountId == securityContext.Account.AccountId);
            if (environment == null)
            {
                throw new ResourceNotFoundException("Environment not found.");
            }

            var environmentProjectIds = environment.Projects.Select(p => p.ProjectId);
            var projects = this.projectRepository.GetMany(p => p.AccountId == securityContext.Account.AccountId && !p.IsDeleted).OrderBy(p => p.Name);

            IQueryable<Project> filteredByViewRight = null;
            if (securityContext.HasPermission("DenyAllProjectsEnvironments") && !securityContext.Membership.Role.IsSystem)
            {
                filteredByViewRight = projects.Where(p => p.AccessRights.Any(ar => ar.RoleId == securityContext.Membership.RoleId && ar.RightName == "View" && ar.Allowed == true));
            }
            else
            {
                filteredByViewRight = projects.Where(p => !p.AccessRights.Any(ar => ar.RoleId == securityContext.Membership.RoleId && ar.RightName == "View" && ar.Allowed == false));
            }

            if (environment.ProjectsMode == DeploymentEnvironmentProjectsMode.Include)
            {
                return filteredByViewRight.Where(p => environmentProjectIds.Any(projectId => projectId == p.ProjectId));
            }
            else if (environment.ProjectsMode == DeploymentEnvironmentProjectsMode.Exclude)
            {
                return filteredByViewRight.Where(p => !environmentProjectIds.Any(projectId => projectId == p.ProjectId));
            }

            return filteredByViewRight;
        }


        public IQueryable<Project> GetProjectsPaged(ISecurityContext securityContext, User user, string filterByName, string filterByTag, int pageIndex, int? pageSize, out int totalPages)
        {
            if (securityContext == null)
            {
                throw new ArgumentNullException("securityContext");
            }

            totalPages = 0;

            IQueryable<Project> projects = this.projectRepository.GetMany(p => p.AccountId == securityContext.Account.AccountId && !p.IsDeleted)
                        .OrderBy(p => p.Name)
                        .Include(p => p.NuGetFeeds)
                        .Include(p => p.Tags)
                        .Include(p => p.AccessRights)
                        .Where(p => p.CurrentBuildId.HasValue)
                        .OrderByDescending(p => p.CurrentBuildId)
                        .ThenBy(p => p.Name);

            if (!string.IsNullOrEmpty(filterByName))
            {
                projects = projects.Where(p => EF.Functions.Like(p.Name, string.Format("%{0}%", filterByName)));
            }

            if (!string.IsNullOrEmpty(filterByTag))
            {
                projects = projects.Where(p => p.Tags.Any(t => t.Name == filterByTag));
            }

            int currentPageSize = user.PageSize > 0 ? user.PageSize : 10;
            if (pageSize.HasValue && pageSize.Value > 0)
            {
                currentPageSize = pageSize.Value;
            }
            if (currentPageSize > MAX_PROJECTS_PAGE_SIZE)
            {
                currentPageSize = MAX_PROJECTS_PAGE_SIZE;
            }

            IQueryable<Project> filteredProjects = null;
            if (securityContext.HasPermission("DenyAllProjectsEnvironments") && !securityContext.Membership.Role.IsSystem)
            {
                filteredProjects = projects.Where(p => p.AccessRights.Any(ar => ar.RoleId == securityContext.Membership.RoleId && ar.RightName == "View" && ar.Allowed == true));
            }
            else
            {
                filteredProjects = projects.Where(p => !p.AccessRights.Any(ar => ar.RoleId == securityContext.Membership.RoleId && ar.RightName == "View" && ar.Allowed == false));
            }            
            
            int projectsCount = filteredProjects.Count();
            totalPages = (int)Math.Ceiling((double)projectsCount / currentPageSize);

            return filteredProjects
                .Skip(pageIndex * currentPageSize)
                .Take(currentPageSize);
        }

        public IList<string> GetProjectTags(ISecurityContext securityContext)
        {
            var accountId = securityContext.Account.AccountId;
            var tags = this.projectTagRepository.GetMany(tag => tag.Project.AccountId == accountId && tag.Project.IsDeleted == false);

            IQueryable<ProjectTag> filteredTags = null;
            if (securityContext.HasPermission("DenyAllProjectsEnvironments") && !securityContext.Membership.Role.IsSystem)
            {
                filteredTags = tags.Where(t => t.Project.AccessRights.Any(ar => ar.RoleId == securityContext.Membership.RoleId && ar.RightName == "View" && ar.Allowed == true));
            }
            else
            {
                filteredTags = tags.Where(t => !t.Project.AccessRights.Any(ar => ar.RoleId == securityContext.Membership.RoleId && ar.RightName == "View" && ar.Allowed == false));
            }

            return filteredTags.OrderBy(t => t.Name).Select(t => t.Name).Distinct().ToList();
        }

        public IList<ProjectModel> GetEnvironmentProjectsStoredProc(ISecurityContext securityContext, int environmentId)
        {
            if (securityContext.Account == null)
            {
                throw new ArgumentNullException("account");
            }

            DeploymentEnvironment environment = this.environmentRepository.Get(e => e.DeploymentEnvironmentId == environmentId && e.AccountId == securityContext.Account.AccountId);
            if (environment == null)
            {
                throw new ResourceNotFoundException("Environment not found.");
            }

            return this.projectRepository.GetEnvironmentProjects(securityContext.Account.AccountId, securityContext.Membership.RoleId, 
                securityContext.HasPermission("DenyAllProjectsEnvironments") && !securityContext.Membership.Role.IsSystem,
                environmentId, environment.ProjectsMode);
        }

        public ProjectsPagedResults GetProjectsPagedStoredProc(ISecurityContext securityContext, User user, string filterByName, string filterByTag, int pageIndex, int? pageSize)
        {
            if (securityContext == null)
            {
                throw new ArgumentNullException("securityContext");
            }

            int currentPageSize = user.PageSize > 0 ? user.PageSize : 10;
            if (pageSize.HasValue && pageSize.Value > 0)
            {
                currentPageSize = pageSize.Value;
            }
            if (currentPageSize > MAX_PROJECTS_PAGE_SIZE)
            {
                currentPageSize = MAX_PROJECTS_PAGE_SIZE;
            }

            var result = this.projectRepository.GetProjectsPaged(securityContext.Account.AccountId, securityContext.Membership.RoleId, 
                securityContext.HasPermission("DenyAllProjectsEnvironments") && !securityContext.Membership.Role.IsSystem,
                pageIndex * currentPageSize, currentPageSize, filterByName, filterByTag);

            result.HasPreviousPage = pageIndex > 0;
            result.HasNextPage = (pageIndex + 1) < result.TotalPages;            

            foreach (var project in result.List)
            {
                project.SecurityDescriptor = GetSecurityDescriptor(securityContext.Account, project.AccessRights.Select(r => new ProjectAccessRightModel()
                {
                    RoleId = r.RoleId,
                    RightName = r.RightName,
                    Allowed = r.Allowed
                }));

                project.AccessRights = null;

                foreach (var build in project.Builds)
                {
                    this.buildService.UpdateListModel(build);
                }
            }
            
            return result;
        }

        public Project GetProject(int projectId)
        {
            return this.projectRepository.GetMany(p => p.ProjectId == projectId)
                .Include(p => p.NuGetFeeds)
                .Include(p => p.Tags)
                .Include(p => p.AccessRights)
                .FirstOrDefault();
        }

        public Project GetProject(string accountName, string projectSlug)
        {
            return this.projectRepository.GetMany(p => p.Account.Name == accountName && p.Slug == projectSlug && !p.IsDeleted)
                .Include(p => p.NuGetFeeds)
                .Include(p => p.Tags)
                .Include(p => p.AccessRights)
                .FirstOrDefault();
        }

        public SecurityDescriptorModel GetSecurityDescriptor(Account account, IEnumerable<IAccessRight> accessRights)
        {
            return this.roleService.BuildSecurityDescriptor(account, new[]
            {
               new AceAccessRightDefinition {  Name = "View", Description = "View" },
               new AceAccessRightDefinition {  Name = "RunBuild", Description = "Run build" },
               new AceAccessRightDefinition {  Name = "Update", Description = "Update settings" },               
               new AceAccessRightDefinition {  Name = "Delete", Description = "Delete project" }
            }, accessRights);             
        }

        public ProjectRetentionPolicyModel GetProjectRetentionPolicy(Project project)
        {
            var retentionPolicy = project.ProjectRetentionPolicy;
            if (retentionPolicy == null)
            {
                return null;
            }

            return new ProjectRetentionPolicyModel()
            {
                DisableRetentionPolicy = retentionPolicy.DisableRetentionPolicy,
                DeleteBuildsOlderThanDays = retentionPolicy.DeleteBuildsOlderThanDays,
                ExceptBranchBuilds = retentionPolicy.ExceptBranchBuilds,
                ExceptBuildsWithMessage = retentionPolicy.ExceptBuildsWithMessage,
                ExceptBuildsWithNugetPackages = retentionPolicy.ExceptBuildsWithNugetPackages,
                ExceptDeployedBuilds = retentionPolicy.ExceptDeployedBuilds,
                ExceptTagBuilds = retentionPolicy.ExceptTagBuilds
            };
        }

        public Project GetProjectByWebHook(string webhookId)
        {
            return this.projectRepository.Get(p => p.WebhookId == webhookId && !p.IsDeleted);
        }

        public Project GetProjectByStatusBadgeId(string statusBadgeId)
        {
            return this.projectRepository.Get(p => p.StatusBadgeId == statusBadgeId && !p.IsDeleted);
        }

        public Project GetPublicProjectByRepositoryName(string repositoryType, string repositoryName)
        {
            return this.projectRepository.Get(p => p.RepositoryType == repositoryType && p.RepositoryName == repositoryName && !p.IsPrivateRepository && !p.IsDeleted);
        }

        public IEnumerable<Project> GetGitHubAppProjectsByRepositoryName(string repositoryName)
        {
            return this.projectRepository.GetMany(p => p.RepositoryType == "gitHub" && p.RepositoryName == repositoryName && p.Account.GitHubAppInstallations.Any() && !p.IsDeleted);
        }

        public async Task<IList<VcsRepositoryGroup>> GetRepositories(Account account, string provider)
        {
            var vcsProvider = scope.ResolveOptionalKeyed<ISourceControlProvider>(provider);
            if (vcsProvider == null)
            {
                throw new ArgumentException("Unknown repository provider: " + provider);
            }

            try
            {
                var list = await vcsProvider.GetRepositories(account);

                Dictionary<string, VcsRepositoryGroup> groups = new Dictionary<string, VcsRepositoryGroup>();
                foreach(var item in list)
                {
                    VcsRepositoryGroup group = null;
                    if (groups.ContainsKey(item.GroupName))
                    {
                        group = groups[item.GroupName];
                    }
                    else
                    {
                        group = new VcsRepositoryGroup()
                        {
                            Name = item.GroupName,
                            GroupType = item.GroupType,
                            AvatarUrl = item.GroupAvatarUrl,
                            Repositories = new List<VcsRepository>()
                        };

                        groups[group.Name] = group;
                    }

                    group.Repositories.Add(item);
                }

                foreach (var group in groups.Values)
                {
                    group.Repositories = group.Repositories.OrderBy(r => r.Name).ToList();
                }

                return groups.Values.OrderBy(o => o.Name).ToList();
            }
            catch
            {
#if DEBUG
                throw;
#else
                return null;
#endif
            }
        }

        public async Task<IList<VcsRepository>> GetChildRepositories(Account account, string provider, string parentRepositoryName)
        {
            try
            {
                var vcsProvider = scope.ResolveOptionalKeyed<ISourceControlProvider>(provider);
                if (vcsProvider == null)
                {
                    throw new ArgumentException("Unknown repository provider: " + provider);
                }

                return await vcsProvider.GetChildRepositories(account, parentRepositoryName);
            }
            catch
            {
#if DEBUG
                throw;
#else
                return null;
#endif
            }
        }

        private void EnsureProjectWithPrivateRepositoriesAllowed(Account account, int projectId, string repositoryName, bool isPrivateRepository)
        {
            var privateRepositoriesLimit = account.Plan.PrivateRepositoriesLimit;
            var privateProjectsLimit = account.Plan.PrivateProjectsLimit;
            if (privateRepositoriesLimit != -1 || privateProjectsLimit != -1)
            {
                if (isPrivateRepository)
                {
                    if (privateRepositoriesLimit == 0 || privateProjectsLimit == 0)
                    {
                        throw new Landedex.BusinessLogicException("Projects with private repositories are not allowed on this plan.");
                    }
                }

                if (isPrivateRepository && privateRepositoriesLimit != -1)
                {
                    var repositories = this.projectRepository.GetMany(p => p.AccountId == account.AccountId && p.IsPrivateRepository && !p.IsDeleted)
                        .Select(p => p.RepositoryName)
                        .Distinct()
                        .ToList();

                    if (!repositories.Any(repo => repo.Equals(repositoryName, StringComparison.OrdinalIgnoreCase)))
                    {
                        repositories.Add(repositoryName);
                    }

                    if (repositories.Count > privateRepositoriesLimit)
                    {
                        throw new Landedex.BusinessLogicException("The maximum number of projects with private repositories for your plan has been reached.");
                    }
                }

                if (isPrivateRepository && privateProjectsLimit != -1)
                {
                    var projects = this.projectRepository.GetMany(p => p.AccountId == account.AccountId && p.IsPrivateRepository && !p.IsDeleted && p.ProjectId != projectId);                    
                    if (projects.Count() + 1 > privateProjectsLimit)
                    {
                        throw new Landedex.BusinessLogicException("The maximum number of projects with private repositories for your plan has been reached.");
                    }
                }
            }
        }

        public async Task<Project> AddProject(Account account, string repositoryType, string repositoryName, string projectName, string repositoryAuthentication, string repositoryUsername, string repositoryPassword)
        {
            if (account == null)
            {
                throw new ArgumentNullException("account");
            }

            if (repositoryType == null)
            {
                throw new ArgumentNullException("repositoryType");
            }

            if (repositoryName == null)
            {
                throw new ArgumentNullException("repositoryName");
            }

            if (account.Unverified)
            {
                throw new AccountUnverifiedException("Activate LandeDex account to create your first project.");
            }

            if (account.Blocked)
            {
                throw new AccountBlockedException();
            }

            var vcsProvider = scope.ResolveOptionalKeyed<ISourceControlProvider>(repositoryType);
            if (vcsProvider == null)
            {
                throw new ArgumentException("Unknown repository type: " + repositoryType);
            }

            if (string.IsNullOrEmpty(projectName))
            {
                projectName = CreateProjectNameFromRepositoryName(repositoryName);
            }
            
            var projectSlug = projectName.GenerateSlug();
            if (this.projectRepository.Get(p => p.Slug == projectSlug && p.AccountId == account.AccountId) != null)
            {
                projectSlug = projectSlug + "-" + StringExtensions.GenerateRandomString(5);
            }

            bool isPrivateRepository = false;
            try
            {
                isPrivateRepository = (await vcsProvider.GetRepository(account, repositoryName)).IsPrivate;
            }
            catch(NotImplementedException)
            {
                isPrivateRepository = repositoryAuthentication == "credentials" || repositoryAuthentication == "ssh";
            }
            catch (Exception e)
            {
                throw new Exception("Error reading repository details: " + e.Message);
            }

            EnsureProjectWithPrivateRepositoriesAllowed(account, 0, repositoryName, isPrivateRepository);

            var project = new Project()
            {
                Account = account,
                Name = projectName,
                Slug = projectSlug,
                RepositoryType = repositoryType,
                RepositoryName = repositoryName,
                IsPrivateRepository = isPrivateRepository,
                RepositoryAuthentication = repositoryAuthentication,              
                RepositoryUsername = repositoryUsername,
                RepositoryPassword = this.encryptionService.Encrypt(repositoryPassword),
                Created = DateTime.UtcNow                
            };
            project.VersionFormat = "1.0.{build}";
            project.NextBuildNumber = 1;
            project.WebhookId = StringExtensions.GenerateId();
            project.StatusBadgeId = StringExtensions.GenerateId();
     
            var configuration = new BuildConfigurationModel();
            configuration.AssemblyInfoFile = "**\\AssemblyInfo.*";
            configuration.AssemblyVersionFormat = "{version}";
            configuration.AssemblyFileVersionFormat = "{version}";
            configuration.AssemblyInformationalVersionFormat = "{version}";
            configuration.DotnetCsprojFile = "**\\*.csproj";
            configuration.DotnetCsprojVersionFormat = "{version}";
            configuration.DotnetCsprojPackageVersionFormat = "{version}";
            configuration.DotnetCsprojAssemblyVersionFormat = "{version}";
            configuration.DotnetCsprojFileVersionFormat = "{version}";
            configuration.DotnetCsprojInformationalVersionFormat = "{version}";
            configuration.BuildMode = "msbuild";
            configuration.PackageWebApplicationProjects = false;
            configuration.PackageWebApplicationProjectsXCopy = false;
            configuration.PackageWebApplicationProjectsBeanstalk = false;
            configuration.PackageWebApplicationProjectsOctopus = false;
            configuration.PackageAzureWebJobProjects = false;
            configuration.PackageAzureCloudServiceProjects = false;
            configuration.PackageNuGetProjects = false;
            configuration.MSBuildVerbosity = "minimal";

            project.Configuration = new BuildConfiguration()
            {
                ConfigurationJson = this.encryptionService.Encrypt(JsonUtility.Serialize(configuration, false))
            };
            project.IgnoreLandedexYml = false;
            project.EnableSecureVariablesInPullRequestsFromSameRepo = isPrivateRepository && (repositoryType == "gitHub" || repositoryType == "gitHubEnterprise");
            
            await vcsProvider.AddProject(project);
            if (project.RepositoryDeployKey != null)
            {                
                project.RepositoryDeployKey.PrivateKey = this.encryptionService.Encrypt(project.RepositoryDeployKey.PrivateKey);
                project.RepositoryDeployKey.PublicKey = this.encryptionService.Encrypt(project.RepositoryDeployKey.PublicKey);
            }

            this.projectRepository.Add(project);
            this.Save();

            await this.accountEvents.ProjectAdded(account.AccountId, new ProjectAddedEventArgs()
            {
                Project = ToListModel(project)
            });

            return project;
        }

        private string CreateProjectNameFromRepositoryName(string repositoryName)
        {
            // get just name of repository stripping off organization and repository group
            var name = repositoryName.Replace('\\', '/').TrimEnd('/');
            var idx = name.LastIndexOf("/");
            if (idx != -1)
            {
                name = name.Substring(idx + 1);
            }

            // remove ".git"
            if (name.EndsWith(".git"))
            {
                name = name.Substring(0, name.Length - 4);
            }

            return name;
        }

        public async Task<Project> UpdateProject(Project project, UpdateProjectRequest update)
        {
            if (project == null)
            {
                throw new ArgumentNullException("project");
            }

            if (update == null)
            {
                throw new ArgumentNullException("update");
            }

            if (project.Account.Unverified)
            {
                throw new AccountUnverifiedException("Activate LandeDex account to update the project.");
            }

            if (project.Account.Blocked)
            {
                throw new AccountBlockedException();
            }

            if (update.VersionFormat.IndexOf("{build}", StringComparison.OrdinalIgnoreCase) == -1)
            {
                throw new ArgumentException("Version format must contain {build} variable.");
            }

            if (!string.IsNullOrEmpty(update.ScheduleCrontabExpression))
            {
                try
                {
                    NCrontab.CrontabSchedule.Parse(update.ScheduleCrontabExpression);
                }
                catch(Exception e)
                {
                    throw new BusinessLogicException("Cannot update build schedule: {0}", e.Message);
                }
            }

            if (!string.IsNullOrEmpty(update.Slug) && !project.Slug.Equals(update.Slug, StringComparison.OrdinalIgnoreCase))
            {
                update.Slug = update.Slug.GenerateSlug();

                var existProjectWithTheSamSlug = project.Account.Projects.FirstOrDefault(p => p.ProjectId != update.ProjectId && p.IsDeleted == false && p.Slug.Equals(update.Slug, StringComparison.OrdinalIgnoreCase));
                if (existProjectWithTheSamSlug != null)
                {
                    throw new BusinessLogicException($"Slug \"{update.Slug}\" is already in use with project \"{existProjectWithTheSamSlug.Name}\".");
                }
            }

            if (string.IsNullOrEmpty(update.Slug))
            {
                update.Slug = project.Slug;
            }

            var encryptionKey = this.accountService.GetEncryptionKey(project.Account);
            Func<string, string> encoder = (data) => { return this.encryptionService.Encrypt(encryptionKey, data); };
            Action<IList<SecurableVariable>> encodeVariables = (settings) =>
            {
                if (settings != null)
                {
                    foreach (var setting in settings)
                    {
                        if (setting.Value.IsEncrypted)
                        {
                            setting.Value.Value = encoder(setting.Value.Value);
                        }
                    }
                }
            };

            encodeVariables(update.Configuration.EnvironmentVariables);

            if (update.Configuration.EnvironmentVariablesMatrix != null)
            {
                foreach (var entry in update.Configuration.EnvironmentVariablesMatrix)
                {
                    encodeVariables(entry.Variables);
                }
            }

            if (update.Configuration.Deployments != null)
            {
                foreach (var deployment in update.Configuration.Deployments)
                {
                    encodeVariables(deployment.ProviderSettings);
                }
            }

            if (update.Configuration.Notifications != null)
            {
                foreach (var notification in update.Configuration.Notifications)
                {
                    notification.Settings.Encode(encoder);
                }
            }

            if (update.Configuration.XamarinPassword != null && !String.IsNullOrEmpty(update.Configuration.XamarinPassword.Value))
            {
                update.Configuration.XamarinPassword.IsEncrypted = true;
                update.Configuration.XamarinPassword.Value = encoder(update.Configuration.XamarinPassword.Value);
            }

            if (project.RepositoryName != update.RepositoryName || !string.IsNullOrEmpty(update.RepositoryAuthentication))
            {
                var vcsProvider = scope.ResolveOptionalKeyed<ISourceControlProvider>(project.RepositoryType);
                if (vcsProvider == null)
                {
                    throw new ArgumentException("Unknown repository type: " + project.RepositoryType);
                }

                bool isPrivateRepository = false;
                try
                {
                    isPrivateRepository = (await vcsProvider.GetRepository(project.Account, update.RepositoryName)).IsPrivate;
                }
                catch(NotImplementedException)
                {
                    isPrivateRepository = update.RepositoryAuthentication == "credentials" || update.RepositoryAuthentication == "ssh";
                }
                catch (Exception e)
                {
                    throw new Exception("Error reading repository details: " + e.Message);
                }

                if (isPrivateRepository && !project.IsPrivateRepository)
                {
                    EnsureProjectWithPrivateRepositoriesAllowed(project.Account, project.ProjectId, update.RepositoryName, isPrivateRepository);
                }

                project.RepositoryName = update.RepositoryName;
                project.RepositoryAuthentication = update.RepositoryAuthentication;
                project.IsPrivateRepository = isPrivateRepository;

                if (!string.IsNullOrEmpty(update.RepositoryUsername))
                {
                    project.RepositoryUsername = update.RepositoryUsername;
                }

                if (!string.IsNullOrEmpty(update.RepositoryPassword))
                {
                    project.RepositoryPassword = this.encryptionService.Encrypt(update.RepositoryPassword);
                }
            }

            project.Name = update.Name;
            project.Slug = update.Slug;
            project.NextBuildNumber = update.NextBuildNumber;
            project.VersionFormat = update.VersionFormat;
            project.ScheduleCrontabExpression = update.ScheduleCrontabExpression;
            project.ScheduleCorrelationId = null;
            project.RepositoryBranch = update.RepositoryBranch;
            project.IgnoreLandedexYml = update.IgnoreLandedexYml;
            project.CustomYmlName = update.CustomYmlName;
            project.CommitStatusContextName = update.CommitStatusContextName;
            project.SkipBranchesWithoutLandedexYml = update.SkipBranchesWithoutLandedexYml && !update.IgnoreLandedexYml;         
            project.EnableSecureVariablesInPullRequests = update.EnableSecureVariablesInPullRequests && project.IsPrivateRepository;
            project.EnableSecureVariablesInPullRequestsFromSameRepo = update.EnableSecureVariablesInPullRequestsFromSameRepo;
            project.EnableDeploymentInPullRequests = update.EnableDeploymentInPullRequests && project.IsPrivateRepository;
            project.SaveBuildCacheInPullRequests = update.SaveBuildCacheInPullRequests;
            project.RollingBuilds = update.RollingBuilds;
            project.RollingBuildsDoNotCancelRunningBuilds = update.RollingBuildsDoNotCancelRunningBuilds && update.RollingBuilds;
            project.RollingBuildsOnlyForPullRequests = update.RollingBuildsOnlyForPullRequests && project.RollingBuilds;
            project.BuildPriority = update.BuildPriority;
            project.BuildTimeout = update.BuildTimeout;
            project.AlwaysBuildClosedPullRequests = update.AlwaysBuildClosedPullRequests;
            project.DisablePushWebhooks = update.DisablePushWebhooks;
            project.DisablePullRequestWebhooks = update.DisablePullRequestWebhooks;
            update.Configuration.VersionFormat = null;
            if (!update.Configuration.PackageNuGetProjects)
            {
                update.Configuration.PackageNuGetSymbols = false;
                update.Configuration.IncludeNuGetReferences = false;
            }

            if (string.IsNullOrEmpty(update.Configuration.TestCategoriesMode))
            {
                update.Configuration.TestCategoriesMode = null;
                update.Configuration.TestCategories.Clear();
            }

            if (string.IsNullOrEmpty(update.Configuration.TestAssembliesMode))
            {
                update.Configuration.TestAssembliesMode = null;
                update.Configuration.TestAssemblies.Clear();
            }

            if (update.Configuration.BuildMode == "script" || update.Configuration.BuildMode == "none")
            {
                update.Configuration.BeforeBuildScripts.Clear();
                update.Configuration.AfterBuildScripts.Clear();
            }

            if (update.Configuration.BuildMode == "msbuild" || update.Configuration.BuildMode == "none")
            {
                update.Configuration.BuildScripts.Clear();
            }

            if (update.Configuration.TestMode == "script" || update.Configuration.TestMode == "none")
            {
                update.Configuration.BeforeTestScripts.Clear();
                update.Configuration.AfterTestScripts.Clear();
            }

            if (update.Configuration.TestMode == "auto" || update.Configuration.TestMode == "none")
            {
                update.Configuration.TestScripts.Clear();
            }

            if (update.Configuration.DeployMode == "script" || update.Configuration.DeployMode == "none")
            {
                update.Configuration.BeforeDeployScripts.Clear();
                update.Configuration.AfterDeployScripts.Clear();
            }

            if (update.Configuration.DeployMode == "providers" || update.Configuration.DeployMode == "none")
            {
                update.Configuration.DeployScripts.Clear();
            }

            project.Configuration.ConfigurationJson = this.encryptionService.Encrypt(JsonUtility.Serialize(update.Configuration, false));

            foreach (var ar in project.AccessRights.ToList())
            {
                this.projectAccessRightRepository.Delete(ar);
            }

            if (update.SecurityDescriptor != null)
            {
                foreach (var roleAce in update.SecurityDescriptor.RoleAces.Where(ra => ra.IsAdmin == false))
                {
                    foreach (var ace in roleAce.AccessRights.Where(ar => ar.Allowed.HasValue))
                    {
                        project.AccessRights.Add(new ProjectAccessRight()
                        {
                            Project = project,
                            RoleId = roleAce.RoleId,
                            RightName = ace.Name,
                            Allowed = ace.Allowed.Value
                        });
                    }
                }
            }

            var tags = (update.Tags ?? "").Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim());
            foreach (var tag in project.Tags.ToList())
            {
                if (!tags.Any(t => t.Equals(tag.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    this.projectTagRepository.Delete(tag);
                    project.Tags.Remove(tag);
                }
            }

            foreach (var tag in tags)
            {
                if (!project.Tags.Any(t => t.Name.Equals(tag, StringComparison.OrdinalIgnoreCase)))
                {
                    project.Tags.Add(new ProjectTag()
                    {
                        Name = tag
                    });
                }
            }

            project.IsDisabled = false;
            project.Updated = DateTime.UtcNow;
            this.projectRepository.Update(project);
            this.Save();

            await this.accountEvents.ProjectUpdated(project.AccountId, new ProjectUpdatedEventArgs()
            {
                Project = ToListModel(project)
            });

            if (!string.IsNullOrEmpty(project.ScheduleCrontabExpression))
            {
                await this.ScheduleNextRun(project, true);
            }

            return project;
        }

        public async Task<Project> UpdateProjectYamlSettings(Project project, string yaml)
        {
            if (project == null)
            {
                throw new ArgumentNullException("project");
            }

            if (project.Account.Unverified)
            {
                throw new AccountUnverifiedException("Activate LandeDex account to update the project.");
            }

            if (project.Account.Blocked)
            {
                throw new AccountBlockedException();
            }

            var items = YamlConfiguration.Parse(yaml);
            if (items.Count > 1)
            {
                throw new ArgumentException("Multi-branch configuration is not supported.");
            }

            var update = items.First();
            if (update.VersionFormat.IndexOf("{build}", StringComparison.OrdinalIgnoreCase) == -1)
            {
                throw new ArgumentException("Version format must contain {build} variable.");
            }
            project.VersionFormat = update.VersionFormat;

            project.Configuration.ConfigurationJson = this.encryptionService.Encrypt(JsonUtility.Serialize(update, false));
            project.IsDisabled = false;
            project.Updated = DateTime.UtcNow;
            this.projectRepository.Update(project);
            this.Save();

            await this.accountEvents.ProjectUpdated(project.AccountId, new ProjectUpdatedEventArgs()
            {
                Project = ToListModel(project)
            });

            return project;
        }

        public async Task<Project> UpdateProjectEnvironmentVariables(Project project, IList<SecurableVariable> variables)
        {
            if (project == null)
            {
                throw new ArgumentNullException("project");
            }

            if (variables == null)
            {
                throw new ArgumentNullException("variables");
            }

            if (project.Account.Unverified)
            {
                throw new AccountUnverifiedException("Activate LandeDex account to update the project.");
            }

            if (project.Account.Blocked)
            {
                throw new AccountBlockedException();
            }

            var projectModel = ToSettingsModel(project, false);

            var encryptionKey = this.accountService.GetEncryptionKey(project.Account);
            foreach (var variable in variables.Where(v => v.Value != null && v.Value.IsEncrypted))
            {
                variable.Value.Value = this.encryptionService.Encrypt(encryptionKey, variable.Value.Value);
            }

            projectModel.Configuration.EnvironmentVariables = variables;

            project.Configuration.ConfigurationJson = this.encryptionService.Encrypt(JsonUtility.Serialize(projectModel.Configuration, false));
            project.IsDisabled = false;
            project.Updated = DateTime.UtcNow;
            this.projectRepository.Update(project);
            this.Save();

            await this.accountEvents.ProjectUpdated(project.AccountId, new ProjectUpdatedEventArgs()
            {
                Project = ToListModel(project)
            });

            return project;
        }

        public async Task<Project> UpdateProjectBuildNumber(Project project, int nextBuildNumber)
        {
            await Task.Delay(0);

            if (project == null)
            {
                throw new ArgumentNullException("project");
            }

            if (project.Account.Unverified)
            {
                throw new AccountUnverifiedException("Activate LandeDex account to update the project.");
            }

            if (project.Account.Blocked)
            {
                throw new AccountBlockedException();
            }

            if (nextBuildNumber < 0)
            {
                throw new ArgumentOutOfRangeException("nextBuildNumber", "Build number cannot be negative.");
            }

            project.NextBuildNumber = nextBuildNumber;
            project.IsDisabled = false;
            project.Updated = DateTime.UtcNow;
            this.projectRepository.Update(project);
            this.Save();

            return project;
        }

        public void UpdateProjectRetentionPolicy(Project project, UpdateProjectRetentionPolicyRequest request)
        {
            var retentionPolicy = project.ProjectRetentionPolicy;
            if (request == null && retentionPolicy != null)
            {
                this.projectRetentionPolicyRepository.Delete(retentionPolicy);
                project.Updated = DateTime.UtcNow;
                Save();
                return;
            }

            if (request != null && retentionPolicy != null)
            {
                retentionPolicy.DisableRetentionPolicy = request.DisableRetentionPolicy;
                retentionPolicy.DeleteBuildsOlderThanDays = request.DeleteBuildsOlderThanDays;
                retentionPolicy.ExceptBuildsWithNugetPackages = request.ExceptBuildsWithNugetPackages;
                retentionPolicy.ExceptDeployedBuilds = request.ExceptDeployedBuilds;
                retentionPolicy.ExceptBranchBuilds = request.ExceptBranchBuilds;
                retentionPolicy.ExceptTagBuilds = request.ExceptTagBuilds;
                retentionPolicy.ExceptBuildsWithMessage = request.ExceptBuildsWithMessage;
                retentionPolicy.Updated = DateTime.UtcNow;
                Save();
                return;
            }

            if (request != null)
            {
                this.projectRetentionPolicyRepository.Add(new ProjectRetentionPolicy() {
                    Project = project,
                    DisableRetentionPolicy = request.DisableRetentionPolicy,
                    DeleteBuildsOlderThanDays = request.DeleteBuildsOlderThanDays,
                    ExceptBuildsWithNugetPackages = request.ExceptBuildsWithNugetPackages,
                    ExceptDeployedBuilds = request.ExceptDeployedBuilds,
                    ExceptBranchBuilds = request.ExceptBranchBuilds,
                    ExceptTagBuilds = request.ExceptTagBuilds,
                    ExceptBuildsWithMessage = request.ExceptBuildsWithMessage,
                    Created = DateTime.UtcNow
                });
                Save();
            }
        }

        private async Task ScheduleNextRun(Project project, bool firstRun)
        {
            if (string.IsNullOrEmpty(project.ScheduleCrontabExpression))
            {
                throw new ArgumentNullException("project.ScheduleCrontabExpression");
            }

            if (project.Account.Unverified)
            {
                throw new AccountUnverifiedException("Activate LandeDex account to start a new scheduled build.");
            }

            if (project.Account.Blocked)
            {
                throw new AccountBlockedException();
            }

            if (firstRun)
            {
                Trace.TraceInformation("[{0}] Schedule first run of scheduled build: {1}", project.Name, project.ScheduleCrontabExpression);
            }
            else
            {
                Trace.TraceInformation("[{0}] Schedule next run of scheduled build: {1}", project.Name, project.ScheduleCrontabExpression);
            }

            var schedule = NCrontab.CrontabSchedule.Parse(project.ScheduleCrontabExpression);

            var fromDate = DateTime.UtcNow;
            if (project.ScheduleCorrelationId != null && project.ScheduleCorrelationId.Contains("|") && DateTime.TryParse(project.ScheduleCorrelationId.Split('|').Last(), out fromDate))
            {
                fromDate = fromDate.ToUniversalTime();
            }

            DateTime nextOccurence = schedule.GetNextOccurrence(fromDate);
            project.ScheduleCorrelationId = string.Format("{0}|{1}", Guid.NewGuid().ToString("N"), nextOccurence.ToString("O"));
            Save();

            Trace.TraceInformation("[{0}] Next run is on {1} with correlation ID {2}", project.Name, nextOccurence.ToString(), project.ScheduleCorrelationId);

            var queueName = appSettings.GetSetting("Messaging.BuildManagerQueueName");
            await this.queueService.SendMessageAsync(queueName, false, null, new Dictionary<string, object>() { { "Operation", "StartScheduledBuild" }, { "ProjectId", project.ProjectId }, { "ScheduleCorrelationId", project.ScheduleCorrelationId } }, null, nextOccurence);
            return;
        }

        public async Task StartScheduledBuild(int projectId, string scheduleCorrelationId)
        {
            Project project = GetProject(projectId);
            if (project != null && !project.IsDeleted && !project.IsDisabled && project.ScheduleCorrelationId == scheduleCorrelationId)
            {
                Trace.TraceInformation("[{0}] Start scheduled build with correlation ID {1}", project.Name, project.ScheduleCorrelationId);
                if (!string.IsNullOrEmpty(project.ScheduleCrontabExpression))
                {
                    await this.ScheduleNextRun(project, false);
                }

                await this.buildService.CreateBuild(project, null, null, false, new Dictionary<string, string>() { { "LANDEDEX_SCHEDULED_BUILD", "True" } });
            }
            return;
        }

        public Task DeleteProjectBuildCache(Project project)
        {
            Trace.TraceInformation("Delete project build cache (projectId={0})", project.ProjectId);

            if (project.Account.Unverified)
            {
                throw new AccountUnverifiedException("Activate LandeDex account to delete the project cache.");
            }

            if (project.Account.Blocked)
            {
                throw new AccountBlockedException();
            }

            var queueName = this.appSettings.GetSetting("Messaging.BuildManagerQueueName");
            return queueService.SendMessageAsync(queueName, false, null, new Dictionary<string, object>() { { "Operation", "DeleteProjectBuildCache" }, { "ProjectId", project.ProjectId } });
        }

        public async Task DeleteProjectBuildCacheInternal(int projectId)
        {
            Trace.TraceInformation("Deleting project build cache (projectId={0})", projectId);
            var project = GetProject(projectId);
            if (project != null)
            {
                await this.buildCacheConfigurationService.DeleteProjectCache(project);
            }
        }

        public async Task DeleteProject(Project project)
        {
            if (project.Account.Unverified)
            {
                throw new AccountUnverifiedException("Activate LandeDex account to delete the project.");
            }

            if (project.Account.Blocked)
            {
                throw new AccountBlockedException();
            }

            await this.cache.RunWithDistributedLockAsync(GetProjectMutex(project.ProjectId), () =>
            {
                this.projectRepository.Reload(project);
                if (project.IsDeleted)
                {
                    throw new InvalidOperationException("Project has been deleted.");
                }

                project.Slug = Guid.NewGuid().ToString();
                project.IsDeleted = true;
                project.Updated = DateTime.UtcNow;
                Save();
                return Task.CompletedTask;
            });

            var queueName = this.appSettings.GetSetting("Messaging.BuildManagerQueueName");
            await queueService.SendMessageAsync(queueName, false, null, new Dictionary<string, object>() { { "Operation", "DeleteProject" }, { "ProjectId", project.ProjectId } });
            await this.accountEvents.ProjectDeleted(project.AccountId, new ProjectDeletedEventArgs()
            {             
                ProjectId = project.ProjectId
            });
        }

        public async Task DeleteProjectInternal(int projectId)
        {
            Project project = GetProject(projectId);
            if (project == null || !project.IsDeleted)
            {
                return;
            }

            var projectFullName = string.Format("{0}/{1}", project.Account.Name, project.Slug);
            Trace.TraceInformation("[Delete project {0}] Started. Project full name: {1}", project.ProjectId, projectFullName);
            try
            {
                try
                {
                    Trace.TraceInformation("[Delete project {0}] remove from {1} repository.", project.ProjectId, project.RepositoryType);
                    var provider = scope.ResolveOptionalKeyed<ISourceControlProvider>(project.RepositoryType);
                    await provider.RemoveProject(project);
                }
                catch (Exception e)
                {
                    Trace.TraceError("[Delete project {0}] Error deleting guts from {1} repository: {2}", project.ProjectId, project.RepositoryType, e.Message);
                }

                Trace.TraceInformation("[Delete project {0}] Delete nuget feeds.", project.ProjectId);
                var nuGetFeeds = project.NuGetFeeds.ToList();
                foreach (var nuGetFeed in nuGetFeeds)
                {
                    await this.nuGetService.DeleteFeed(nuGetFeed);
                }

                try
                {
                    Trace.TraceInformation("[Delete project {0}] Delete build cache.", project.ProjectId);
                    await this.buildCacheConfigurationService.DeleteProjectCache(project);
                }
                catch (Exception e)
                {
                    Trace.TraceError("Error deleting build cache for project with ID {0}: {1}", project.ProjectId, e.Message);
                }

                Trace.TraceInformation("[Delete project {0}] Delete all builds.", project.ProjectId);
                var builds = project.Builds.Where(b => !b.IsDeleted).OrderBy(b => b.BuildId).ToList();
                foreach (var build in builds)
                {
                    try
                    {
                        await this.buildService.DeleteBuildInternal(build, true);

                        //Give a gap to not kill other app nodes in one time
                        await Task.Delay(TimeSpan.FromMilliseconds(500));
                    }
                    catch (Exception e)
                    {
                        Trace.TraceError("[Delete project {0}] Error deleting build {1}: {2}", project.ProjectId, build.BuildId, e.ToString());
                    }
                }

                Trace.TraceInformation("[Delete project {0}] Project deleted.", project.ProjectId);

            }
            catch (Exception e)
            {
                Trace.TraceError("Error deleting project {0} (ProjectId = {1}): {2}", projectFullName, project.ProjectId, e.ToString());
            }
        }

        private string FormatVersionNumber(string versionFormat, int buildNumber)
        {
            if (!string.IsNullOrEmpty(versionFormat))
            {
                return versionFormat.ReplaceVariable("build", buildNumber);
            }

            return buildNumber.ToString();
        }

        private string GetProjectMutex(int projectId)
        {
            return string.Format("project_mutex_{0}", projectId);
        }

        private void Save()
        {
            this.unitOfWork.Commit();
            return;
        }

        public static string AccountsRootFolder = "accounts";
    }
}
