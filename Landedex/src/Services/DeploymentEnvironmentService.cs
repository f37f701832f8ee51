/*
 * Manages deployment environments for an account: listing them with role-based visibility,
 * converting entities to models with secrets decrypted, and creating, updating, soft-deleting and
 * purging them. Settings are stored as one encrypted JSON blob, and values flagged as encrypted
 * are encrypted again inside it before serialization, so ToModel reverses what AddEnvironment and
 * UpdateEnvironment write. Every list query applies one of two filters chosen by the
 * "DenyAllProjectsEnvironments" permission: either an explicit allow row for the member's role is
 * required, or only an explicit deny row hides an environment. Writes commit through the shared
 * unit of work and then raise account events. Deletion marks the row, queues a message for the
 * build manager and raises an event, while DeleteEnvironmentInternal later removes the
 * environment's deployments.
 */
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Microsoft.EntityFrameworkCore;
using NCrontab;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public class DeploymentEnvironmentService : IDeploymentEnvironmentService
    {
        /// <summary>
        /// Upper limit on page size in both paged methods, applied after the user's default and the
        /// requested size have been resolved.
        /// </summary>
        public const int MAX_ENVIRONMENTS_PAGE_SIZE = 100;

        private IAccountQuotasService accountQuotasService;
        private IDeploymentEnvironmentRepository environmentRepository;
        private IDeploymentEnvironmentTagRepository environmentTagRepository;
        private IDeploymentEnvironmentSettingsRepository environmentSettingsRepository;
        private IDeploymentEnvironmentAccessRightRepository deploymentEnvironmentAccessRightRepository;
        private IAccountEvents accountEvents;
        private IEncryptionService encryptionService;
        /// <summary>
        /// Shared commit point used by Save; repository adds and deletes are only persisted when
        /// Save runs.
        /// </summary>
        private IUnitOfWork unitOfWork;
        private ISystemSettingsService systemSettings;
        private IApplicationSettings appSettings;
        private IQueueingService queueService;
        private IRoleService roleService;
        private IDeploymentDeletionService deploymentDeletionService;

        public DeploymentEnvironmentService(IAccountQuotasService accountQuotasService, IDeploymentEnvironmentRepository environmentRepository, IDeploymentEnvironmentTagRepository environmentTagRepository, IDeploymentEnvironmentSettingsRepository environmentSettingsRepository, IDeploymentEnvironmentAccessRightRepository deploymentEnvironmentAccessRightRepository, IAccountEvents accountEvents, IEncryptionService encryptionService, IUnitOfWork unitOfWork, ISystemSettingsService systemSettings, IApplicationSettings appSettings, IQueueingService queueService, IRoleService roleService, IDeploymentDeletionService deploymentDeletionService)
        {
            this.accountQuotasService = accountQuotasService;
            this.environmentRepository = environmentRepository;
            this.environmentTagRepository = environmentTagRepository;
            this.environmentSettingsRepository = environmentSettingsRepository;
            this.deploymentEnvironmentAccessRightRepository = deploymentEnvironmentAccessRightRepository;
            this.accountEvents = accountEvents;
            this.encryptionService = encryptionService;
            this.unitOfWork = unitOfWork;
            this.systemSettings = systemSettings;
            this.appSettings = appSettings;
            this.queueService = queueService;
            this.roleService = roleService;
            this.deploymentDeletionService = deploymentDeletionService;
        }

        /// <summary>
        /// Builds the summary model without decrypting anything. It reads entity.Account,
        /// AccessRights and Tags, so these must be loaded or loadable. Tags are joined with ", ",
        /// for example tags prod and eu give "prod, eu".
        /// </summary>
        public DeploymentEnvironmentModel ToListModel(DeploymentEnvironment entity)
        {
            var model = new DeploymentEnvironmentModel()
            {
                DeploymentEnvironmentId = entity.DeploymentEnvironmentId,
                AccountId = entity.AccountId,
                Name = entity.Name,
                Provider = entity.Provider,
                Created = entity.Created,
                Updated = entity.Updated,
                SecurityDescriptor = GetSecurityDescriptor(entity.Account, entity.AccessRights),
                Tags = string.Join(", ", entity.Tags.Select(t => t.Name).ToArray())
            };
            return model;
        }

        /// <summary>
        /// Full model: the summary plus the decrypted access key, the decoded settings and the
        /// project selection.
        /// </summary>
        public DeploymentEnvironmentModel ToModel(DeploymentEnvironment environment)
        {
            var model = ToListModel(environment);
            if (environment.EnvironmentAccessKey != null)
            {
                model.EnvironmentAccessKey = encryptionService.Decrypt(environment.EnvironmentAccessKey);
            }

            // If decrypting the stored blob throws, the exception is swallowed and the stored text
            // is parsed as JSON as it stands.
            var settingsJson = environment.Settings.SettingsJson;
            try
            {
                settingsJson = encryptionService.Decrypt(settingsJson);
            }
            catch { }

            // Used for individual values: a value that cannot be decrypted becomes an empty
            // string, so the rest of the model still loads.
            Func<string, string> safeDecrypt = (string data) =>
            {
                try
                {
                    return encryptionService.Decrypt(data);
                }
                catch
                {
                    return "";
                }
            };

            model.Settings = JsonUtility.Deserialize<DeploymentEnvironmentSettingsModel>(settingsJson);
            // An empty list replaces a missing one, so the loop below and callers can iterate
            // Notifications without a null check.
            if (model.Settings.Notifications == null)
            {
                model.Settings.Notifications = new List<NotificationEntry>();
            }
            // Only values flagged IsEncrypted were encrypted by EncryptSettings when saved, so
            // only those are decrypted here. Other values pass through unchanged.
            foreach (var envvar in model.Settings.EnvironmentVariables)
            {
                if (envvar.Value.IsEncrypted)
                {
                    envvar.Value.Value = safeDecrypt(envvar.Value.Value);
                }
            }
            foreach (var envvar in model.Settings.ProviderSettings)
            {
                if (envvar.Value.IsEncrypted)
                {
                    envvar.Value.Value = safeDecrypt(envvar.Value.Value);
                }
            }
            // Notification settings
            if (model.Settings.Notifications != null)
            {
                foreach (var notification in model.Settings.Notifications)
                {
                    // Decode receives the lenient decryptor and mirrors the Encode call made in
                    // AddEnvironment and UpdateEnvironment.
                    notification.Settings.Decode(safeDecrypt);
                }
            }

            model.ProjectsMode = environment.ProjectsMode;
            // With no loaded Projects the selection is an empty list, not null.
            model.SelectedProjects = environment.Projects != null ? environment.Projects.Select(p => p.ProjectId).ToList() : new List<int>();
            return model;
        }

        public SecurityDescriptorModel GetSecurityDescriptor(Account account, IEnumerable<IAccessRight> accessRights)
        {
            // These four names are the RightName values stored on access rights; the queries in
            // this class test "View" and "Deploy" against them.
            var accessRightDefinitions = new[]
            {
                new AceAccessRightDefinition() { Name = "View", Description = "View" },
                new AceAccessRightDefinition() { Name = "Deploy", Description = "Deploy build" },
                new AceAccessRightDefinition() { Name = "Update", Description = "Update" },
                new AceAccessRightDefinition() { Name = "Delete", Description = "Delete" }
            };
            var model = roleService.BuildSecurityDescriptor(account, accessRightDefinitions, accessRights);
            return model;
        }

        /// <summary>
        /// Returns all non-deleted environments of the caller's account that the member's role may
        /// view, ordered by name, with tags and access rights loaded.
        /// </summary>
        public IList<DeploymentEnvironment> GetEnvironments(ISecurityContext securityContext)
        {
            var accountId = securityContext.Account.AccountId;

            var envQuery = environmentRepository
                .GetMany(e => e.AccountId == accountId && !e.IsDeleted)
                .Include(e => e.Tags)
                .Include(e => e.AccessRights);

            // Under deny-all, non-system roles see an environment only if it has an allowed View
            // row for their role. Otherwise an environment is hidden only by a View row for the
            // role with Allowed false. Example: with no row for the role, the environment is
            // hidden in the first mode and visible in the second.
            if (securityContext.HasPermission("DenyAllProjectsEnvironments") && !securityContext.Membership.Role.IsSystem)
            {
                //WHERE
                return envQuery
                    .Where(env => env.AccessRights.Any(ar => ar.RoleId == securityContext.Membership.RoleId && ar.RightName == "View" && ar.Allowed))
                    .OrderBy(e => e.Name).ToList();
            }
            else
            {
                //WHERE
                return envQuery
                    .Where(env => !env.AccessRights.Any(ar => ar.RoleId == securityContext.Membership.RoleId && ar.RightName == "View" && ar.Allowed == false))
                    .OrderBy(e => e.Name).ToList();
            }
        }

        /// <summary>
        /// Same visibility rules as GetEnvironments, plus optional name and tag filters and paging;
        /// totalPages is returned through the out parameter.
        /// </summary>
        public IList<DeploymentEnvironment> GetEnvironmentsPaged(ISecurityContext securityContext, User user, string filterByName, string filterByTag, int pageIndex, int? pageSize, out int totalPages)
        {
            // Only the account is checked; the exception reports the parameter name "account".
            if (securityContext.Account == null)
            {
                throw new ArgumentNullException("account");
            }

            totalPages = 0;
            var accountId = securityContext.Account.AccountId;

            IQueryable<DeploymentEnvironment> envQuery = environmentRepository
                .GetMany(e => e.AccountId == accountId && !e.IsDeleted)
                .OrderBy(p => p.Name)
                .Include(p => p.Tags)
                .Include(e => e.AccessRights);

            if (securityContext.HasPermission("DenyAllProjectsEnvironments") && !securityContext.Membership.Role.IsSystem)
            {
                //WHERE
                envQuery = envQuery.Where(env => env.AccessRights.Any(ar => ar.RoleId == securityContext.Membership.RoleId && ar.RightName == "View" && ar.Allowed));
            }
            else
            {
                //WHERE
                envQuery = envQuery.Where(env => !env.AccessRights.Any(ar => ar.RoleId == securityContext.Membership.RoleId && ar.RightName == "View" && ar.Allowed == false));
            }

            //WHERE
            if (!String.IsNullOrEmpty(filterByName))
            {
                // Substring match through SQL LIKE: filter "web" matches names containing "web"
                // anywhere.
                envQuery = envQuery.Where(p => EF.Functions.Like(p.Name, string.Format("%{0}%", filterByName)));
            }

            //WHERE
            if (!String.IsNullOrEmpty(filterByTag))
            {
                // Keeps environments that have a tag whose name equals filterByTag.
                envQuery = envQuery.Where(e => e.Tags.Any(t => t.Name == filterByTag));
            }

            // Page size example: user PageSize 0 and pageSize null give 10; pageSize 250 is
            // clamped to 100 below; pageSize 0 or negative falls back to the user's value.
            var itemsPerPage = user.PageSize > 0 ? user.PageSize : 10;
            if (pageSize != null && pageSize.Value > 0)
            {
                itemsPerPage = pageSize.Value;
            }

            if (itemsPerPage > MAX_ENVIRONMENTS_PAGE_SIZE)
            {
                itemsPerPage = MAX_ENVIRONMENTS_PAGE_SIZE;
            }

            // Counting runs before Skip and Take, so the total covers the whole filtered set.
            // Example: 23 items at 10 per page give 3 pages; pageIndex 2 skips 20 and returns 3
            // items, and a higher pageIndex returns an empty list.
            var totalItems = envQuery.Count();
            totalPages = (int)Math.Ceiling(totalItems / (double)itemsPerPage);

            envQuery = envQuery.Skip(pageIndex * itemsPerPage).Take(itemsPerPage);

            return envQuery.ToList();
        }

        /// <summary>
        /// Returns the distinct tag names used on environments that the caller can see, using the
        /// same two visibility modes, applied through each tag's environment.
        /// </summary>
        public IList<string> GetEnvironmentTags(ISecurityContext securityContext)
        {
            var accountId = securityContext.Account.AccountId;

            var tagsQuery = environmentTagRepository
                .GetMany(tag => tag.DeploymentEnvironment.AccountId == accountId && tag.DeploymentEnvironment.IsDeleted == false);

            if (securityContext.HasPermission("DenyAllProjectsEnvironments") && !securityContext.Membership.Role.IsSystem)
            {
                //WHERE
                tagsQuery = tagsQuery
                    .Where(t => t.DeploymentEnvironment.AccessRights.Any(ar => ar.RoleId == securityContext.Membership.RoleId && ar.RightName == "View" && ar.Allowed));
            }
            else
            {
                //WHERE
                tagsQuery = tagsQuery
                    .Where(t => !t.DeploymentEnvironment.AccessRights.Any(ar => ar.RoleId == securityContext.Membership.RoleId && ar.RightName == "View" && ar.Allowed == false));
            }

            // Names are sorted and collapsed, so a tag used on several environments appears once.
            return tagsQuery.OrderBy(t => t.Name).Select(t => t.Name).Distinct().ToList();
        }

        /// <summary>
        /// Returns environments that apply to the project. AllProjects always matches.
        /// SelectedProjects matches when the project is listed, and ExcludeProjects matches when it
        /// is not. Example: SelectedProjects with projects 5 and 7 matches projectId 7, while
        /// ExcludeProjects with project 7 does not.
        /// </summary>
        public IList<DeploymentEnvironmentModel> GetProjectEnvironments(ISecurityContext securityContext, int projectId)
        {
            var accountId = securityContext.Account.AccountId;

            var envQuery = environmentRepository
                .GetMany(e => e.AccountId == accountId && !e.IsDeleted && (
                    e.ProjectsMode == DeploymentEnvironmentProjectsMode.AllProjects ||
                    (e.ProjectsMode == DeploymentEnvironmentProjectsMode.SelectedProjects && e.Projects.Any(p => p.ProjectId == projectId)) ||
                    (e.ProjectsMode == DeploymentEnvironmentProjectsMode.ExcludeProjects && !e.Projects.Any(p => p.ProjectId == projectId))
                ))
                .Include(e => e.Tags);

            if (securityContext.HasPermission("DenyAllProjectsEnvironments") && !securityContext.Membership.Role.IsSystem)
            {
                // Under deny-all, the role must have allowed rows for both View and Deploy, so the
                // count must reach 2; an environment with only View allowed is left out.
                return envQuery
                    .Where(env => env.AccessRights.Count(ar => ar.RoleId == securityContext.Membership.RoleId && (ar.RightName == "View" || ar.RightName == "Deploy") && ar.Allowed) == 2)
                    .OrderBy(e => e.Name)
                    .ToList()
                    .Select(env => ToListModel(env))
                    .ToList();
            }
            else
            {
                // In the default mode, an explicit deny of either View or Deploy for the role
                // hides the environment.
                return envQuery
                    .Where(env => !env.AccessRights.Any(ar => ar.RoleId == securityContext.Membership.RoleId && (ar.RightName == "View" || ar.RightName == "Deploy") && ar.Allowed == false))
                    .OrderBy(e => e.Name)
                    .ToList()
                    .Select(env => ToListModel(env))
                    .ToList();
            }
        }

        public IList<DeploymentEnvironmentModel> GetEnvironmentsStoredProc(ISecurityContext securityContext)
        {
            // Same visibility decision as the LINQ queries, passed to the repository as a flag
            // along with account and role ids.
            return environmentRepository.GetEnvironments(securityContext.Account.AccountId, securityContext.Membership.RoleId, securityContext.HasPermission("DenyAllProjectsEnvironments") && !securityContext.Membership.Role.IsSystem);
        }

        /// <summary>
        /// Paged variant backed by the repository, using the same page size rules as
        /// GetEnvironmentsPaged; the repository receives a row offset of pageIndex times
        /// itemsPerPage.
        /// </summary>
        public EnvironmentsPagedResults GetEnvironmentsPagedStoredProc(ISecurityContext securityContext, User user, string filterByName, string filterByTag, int pageIndex, int? pageSize)
        {
            if (securityContext == null)
            {
                throw new ArgumentNullException("securityContext");
            }

            var itemsPerPage = user.PageSize > 0 ? user.PageSize : 10;
            if (pageSize != null && pageSize.Value > 0)
            {
                itemsPerPage = pageSize.Value;
            }

            if (itemsPerPage > MAX_ENVIRONMENTS_PAGE_SIZE)
            {
                itemsPerPage = MAX_ENVIRONMENTS_PAGE_SIZE;
            }

            var environments = environmentRepository.GetEnvironmentsPaged(securityContext.Account.AccountId, securityContext.Membership.RoleId, securityContext.HasPermission("DenyAllProjectsEnvironments") && !securityContext.Membership.Role.IsSystem, pageIndex * itemsPerPage, itemsPerPage, filterByName, filterByTag);
            environments.HasPreviousPage = pageIndex > 0;
            // Example: TotalPages 3 gives HasNextPage true at pageIndex 1 and false at pageIndex
            // 2.
            environments.HasNextPage = pageIndex + 1 < environments.TotalPages;

            foreach (var environment in environments.List)
            {
                // Each row's raw access rights are converted into models and turned into a
                // security descriptor for the caller's account.
                environment.SecurityDescriptor = GetSecurityDescriptor(securityContext.Account, environment.AccessRights.Select(r => new DeploymentEnvironmentAccessRightModel()
                {
                    RoleId = r.RoleId,
                    RightName = r.RightName,
                    Allowed = r.Allowed
                }));
                // The raw rights are cleared after use, so the result carries only the descriptor.
                environment.AccessRights = null;
            }

            return environments;
        }

        public DeploymentEnvironment GetEnvironmentByName(Account account, string environmentName)
        {
            if (account == null)
            {
                throw new ArgumentNullException("account");
            }

            // Name lookup within one account that skips soft-deleted environments.
            return environmentRepository.Get(env => env.AccountId == account.AccountId && env.Name == environmentName && !env.IsDeleted);
        }

        public DeploymentEnvironment GetEnvironmentByAccessKey(string accessKey)
        {
            if (accessKey == null)
            {
                throw new ArgumentNullException("accessKey");
            }

            // Access keys are stored encrypted, so the lookup encrypts the given key and compares
            // ciphertexts. A match therefore requires Encrypt to produce the same output for the
            // same input.
            var encodedAccessKey = encryptionService.Encrypt(accessKey);
            return environmentRepository.Get(env => env.EnvironmentAccessKey == encodedAccessKey && !env.IsDeleted);
        }

        public DeploymentEnvironment GetEnvironment(int environmentId)
        {
            // Soft-deleted environments are not returned.
            return environmentRepository.Get(e => e.DeploymentEnvironmentId == environmentId && !e.IsDeleted);
        }

        public async Task<DeploymentEnvironment> AddEnvironment(Account account, AddEnvironmentRequest request)
        {
            if (account.Unverified)
            {
                throw new AccountUnverifiedException("Activate LandeDex account to add new deployment environment.");
            }

            if (account.Blocked)
            {
                throw new AccountBlockedException();
            }

            // This check does not filter on IsDeleted, but DeleteEnvironment appends a GUID to a
            // deleted environment's name, so that name can be used again.
            var env = environmentRepository.Get(p => p.Name == request.Name && p.AccountId == account.AccountId);
            if (env != null)
            {
                throw new ArgumentException("Deployment environment with specified name already exists.");
            }

            // Flagged values are encrypted in place on the request, so the caller's request object
            // holds ciphertext after this call.
            EncryptSettings(request.Settings.EnvironmentVariables);
            EncryptSettings(request.Settings.ProviderSettings);
            if (request.Settings.Notifications != null)
            {
                Func<string, string> encrypt = (string data) => encryptionService.Encrypt(data);

                foreach (var notification in request.Settings.Notifications)
                {
                    notification.Settings.Encode(encrypt);
                }
            }

            var environment = new DeploymentEnvironment();
            // A fresh access key is generated and stored only in encrypted form; ToModel decrypts
            // it for display.
            environment.EnvironmentAccessKey = encryptionService.Encrypt(StringExtensions.GenerateId());
            environment.Account = account;
            environment.Name = request.Name;
            environment.Provider = request.Provider;
            environment.Settings = new DeploymentEnvironmentSettings()
            {
                SettingsJson = encryptionService.Encrypt(JsonUtility.Serialize(request.Settings))
            };
            environment.Created = DateTime.UtcNow;


            environmentRepository.Add(environment);

            // Commit happens before the event, so no event is raised if Commit throws.
            Save();

            await accountEvents.EnvironmentAdded(account.AccountId, new EnvironmentAddedEventArgs()
            {
                Environment = ToListModel(environment)
            });

            return environment;
        }

        /// <summary>
        /// Replaces the name, settings, access rights, project selection and tags of an existing
        /// environment, then commits once and raises an update event.
        /// </summary>
        public async Task<DeploymentEnvironment> UpdateEnvironment(DeploymentEnvironment environment, UpdateEnvironmentRequest update)
        {
            if (environment.Account.Unverified)
            {
                throw new AccountUnverifiedException("Activate LandeDex account to update deployment environment.");
            }

            if (environment.Account.Blocked)
            {
                throw new AccountBlockedException();
            }

            // The environment being updated is excluded, so keeping its current name passes this
            // check.
            var env = environmentRepository.Get(p => p.Name == update.Name && p.AccountId == environment.AccountId && p.DeploymentEnvironmentId != environment.DeploymentEnvironmentId);
            if (env != null)
            {
                throw new ArgumentException("Deployment environment with specified name already exists.");
            }

            EncryptSettings(update.Settings.EnvironmentVariables);
            EncryptSettings(update.Settings.ProviderSettings);
            if (update.Settings.Notifications != null)
            {
                Func<string, string> encrypt = (string data) => encryptionService.Encrypt(data);

                foreach (var notification in update.Settings.Notifications)
                {
                    notification.Settings.Encode(encrypt);
                }
            }

            environment.Name = update.Name;
            environment.Settings.SettingsJson = encryptionService.Encrypt(JsonUtility.Serialize(update.Settings));
            // A null or empty key in the update keeps the existing access key.
            if (!String.IsNullOrEmpty(update.EnvironmentAccessKey))
            {
                environment.EnvironmentAccessKey = encryptionService.Encrypt(update.EnvironmentAccessKey);
            }

            environment.Updated = DateTime.UtcNow;

            //Update AccessRights
            foreach (var ar in environment.AccessRights.ToList())
            {
                deploymentEnvironmentAccessRightRepository.Delete(ar);
            }

            if (update.SecurityDescriptor != null)
            {
                // Admin entries are skipped, and rights with Allowed null are not stored; only
                // explicit true or false values become rows.
                foreach (var roleAce in update.SecurityDescriptor.RoleAces.Where(ra => !ra.IsAdmin))
                {
                    var aceAccessRights = roleAce.AccessRights.Where(ar => ar.Allowed != null);
                    foreach (var accessRight in aceAccessRights)
                    {
                        environment.AccessRights.Add(new DeploymentEnvironmentAccessRight()
                        {
                            DeploymentEnvironment = environment,
                            RoleId = roleAce.RoleId,
                            RightName = accessRight.Name,
                            Allowed = accessRight.Allowed.Value
                        });
                    }
                }
            }

            //Update Projects
            environment.ProjectsMode = update.ProjectsMode;
            // The project list is rebuilt from scratch. Only modes greater than AllProjects add
            // projects, and only entries with IsSelected true are added.
            environment.Projects.Clear();
            if (update.ProjectsMode > DeploymentEnvironmentProjectsMode.AllProjects && update.Projects != null)
            {
                foreach (var project in update.Projects.Where(p => p.IsSelected == true))
                {
                    environment.Projects.Add(new DeploymentEnvironmentProject()
                    {
                        DeploymentEnvironmentId = environment.DeploymentEnvironmentId,
                        ProjectId = project.ProjectId
                    });
                }
            }

            //Update Tags
            var newTags = (update.Tags ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim());
            foreach (var tag in environment.Tags.ToList()) // Delete tags
            {
                // Comparison ignores case, so changing "Prod" to "prod" keeps the existing tag
                // with its old spelling.
                if (!newTags.Any(t => t.Equals(tag.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    // The tag is deleted through its repository and also removed from the loaded
                    // collection, so the add loop below sees the current set.
                    environmentTagRepository.Delete(tag);
                    environment.Tags.Remove(tag);
                }
            }
            foreach (var tag in newTags) // Add new tags
            {
                // Checking against the live collection also drops duplicates within the input: in
                // the example above the second "prod" is skipped.
                if (!environment.Tags.Any(t => t.Name.Equals(tag, StringComparison.OrdinalIgnoreCase)))
                {
                    environment.Tags.Add(new DeploymentEnvironmentTag()
                    {
                        Name = tag
                    });
                }
            }

            Save();

            await accountEvents.EnvironmentUpdated(environment.AccountId, new EnvironmentUpdatedEventArgs()
            {
                Environment = ToListModel(environment)
            });

            return environment;
        }

        /// <summary>
        /// Encrypts flagged values in place. Values must be plaintext on entry, because a second
        /// pass would encrypt them again.
        /// </summary>
        private void EncryptSettings(IList<SecurableVariable> settings)
        {
            foreach (var envvar in settings)
            {
                if (envvar.Value.IsEncrypted)
                {
                    envvar.Value.Value = encryptionService.Encrypt(envvar.Value.Value);
                }
            }
        }

        /// <summary>
        /// Marks environment for deletion and initiates delayed delete job.
        /// </summary>
        public async Task DeleteEnvironment(DeploymentEnvironment environment)
        {
            if (environment.Account.Unverified)
            {
                throw new AccountUnverifiedException("Activate LandeDex account to delete deployment environment.");
            }

            if (environment.Account.Blocked)
            {
                throw new AccountBlockedException();
            }

            // A GUID suffix frees the name for the uniqueness checks in AddEnvironment and
            // UpdateEnvironment, which do not exclude deleted rows.
            environment.Name += "-" + Guid.NewGuid().ToString();
            // A random replacement key means the previous access key no longer matches this
            // environment.
            environment.EnvironmentAccessKey = encryptionService.Encrypt(Guid.NewGuid().ToString());
            environment.IsDeleted = true;

            // The deleted flag is committed before the queue message is sent, so it is already
            // persisted when the message goes out.
            Save();

            var buildManagerQueue = appSettings.GetSetting("Messaging.BuildManagerQueueName");
            // The message names the operation and the environment id. The queue name comes from
            // application settings.
            await queueService.SendMessageAsync(buildManagerQueue
                , false
                , null
                , new Dictionary<string, object>
                {
                    {"Operation", "DeleteEnvironment" },
                    {"EnvironmentId", environment.DeploymentEnvironmentId }
                }
            );

            await accountEvents.EnvironmentDeleted(environment.AccountId, new EnvironmentDeletedEventArgs()
            {
                DeploymentEnvironmentId = environment.DeploymentEnvironmentId 
            });
        }

        /// <summary>
        /// Deletes environment, its deployments and everything else related to it.
        /// </summary>
        /// <remarks>
        /// This is long running operation, normally scheduled async using message queue.
        /// Must NOT be called from web API to avoid HTTP timeouts.
        /// </remarks>
        public async Task DeleteEnvironmentInternal(int environmentId)
        {
            Trace.TraceInformation("Deleting environment: {0}", environmentId);

            // No IsDeleted filter here, because the environment has normally been marked deleted
            // by DeleteEnvironment already.
            var environment = environmentRepository.Get(e => e.DeploymentEnvironmentId == environmentId);
            if (environment == null)
            {
                Trace.TraceWarning("Cannot delete inexisting environment: {0}", environmentId);
                return;
            }

            Trace.TraceInformation("Deleting environment deployments: {0}", environmentId);
            // The collection is copied to a list, so the loop does not enumerate the live
            // collection while deletions run; each deployment is deleted and awaited in turn.
            foreach (var deployment in environment.Deployments.ToList())
            {
                await deploymentDeletionService.DeleteDeployment(deployment);
            }

            Trace.TraceInformation("Environment deleted: {0}", environmentId);
        }

        public string GetDeploymentEnvironmentUrl(DeploymentEnvironment environment)
        {
            // The application URL from general settings is combined with the id, for example id 42
            // gives "{ApplicationUrl}/environment/42"; a trailing slash in the setting produces a
            // double slash.
            string serverUrl = systemSettings.GetGeneralSettings().ApplicationUrl;
            return String.Format("{0}/environment/{1}", serverUrl, environment.DeploymentEnvironmentId);
        }

        /// <summary>
        /// Commits all pending changes made through any repository that shares this unit of work.
        /// </summary>
        private void Save()
        {
            unitOfWork.Commit();
        }
    }
}
