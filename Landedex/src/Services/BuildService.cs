/*
 * Turns a commit into a queued build, and marks a build job as started when its worker reports in.
 * CreateBuild runs a chain of refusal checks and reads the project configuration. It can also
 * fetch and parse a YAML configuration and pick the entry for the branch. Then, under a
 * per-project lock, it numbers and versions the build, expands the matrix into jobs and saves
 * everything with one Save call. Non-fatal problems gathered along the way make the new build a
 * failed build rather than a queued one, and the events, commit status and queue messages that
 * follow depend on that outcome. ReportBuildJobStarting works in its own lifetime scope: it moves
 * a starting job, and its build, to running, schedules a timeout cancel message and commits before
 * awaiting its notifications.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Services.Builds;
using Autofac;
using Landedex.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Landedex.Services
{
    public partial class BuildService : IBuildService
    {
        /// <summary>
        /// Interactive callers get exceptions where automatic callers get null or a logged warning.
        /// Branch or YAML rules can also return a build that was never added to the repository.
        /// Otherwise a saved build comes back, queued or failed. A non-zero incompleteBuildId makes
        /// this a rebuild of that build, reusing its version and number.
        /// </summary>
        public async Task<Build> CreateBuild(Project project, string buildBranch, VcsCommit commit, bool interactive,
            IDictionary<string, string> environmentVariables = null, int incompleteBuildId = 0)
        {
            Trace.TraceInformation("Create new build (projectId={0}, buildBranch={1}, commit={2})", project.ProjectId, buildBranch, GetCommitId(commit));

            var account = project.Account;
            // The unverified and blocked checks throw for every caller, interactive or not, unlike
            // the later plan and trial checks.
            if (account.Unverified)
            {
                throw new AccountUnverifiedException("Activate LandeDex account to start a new build.");
            }

            if (account.Blocked)
            {
                throw new AccountBlockedException();
            }

            await licenseClientService.CheckLicense();

            // find and set valid version for retry
            Build incompleteBuild = null;
            string incompleteBuildVersion = "";
            // Zero means a new build. The old version is copied now because the rebuild step
            // further down appends a random suffix to incompleteBuild.Version before the new build
            // takes the version over.
            if (incompleteBuildId != 0)
            {
                incompleteBuild = GetBuild(incompleteBuildId);
                incompleteBuildVersion = incompleteBuild.Version;
            }

            // True for manual builds, or when the caller's variables hold the scheduled-build key
            // with a value equal to "true" ignoring case. For example, "True" counts and "yes"
            // does not. Scheduled builds then pass the YAML and branch skip rules the same way
            // manual ones do.
            bool interactiveOrScheduled = interactive || 
                                          environmentVariables != null && 
                                          environmentVariables.Any() && 
                                          environmentVariables.ContainsKey(LANDEDEX_SCHEDULED_BUILD_VARIABLE) &&
                                          string.Equals(environmentVariables[LANDEDEX_SCHEDULED_BUILD_VARIABLE], "true", StringComparison.OrdinalIgnoreCase);

            if (project.IsPrivateRepository && !account.Plan.PrivateRepositoriesAllowed)
            {
                // Interactive callers see the refusal as an exception. Automatic ones only leave a
                // trace warning and get null.
                if (interactive)
                {
                    throw new BusinessLogicException("Projects with private repositories are not allowed on '{0}' plan.", account.Plan.Name);
                }
                Trace.TraceWarning("Projects with private repositories are not allowed on '{0}' plan (ProjectId={1}).", account.Plan.Name, project.ProjectId);
                return null;
            }

            // A disabled project still builds when the build is started interactively.
            if (project.IsDisabled && !interactive)
            {
                Trace.TraceWarning("Build was not started because project is disabled (projectId={0}, buildBranch={1}, commit={2})", project.ProjectId, buildBranch, GetCommitId(commit));
                return null;
            }

            // A limit of -1 turns the trial cap off. Otherwise the count covers builds of every
            // project in the account: with TrialBuildsNumber 20 and 20 builds already stored, the
            // next one is refused.
            if (project.Account.PlanStatus == "trial" && project.Account.Plan.TrialBuildsNumber != -1 && 
                buildRepository.GetMany(b => b.Project.AccountId == project.AccountId).Count() >= project.Account.Plan.TrialBuildsNumber)
            {
                if (interactive)
                {
                    throw new BusinessLogicException("Total number of builds ({0}) allowed for the trial has been reached. Please contact LandeDex team to extend your trial.", project.Account.Plan.TrialBuildsNumber);
                }

                Trace.TraceWarning("Total number of builds allowed for the trial has been reached (projectId={0}, buildBranch={1}, commit={2})", project.ProjectId, buildBranch, GetCommitId(commit));
                return null;
            }

            // using repository provider to retrieve commit info
            if (commit == null)
            {
                try
                {
                    var sourceControlProvider = scope.ResolveOptionalKeyed<ISourceControlProvider>(project.RepositoryType);
                    // An empty or null buildBranch falls back to the project's default repository
                    // branch.
                    var commitBranch = string.IsNullOrEmpty(buildBranch) ? project.RepositoryBranch : buildBranch;
                    try
                    {
                        commit = await sourceControlProvider.GetLastCommit(project, commitBranch);
                    }
                    catch (NotImplementedException)
                    {
                        // A provider that throws NotImplementedException still lets the build be
                        // created. It gets a placeholder commit with no id, the message
                        // "Pending..." and the current UTC time.
                        commit = new VcsCommit { CommitId = null, Branch = commitBranch, Message = "Pending...", AuthorName = null, CommitterName = null, Timestamp = DateTime.UtcNow };
                    }
                    catch (Exception e)
                    {
                        // Any other provider failure is wrapped with the repository type and name.
                        // The outer catch then rethrows for interactive callers or returns null.
                        throw new BusinessLogicException("Cannot read last commit information from {0} repository {1}: {2}", project.RepositoryType.Capitalize(), project.RepositoryName, e.Message);
                    }

                    if (commit == null)
                    {
                        // This is thrown inside the outer try, so automatic callers get null here
                        // as well.
                        throw new BusinessLogicException("Branch was not found or repository is empty.");
                    }
                }
                catch (Exception ex)
                {
                    if (interactive)
                    {
                        throw;
                    }
                    Trace.TraceError("Build creation aborted (projectId={0}, buildBranch={1}, commit={2}, exception={3})", project.ProjectId, buildBranch, GetCommitId(commit), ex);
                    return null;
                }
            }

            // The build exists only in memory until it is added to the repository inside the
            // project lock further down, so every early return before that point leaves nothing
            // saved.
            var build = new Build
            {
                Project = project,
                Status = "queued",
                Created = DateTime.UtcNow,
                Branch = commit.Branch,
                Tag = commit.Tag,
                Message = commit.Message,
                CommitId = commit.CommitId,
                Committed = commit.Timestamp,
                AuthorName = commit.AuthorName,
                AuthorEmail = commit.AuthorEmail,
                AuthorUsername = commit.AuthorUsername,
                CommitterName = commit.CommitterName,
                CommitterEmail = commit.CommitterEmail,
                CommitterUsername = commit.CommitterUsername,
                PullRequestId = commit.PullRequestId,
                PullRequestName = commit.PullRequestName,
                PullRequestHeadCommitId = commit.PullRequestHeadCommitId,
                PullRequestHeadRepository = commit.PullRequestHeadRepository,
                PullRequestHeadBranch = commit.PullRequestHeadBranch
            };

            // Non-interactive failures from the YAML, selection and version steps land here
            // instead of aborting. When any are present, the build is saved as failed with one
            // error message per entry, and none of its new jobs are attached or queued.
            var buildCreateExceptions = new List<Exception>();
            
            // reading build configuration and overriding environment variables
            BuildConfigurationModel buildConfiguration = null;
            try
            {
                // The inner catch gives any read or deserialize failure one user-facing message.
                // The outer catch then decides between rethrowing and returning null.
                try
                {
                    var buildConfigurationJson = project.Configuration.ConfigurationJson;
                    try
                    {
                        // When decryption throws, the stored text is deserialized as it is.
                        buildConfigurationJson = encryptionService.Decrypt(buildConfigurationJson);
                    }
                    catch
                    {
                    }

                    buildConfiguration = JsonUtility.Deserialize<BuildConfigurationModel>(buildConfigurationJson);
                }
                catch (Exception ex)
                {
                    throw new BuildException("Error deserializing project configuration. Please contact LandeDex support team.", ex);
                }
            }
            catch (Exception ex)
            {
                if (interactive)
                {
                    throw;
                }
                Trace.TraceError("Build creation aborted (projectId={0}, buildBranch={1}, commit={2}, exception={3})", project.ProjectId, buildBranch, GetCommitId(commit), ex);
                return null;
            }

            // getting yml configuration
            IList<BuildConfigurationModel> yamlConfigs = null;
            // Used only in the event log message written when no YAML file is found.
            string supposedlYmlFileName = string.IsNullOrEmpty(project.CustomYmlName) ? "'landedex.yml' or '.landedex.yml'" : "'" + project.CustomYmlName + "'";
            string actualYmlFileName = "";
            // For example, details holding event=push become "\nWebhook details:\n  event: push".
            // With no details the suffix is an empty string.
            string webhookDetails = commit.WebhookDetails != null && commit.WebhookDetails.Count > 0
                ? "\nWebhook details:\n" + String.Join(Environment.NewLine, commit.WebhookDetails.Select(kvp => "  " + kvp.Key + ": " + kvp.Value))
                : "";
            // When the YAML is ignored, yamlConfigs stays null and the build runs on the project
            // configuration alone.
            if (!build.Project.IgnoreLandedexYml)
            {
                try
                {
                    string yamlConfigFile = commit.LandedexYml;
                    // A commit that already carries YAML content skips the fetch entirely.
                    if (yamlConfigFile == null)
                    {
                        var repositoryType = build.Project.RepositoryType;
                        var sourceControlProvider = scope.ResolveOptionalKeyed<ISourceControlProvider>(repositoryType);
                        bool ymlFromUrl = false;

                        if (!string.IsNullOrEmpty(build.Project.CustomYmlName))
                        {
                            if (build.Project.CustomYmlName.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || 
                                build.Project.CustomYmlName.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                            {
                                // getting yml from http/https
                                yamlConfigFile = await GetLandedexYmlFromHttp(build.Project.CustomYmlName);
                                actualYmlFileName = build.Project.CustomYmlName;
                                ymlFromUrl = true;
                            }
                        }

                        if (!ymlFromUrl)
                        {
                            // getting yml from repository
                            var yamlFromRepo = await GetLandedexYmlFromRepo(project, build, repositoryType, sourceControlProvider);
                            yamlConfigFile = yamlFromRepo.YamlContent;
                            // The file name is taken from the repository result only when content
                            // came back, so a missing file leaves the name empty for later
                            // messages.
                            actualYmlFileName = yamlConfigFile != null ? yamlFromRepo.YamlFileName : actualYmlFileName;
                        }
                    }                    

                    if (yamlConfigFile != null)
                    {
                        try
                        {
                            yamlConfigs = YamlConfiguration.Parse(yamlConfigFile);
                        }
                        catch (Exception ex)
                        {
                            // The YamlParseException type later selects the "Error parsing
                            // landedex.yml" commit status.
                            throw new YamlParseException(string.Format("Error parsing landedex.yml: {0}", ex.Message));
                        }
                    }
                    else
                    {
                        // no landedex.yml found

                        if (project.SkipBranchesWithoutLandedexYml && !interactiveOrScheduled)
                        {
                            // This skip happens only when the project opts to skip branches
                            // without the file and the build is neither manual nor scheduled. The
                            // warning goes to the project event log.
                            eventLog.Warning(EventLogSource.Project, project.ProjectId, $"Commit \"{GetCommitId(commit, 8)}\" of branch \"{commit.Branch}\" skipped as \"Skip branches without landedex.yml\" is checked", 
                                "YAML file " + supposedlYmlFileName + " was not found" + webhookDetails);
                            // The returned build was never added to the repository, so nothing is
                            // queued or saved for this commit.
                            return build;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Interactive callers see YAML fetch and parse errors. For other callers the
                    // error is recorded and creation continues with the project configuration,
                    // which ends in a failed build.
                    if (interactive)
                    {
                        throw;
                    }
                    Trace.TraceWarning("Non-fatal error while creating new build (projectId={0}): {1}", project.ProjectId, ex);
                    buildCreateExceptions.Add(ex);
                }
            }
            
            // The project format is the default. A non-empty VersionFormat on the final
            // configuration replaces it further down.
            var versionFormat = project.VersionFormat;
            
            // apply branch settings on configuration
            try
            {
                BuildConfigurationModel yamlConfig = null;
                // Stays true for zero or one YAML entries. It becomes false for a file with
                // several entries and is passed to ShouldFilter in that state.
                bool matchFound = true;

                // apply specific settings from yaml config matching current branch
                if (yamlConfigs != null && yamlConfigs.Count == 1)
                {
                    // A single entry is used as it is. Its own branch rules are not checked here.
                    yamlConfig = yamlConfigs[0];
                }
                else if (yamlConfigs != null && yamlConfigs.Count > 1)
                {
                    // Selection makes three passes, each taking the first hit in file order and
                    // skipping entries with matrix-only or matrix-except rules: include entries
                    // whose list matches the branch, then exclude entries whose list does not
                    // match it, then entries with no branch mode. For example, with [include
                    // master, exclude master, no rules], branch "master" picks the first entry and
                    // branch "dev" picks the second.
                    matchFound = false;
                    
                    // 1. include configurations (exclude matrix-specific configurations)
                    foreach (var config in yamlConfigs.Where(config => 
                        !config.MatrixOnly.Any() && 
                        !config.MatrixExcept.Any() &&
                        config.BranchesMode == "include"))
                    {
                        // An include entry without a branch list can never be chosen.
                        if (config.IncludeBranches != null)
                        {
                            // Each pattern is tested with IsMatchRegexOrString. A build without a
                            // branch matches no include list.
                            bool yamlConfigMatch = config.IncludeBranches.Any(includeBranch => build.Branch != null && build.Branch.IsMatchRegexOrString(includeBranch.Value));
                            if (yamlConfigMatch)
                            {
                                yamlConfig = config;
                                break;
                            }
                        }
                    }

                    // 2. exclude configurations (exclude matrix-specific configurations)
                    if (yamlConfig == null)
                    {
                        foreach (var config in yamlConfigs.Where(config => 
                            !config.MatrixOnly.Any() && 
                            !config.MatrixExcept.Any() &&
                            config.BranchesMode == "exclude"))
                        {
                            if (config.ExcludeBranches != null)
                            {
                                // A build without a branch matches no pattern, so it gets the
                                // first exclude entry that has a list.
                                bool yamlConfigMatch = !config.ExcludeBranches.Any(excludeBranch => build.Branch != null && build.Branch.IsMatchRegexOrString(excludeBranch.Value));
                                if (yamlConfigMatch)
                                {
                                    yamlConfig = config;
                                    break;
                                }
                            }
                        }                       
                    }

                    // 3. config without branch rules (exclude matrix-specific configurations)
                    if (yamlConfig == null)
                    {
                        yamlConfig = yamlConfigs.FirstOrDefault(config => 
                            config.BranchesMode == null && 
                            !config.MatrixOnly.Any() && 
                            !config.MatrixExcept.Any());
                    }

                    // 4. skipping build if no configuration matches current branch, unless build is manual or scheduled
                    if (yamlConfig == null && !interactiveOrScheduled)
                    {
                        // Builds one log line per entry, such as "YamlConfig=0;
                        // BranchesMode=include, IncludeBranches=master, ExcludeBranches=". Manual
                        // and scheduled builds never reach this block; when nothing matches, they
                        // keep using the project configuration.
                        var details = new StringBuilder();
                        for (int i = 0; i < yamlConfigs.Count; i++)
                        {
                            var detail = string.Format("YamlConfig={0}; BranchesMode={1}, IncludeBranches={2}, ExcludeBranches={3}\n", i, yamlConfigs[i].BranchesMode, String.Join("; ", yamlConfigs[i].IncludeBranches.Select(ib => ib.Value).ToArray()), String.Join("; ", yamlConfigs[i].ExcludeBranches.Select(ib => ib.Value).ToArray()));
                            details.Append(detail);
                        }

                        eventLog.Warning(EventLogSource.Project, project.ProjectId, $"Commit \"{GetCommitId(commit, 8)}\" skipped as branch \"{commit.Branch}\" does not match any configuration",
                            $"Multiple configurations in \"{actualYmlFileName}\", branch \"{commit.Branch}\" does not match any" + 
                            "\nDocumentation: https://www.buildservice.example/docs/branches/#conditional-build-configuration " + webhookDetails);
                        // As with the missing-file skip, this build was never added to the
                        // repository.
                        return build;
                    }
                }

                // overriding project environment variables with yml environment variables
                if (yamlConfig != null)
                {
                    // Project-level variables win here. Each one overwrites the value and
                    // encryption flag of a YAML variable with the same name, compared ignoring
                    // case, and is appended when the YAML has no such variable.
                    foreach (var variable in buildConfiguration.EnvironmentVariables)
                    {
                        var ymlVariable = yamlConfig.EnvironmentVariables.FirstOrDefault(v => v.Name.Equals(variable.Name, StringComparison.OrdinalIgnoreCase));
                        if (ymlVariable != null)
                        {
                            ymlVariable.Value.Value = variable.Value.Value;
                            ymlVariable.Value.IsEncrypted = variable.Value.IsEncrypted;
                        }
                        else
                        {
                            yamlConfig.EnvironmentVariables.Add(new SecurableVariable
                            {
                                Name = variable.Name,
                                Value = new SecurableValue
                                {
                                    Value = variable.Value.Value,
                                    IsEncrypted = variable.Value.IsEncrypted
                                }
                            });   
                        }
                    }

                    // Project notifications are appended to the YAML entry's own list.
                    foreach (var notification in buildConfiguration.Notifications as IEnumerable<NotificationEntry>)
                    {
                        yamlConfig.Notifications.Add(notification);
                    }

                    // The credential group (email, password and both register flags) is copied as
                    // a whole, and only when the project email has a non-empty value. Otherwise
                    // the YAML values stay.
                    if (buildConfiguration.XamarinEmail != null && !string.IsNullOrEmpty(buildConfiguration.XamarinEmail.Value))
                    {
                        yamlConfig.XamarinEmail = buildConfiguration.XamarinEmail;
                        yamlConfig.XamarinPassword = buildConfiguration.XamarinPassword;
                        yamlConfig.XamarinRegisterAndroidProduct = buildConfiguration.XamarinRegisterAndroidProduct;
                        yamlConfig.XamarinRegisterIosProduct = buildConfiguration.XamarinRegisterIosProduct;
                    }
                    
                    // From here on, the merged YAML entry is the build configuration, so later
                    // steps read YAML and project settings through one object.
                    buildConfiguration = yamlConfig;
                }

                // A true result returns the build unsaved, as the branch skips do. ShouldFilter
                // receives the merged configuration, the branch and the matchFound flag.
                if (await ShouldFilter(buildConfiguration, commit, project, interactiveOrScheduled, matchFound, build.Branch, actualYmlFileName, webhookDetails))
                {
                    return build;
                }

                // setting pull request commit environment variables
                AddVariableFromCommit(commit.PullRequestHeadCommitId, buildConfiguration, LANDEDEX_PULL_REQUEST_HEAD_COMMIT);
                AddVariableFromCommit(commit.PullRequestHeadRepository, buildConfiguration, LANDEDEX_PULL_REQUEST_HEAD_REPO_NAME);
                AddVariableFromCommit(commit.PullRequestHeadBranch, buildConfiguration, LANDEDEX_PULL_REQUEST_HEAD_REPO_BRANCH);

                // setting custom environment variables
                if (environmentVariables != null)
                {
                    // Caller variables are applied last, so they beat both YAML and project
                    // values. A matching name, ignoring case, gets the new value with encryption
                    // turned off; any other name is appended as plain text. For example, {"X":
                    // "1"} replaces an encrypted X with a plain "1".
                    foreach (var ev in environmentVariables)
                    {
                        var variable = buildConfiguration.EnvironmentVariables.FirstOrDefault(v => v.Name.Equals(ev.Key, StringComparison.OrdinalIgnoreCase));
                        if (variable != null)
                        {
                            variable.Value.Value = ev.Value;
                            variable.Value.IsEncrypted = false;
                        }
                        else
                        {
                            buildConfiguration.EnvironmentVariables.Add(
                                new SecurableVariable
                                {
                                    Name = ev.Key,
                                    Value = new SecurableValue
                                    {
                                        Value = ev.Value,
                                        IsEncrypted = false
                                    }
                                });
                        }
                    }
                }

                // A non-empty version format from the final configuration replaces the project's
                // format.
                if (buildConfiguration != null && !string.IsNullOrEmpty(buildConfiguration.VersionFormat))
                {
                    versionFormat = buildConfiguration.VersionFormat;
                }    

                // These build-level flags come from the final configuration, whether YAML or
                // project.
                build.FastFinish = buildConfiguration.MatrixFastFinish;
                build.ConfigureNuGetAccountSource = buildConfiguration.ConfigureNuGetAccountSource;
                build.ConfigureNuGetProjectSource = buildConfiguration.ConfigureNuGetProjectSource;

                // setting build settings from configuration
                build.DisableNuGetPublishOnPullRequests = buildConfiguration.DisableNuGetPublishOnPullRequests;
                build.DisableNuGetPublishForOctopusPackages = buildConfiguration.DisableNuGetPublishForOctopusPackages;
            }
            catch (Exception ex)
            {
                // Failures in selection or merging are handled like YAML errors: rethrown for
                // interactive callers, otherwise recorded so the build ends up failed.
                if (interactive)
                {
                    throw;
                }
                Trace.TraceWarning("Non-fatal error while creating new build (projectId={0}): {1}", project.ProjectId, ex);
                buildCreateExceptions.Add(ex);
            }

            var accountQueuedJobs = new List<AccountQueuedJob>();

            if (incompleteBuild != null)
            {
                // A rebuild takes over the old build's version. Once no check has refused the
                // build, the old build gets 8 random letters appended and is soft-deleted and
                // saved, so the uniqueness check below, which ignores deleted builds, does not
                // match it.
                incompleteBuild.Version = incompleteBuild.Version + "-" + StringExtensions.GenerateRandomAlpha(8);
                incompleteBuild.IsDeleted = true;
                Save();
            }
            
            // The rest runs under a distributed lock keyed by the project. Concurrent creations
            // for one project therefore read NextBuildNumber, check version uniqueness and save
            // one after another.
            await cache.RunWithDistributedLockAsync(GetProjectMutex(project.ProjectId), async () =>
            {
                // Reloading inside the lock picks up a build number bumped by the previous holder
                // of the lock. A stale value could hand out the same number twice.
                projectRepository.Reload(project);

                // indexing branches, tags and pull requests and attaching them to build
                if (systemSettings.GetGeneralSettings().EnableBuildBranchesTagsIndexing)
                {
                    // if branch is set and new branch-build was not indexed yet
                    if (!String.IsNullOrEmpty(build.Branch))
                    {
                        // Branch, tag and pull request rows are looked up per project by name or
                        // id and created when absent. A new row gets FirstBuilt, and LastBuilt is
                        // refreshed on every build. New rows are only written by the Save at the
                        // end.
                        var branch = buildBranchRepository.Get(b => b.ProjectId == project.ProjectId && b.Name == build.Branch);
                        if (branch == null)
                        {
                            branch = new BuildBranch { ProjectId = project.ProjectId, Name = build.Branch, FirstBuilt = DateTime.UtcNow };
                            buildBranchRepository.Add(branch);
                        }
                        branch.LastBuilt = DateTime.UtcNow;
                        build.BuildBranch = branch;
                    }

                    // if tag is set and new branch-tag was not indexed yet
                    if (!String.IsNullOrEmpty(build.Tag))
                    {
                        var tag = buildTagRepository.Get(t => t.ProjectId == project.ProjectId && t.Name == build.Tag);
                        if (tag == null)
                        {
                            tag = new BuildTag { ProjectId = project.ProjectId, Name = build.Tag, FirstBuilt = DateTime.UtcNow };
                            buildTagRepository.Add(tag);
                        }
                        tag.LastBuilt = DateTime.UtcNow;
                        build.BuildTag = tag;
                    }

                    // if pull request is set and new pull request was not indexed yet
                    if (!String.IsNullOrEmpty(build.PullRequestId))
                    {
                        var pullRequest = buildPullRequestRepository.Get(p => p.ProjectId == project.ProjectId && p.Id == build.PullRequestId);
                        if (pullRequest == null)
                        {
                            pullRequest = new BuildPullRequest { ProjectId = project.ProjectId, Id = build.PullRequestId, FirstBuilt = DateTime.UtcNow };
                            buildPullRequestRepository.Add(pullRequest);
                        }
                        // The title is overwritten on every build, so the row keeps the latest
                        // pull request name.
                        pullRequest.Title = build.PullRequestName;
                        pullRequest.LastBuilt = DateTime.UtcNow;
                        build.BuildPullRequest = pullRequest;
                    }
                }                

                // This key decrypts the encrypted variables collected below.
                var encryptionKey = accountService.GetEncryptionKey(project.Account);

                // calculating build version
                Dictionary<string, string> decryptedVariables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (buildConfiguration != null)
                {
                    // Only variables with a value are collected. Encrypted ones are decrypted with
                    // the account key, and a value that fails to decrypt becomes an empty string.
                    // A later variable with the same name, ignoring case, replaces an earlier one.
                    foreach (var v in buildConfiguration.EnvironmentVariables.Where(v => v.Value != null && v.Value.Value != null))
                    {
                        var value = v.Value.Value;
                        if (v.Value.IsEncrypted)
                        {
                            try
                            {
                                value = encryptionService.Decrypt(encryptionKey, value);
                            }
                            catch
                            {
                                value = "";
                            }
                        }

                        decryptedVariables[v.Name] = value;
                    }
                }

                int? buildPriority = project.BuildPriority;

                // Pull request builds always keep the project priority. For other builds, the
                // priority variable applies when it parses as an integer: "5" gives 5, while
                // "high" leaves the project value.
                if (string.IsNullOrEmpty(build.PullRequestId) && decryptedVariables.ContainsKey(LANDEDEX_BUILD_PRIORITY_VARIABLE))
                {
                    var priority = 0;
                    if (Int32.TryParse(decryptedVariables[LANDEDEX_BUILD_PRIORITY_VARIABLE], out priority))
                    {
                        buildPriority = priority;
                    }
                }
                
                build.BuildNumber = project.NextBuildNumber;

                // True only for pull request builds whose configuration asks to keep the number.
                // NextBuildNumber is then not advanced, so the next build reuses the same number.
                bool doNotIncrementBuildNumber = !string.IsNullOrEmpty(build.PullRequestId) && buildConfiguration.DoNotIncrementBuildNumberOnPullRequests;
                
                // A rebuild reuses the old build's version, as captured before the rename, and its
                // number. No suffix is added.
                if (incompleteBuild != null)
                {
                    build.Version = incompleteBuildVersion;
                    build.BuildNumber = incompleteBuild.BuildNumber;
                }
                else
                {
                    // With no format and NextBuildNumber 42, the version is "42". With a format,
                    // the build and branch placeholders are filled first, then any variables from
                    // the decrypted set.
                    if (String.IsNullOrEmpty(versionFormat))
                    {
                        build.Version = build.BuildNumber.ToString();
                    }
                    else
                    {
                        build.Version = versionFormat
                            .ReplaceVariable("build", build.BuildNumber)
                            .ReplaceVariable("branch", build.Branch)
                            .SubstituteEnvironmentVariables(decryptedVariables);
                    }

                    // This suffix keeps such a pull request build apart from the next build that
                    // reuses its number. For example, the version becomes "42-" followed by eight
                    // random letters.
                    if (doNotIncrementBuildNumber)
                    {
                        build.Version += "-" + StringExtensions.GenerateRandomAlpha(8);
                    }
                }

                // Uniqueness counts only non-deleted builds of the project, which is why a
                // rebuild's old build is soft-deleted first. Interactive callers get an exception.
                // For others the version gains "-dup-" and eight random characters, and the
                // recorded exception makes the build fail.
                if (buildRepository.Get(b => b.ProjectId == project.ProjectId && b.Version == build.Version && !b.IsDeleted) != null)
                {
                    if (interactive)
                    {
                        throw new BusinessLogicException("Build version {0} already exists. Update next build number or change version format.", build.Version);
                    }
                    buildCreateExceptions.Add(new BusinessLogicException("Build version {0} already existed and a random string was appended to its version to avoid collision. Update next build number or change version format.", build.Version));
                    build.Version = build.Version + "-dup-" + StringExtensions.GenerateRandomString(8);
                }

                // creating build jobs from matrix rows
                var jobs = new List<BuildJob>();
                // CalculateMatrix returns one row per candidate job, each with its own
                // configuration.
                var matrix = new BuildMatrix(buildConfiguration, yamlConfigs);
                IList<BuildJobModel> matrixRows = matrix.CalculateMatrix();

                // storing job details in storage
                bool storeJobDetailsInCloud = "true".Equals(appSettings.GetSetting("System.JobDetailsInCloudStorage"), StringComparison.OrdinalIgnoreCase);
                
                // Counts only jobs that are actually created. With three rows and the second
                // filtered out, the jobs get numbers 1 and 2.
                int jobNumber = 1;
                    
                // should apply matrix-specific configurations?
                bool forMatrixConfigured = yamlConfigs != null && yamlConfigs.Any(yc => yc.MatrixOnly.Any() || yc.MatrixExcept.Any());
                
                foreach (var matrixJob in matrixRows)
                {
                    // The default job name is built from the row's columns. For example, os=linux
                    // and arch=x64 give "os: linux; arch: x64".
                    string jobName = String.Join("; ", matrixJob.MatrixColumns.Select(column => string.Format("{0}: {1}", column.Name, column.Value)).ToArray());
                    // Per-row filtering runs only when some YAML entry has matrix-only or
                    // matrix-except rules. The row configuration is then checked with matchFound
                    // set to true.
                    if (!forMatrixConfigured ||
                        !await ShouldFilter(matrixJob.Configuration, commit, project, interactiveOrScheduled, true, build.Branch, actualYmlFileName, webhookDetails, jobName))
                    {
                        // Rows for which ShouldSkipRebuild returns true get no new job.
                        if (!ShouldSkipRebuild(incompleteBuild, jobName))
                        {
                            var buildJobConfiguration = matrixJob.Configuration;

                            // A job name variable in the row configuration replaces the name built
                            // from the columns.
                            var matrixJobName = GetBuildJobVariable(JOB_NAME_VARIABLE, buildJobConfiguration);
                            if (matrixJobName != null)
                            {
                                jobName = matrixJobName;
                            }

                            var job = new BuildJob { Job = new Job { Name = jobName } };
                            job.Job.GroupName = GetBuildJobVariable(JOB_GROUP_VARIABLE, buildJobConfiguration);
                            // Group names longer than 128 characters are cut to the first 128.
                            if (!string.IsNullOrEmpty(job.Job.GroupName) && job.Job.GroupName.Length > 128) {
                                job.Job.GroupName = job.Job.GroupName.Substring(0, 128);
                            }
                            job.Job.DependsOnGroupNames = GetBuildJobVariable(JOB_DEPENDS_ON_VARIABLE, buildJobConfiguration);

                            int? jobsPerGroup = null;
                            // Jobs per group is set only when the variable parses as an integer.
                            // Otherwise it stays null in the queue entry.
                            if (Int32.TryParse(GetBuildJobVariable(JOBS_PER_GROUP_VARIABLE, buildJobConfiguration), out var jobsPerGroupValue))
                            {
                                jobsPerGroup = jobsPerGroupValue;
                            }

                            bool allowCancellation;
                            // AllowCancellation is set only when the variable parses as a boolean,
                            // so any other value leaves the job's default.
                            if (Boolean.TryParse(GetBuildJobVariable(JOB_ALLOW_CANCELLATION_VARIABLE, buildJobConfiguration), out allowCancellation))
                            {
                                job.Job.AllowCancellation = allowCancellation;
                            }

                            jobService.SetupJob(job.Job);
                            // JobId is copied from the job only after SetupJob has run on it.
                            job.JobId = job.Job.JobId;

                            // setting job number variable
                            buildJobConfiguration.EnvironmentVariables.Add(
                                new SecurableVariable
                                {
                                    Name = LANDEDEX_JOB_NUMBER_VARIABLE,
                                    Value = new SecurableValue
                                    {
                                        Value = jobNumber.ToString(),
                                        IsEncrypted = false
                                    }
                                });
                            jobNumber++;

                            // The configuration is saved after the job number variable is added,
                            // so each stored configuration carries its own number.
                            await jobService.SaveJobConfigurationJson(job.Job, JsonUtility.Serialize(buildJobConfiguration, false));
                            job.AllowFailure = matrixJob.AllowFailure;

                            job.Job.DetailsInCloudStorage = storeJobDetailsInCloud;
                            // The path joins the account slug and id, the project slug, the slug
                            // of the final version (including any -dup- suffix) and the job id,
                            // separated by slashes.
                            job.ArtifactsStoragePath = $"{build.Project.Account.Name.GenerateSlug()}-{build.Project.AccountId}/{build.Project.Slug}/{build.Version.GenerateSlug()}/{job.JobId}";

                            jobs.Add(job);

                            // Each job gets one queue entry. MaxJobs comes from the build
                            // configuration; the group limit and the cloud, image, cache and
                            // storage overrides come from the row configuration.
                            accountQueuedJobs.Add(new AccountQueuedJob
                            {
                                JobId = job.JobId,
                                BuildJob = job,
                                AccountId = account.AccountId,
                                ProjectId = project.ProjectId,
                                BuildId = build.BuildId,
                                Build = build,
                                BuildPriority = buildPriority,
                                MaxJobsPerProject = buildConfiguration.MaxJobs,
                                MaxJobsPerGroup = jobsPerGroup,
                                CloudOverride = GetCloudOverride(account, buildJobConfiguration),
                                BackupCloudOverride = GetBackupCloudOverride(account, buildJobConfiguration),
                                ImageOverride = GetImageOverride(account, buildJobConfiguration),
                                CacheOverride = GetCacheOverride(account, buildJobConfiguration),
                                ArtifactStorageOverride = GetArtifactStorageOverride(account, buildJobConfiguration),
                                Created = DateTime.UtcNow,
                            });
                        }
                    }
                }

                // The build is added whether or not errors were recorded, so failed builds are
                // stored too.
                buildRepository.Add(build);            

                // increment project build number (not for rebuilds and pull request builds keeping the number)
                if (!doNotIncrementBuildNumber && incompleteBuild == null)
                {
                    // For example, 42 becomes 43. Rebuilds and no-increment pull request builds
                    // leave the number unchanged.
                    project.NextBuildNumber++;
                }

                project.CurrentBuild = build;

                // Each recorded exception becomes an error message on the build, with the full
                // exception text as details.
                foreach (var createException in buildCreateExceptions)
                {
                    build.Messages.Add(
                        new BuildMessage
                        {
                            Message = createException.Message,
                            Details = createException.ToString(),
                            Category = "error",
                            Created = DateTime.UtcNow
                        });
                }

                if (buildCreateExceptions.Count == 0)
                {
                    // On success the new jobs are attached. A rebuild also brings over the old
                    // build's successful jobs, so the new build lists them next to the newly
                    // created ones.
                    foreach (var job in jobs)
                    {
                        build.Jobs.Add(job);
                    }

                    if (incompleteBuild != null &&
                        incompleteBuild.Jobs != null &&
                        incompleteBuild.Jobs.Count > 0)
                    {
                        foreach (var job in incompleteBuild.Jobs.Where(j => j.Job.Status == "success"))
                        {
                            build.Jobs.Add(job);
                        }
                    }
                }
                else
                {
                    // On failure, none of the new jobs are attached and every timestamp is set to
                    // now. A rebuild carries over all old jobs, whatever their status.
                    build.Status = "failed";
                    build.Started = DateTime.UtcNow;
                    build.Finished = DateTime.UtcNow;
                    build.Updated = DateTime.UtcNow;

                    if (incompleteBuild != null &&
                        incompleteBuild.Jobs != null &&
                        incompleteBuild.Jobs.Count > 0)
                    {
                        foreach (var job in incompleteBuild.Jobs)
                        {
                            build.Jobs.Add(job);
                        }
                    }
                }

                // Only a build without errors gets queue entries, so a failed build is never
                // dequeued.
                if (buildCreateExceptions.Count == 0)
                {
                    foreach (var accountQueuedJob in accountQueuedJobs)
                    {
                        accountQueuedJobRepository.Add(accountQueuedJob);
                    }    
                }

                // This single Save, inside the lock, writes the build, the index rows, the number
                // bump and the queue entries together.
                Save();
            });

            try
            {
                // Errors here are only traced, so they cannot stop the events below.
                LastBuildChanged(project.ProjectId);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error calling LastBuildChanged (projectId={0}): {1}", project.ProjectId, ex);
            }

            var tasks = new List<Task>();

            if (buildCreateExceptions.Count > 0)
            {
                // The failed path notifies listeners, sends build notifications and sets a failed
                // commit status. The ContinueWith wrappers trace the inner exception and complete
                // normally, so those two tasks do not fault the final WhenAll.
                var buildAddedArgs = new BuildAddedEventArgs { ProjectId = project.ProjectId, Build = ToModel(build) };

                // raising events
                tasks.Add(accountEvents.BuildAdded(project.AccountId, buildAddedArgs));
                tasks.Add(projectEvents.BuildAdded(project.ProjectId, buildAddedArgs));
                // sending notifications
                tasks.Add((SendBuildNotifications(build)).ContinueWith(t =>
                {
                    if (t.Exception != null && t.Exception.InnerException != null)
                    {
                        Trace.TraceError("Error sending failed build notifications (projectId={0}): {1}", project.ProjectId, t.Exception.InnerException);
                    }
                }));

                // setting failed commit status
                var commitStatusDescription = buildCreateExceptions.Any(ex => ex is YamlParseException) ? "Error parsing landedex.yml" : "Error starting LandeDex build";
                tasks.Add(SetRepositoryCommitStatus(build, null, commitStatusDescription)
                    .ContinueWith(t =>
                    {
                        if (t.Exception != null && t.Exception.InnerException != null)
                        {
                            Trace.TraceError("Error setting failed build commit status (projectId={0}): {1}", project.ProjectId, t.Exception.InnerException);
                        }
                    }));
            }
            else
            {
                var buildAddedArgs = new BuildAddedEventArgs { ProjectId = project.ProjectId, Build = ToModel(build) };

                // raising events
                tasks.Add(accountEvents.BuildAdded(project.AccountId, buildAddedArgs));
                tasks.Add(projectEvents.BuildAdded(project.ProjectId, buildAddedArgs));
                
                // setting pending commit status
                var sourceControlProvider = scope.ResolveOptionalKeyed<ISourceControlProvider>(project.RepositoryType);

                // Job models are published only when the build has jobs. Each one is converted in
                // turn before the event task is added.
                if (build.Jobs.Count > 0)
                {
                    var jobs = new List<BuildJobModel>();
                    foreach (var job in build.Jobs)
                    {
                        jobs.Add(await buildJobService.ToModel(job));
                    }
                    tasks.Add(projectEvents.BuildJobsAdded(build.ProjectId, new BuildJobsAddedEventArgs { BuildId = build.BuildId, Jobs = jobs }));
                }

                // A failure to set the pending status is only traced as a warning, and the build
                // stays queued.
                tasks.Add(sourceControlProvider.SetCommitStatus(build, GetBuildUrl(build), "pending", "Waiting for LandeDex build to complete", GetCommitStatusTemplateData(build), build.PullRequestHeadRepository).ContinueWith(t =>
                {
                    if (t.Exception != null && t.Exception.InnerException != null)
                    {
                        Trace.TraceWarning("Error setting {0} repository '{1}' \"pending\" status (buildId={2}): {3}", 
                            project.RepositoryType, 
                            project.RepositoryName, 
                            build.BuildId, 
                            t.Exception.InnerException);
                    }
                }));

                if (project.RollingBuilds)
                {
                    // Rolling-build cancellation is requested for pull request builds, or for any
                    // build when the project does not limit it to pull requests. A branch build on
                    // a project limited to pull requests sends no cancel message.
                    if (!string.IsNullOrEmpty(build.PullRequestId) || !project.RollingBuildsOnlyForPullRequests)
                    {
                        tasks.Add(queueService.SendMessageAsync(BuildManagerQueue, false, null, new Dictionary<string, object>
                        {
                            { "Operation", "CancellingRollingBuilds" },
                            { "BuildId", build.BuildId }
                        }));
                    }
                }

                // Every successful creation asks the build manager to dequeue jobs for the
                // account.
                tasks.Add(queueService.SendMessageAsync(BuildManagerQueue, false, null, new Dictionary<string, object>
                {
                    { "Operation", "DequeueBuildJob" },
                    { "AccountId", build.Project.AccountId }
                }));
            }

            Trace.TraceInformation("New build created (projectId={0}, buildBranch={1}, commit={2})", project.ProjectId, build.Branch, build.CommitId);

            // logging
            if (interactive)
            {
                eventLog.Info(EventLogSource.Project, build.ProjectId, 
                    $"Build version {build.Version} created by <user-details id=\"{securityContext.User.UserId}\"></user-details>", 
                    "Branch: " + build.Branch + "\nCommit ID: " + build.CommitId);
            }
            else if (interactiveOrScheduled && !interactive)
            {
                // Builds carrying the scheduled flag but not started interactively get their own
                // wording. Automatic builds get the plain wording.
                eventLog.Info(EventLogSource.Project, build.ProjectId, 
                    "Build version " + build.Version + " created by schedule", 
                    "Branch: " + build.Branch + "\nCommit ID: " + build.CommitId);
            }
            else
            {
                eventLog.Info(EventLogSource.Project, build.ProjectId, 
                    "Build version " + build.Version + " created", 
                    "Branch: " + build.Branch + "\nCommit ID: " + build.CommitId);
            }

            // Awaited only after the build is saved and logged, so a fault from an event task
            // surfaces here even though the build already exists.
            await Task.WhenAll(tasks);

            return build;
        }

        /// <summary>
        /// Returns false when the job is unknown or no longer starting, so repeated reports change
        /// nothing. Otherwise the job, and the build on its first job, move to running; a timeout
        /// cancel is scheduled; and a check message is sent after the commit.
        /// </summary>
        public async Task<bool> ReportBuildJobStarting(string jobId)
        {
            var tasks = new List<Task>();
			bool jobStarted = false;

			// A fresh lifetime scope gives this call its own unit of work and repositories,
			// separate from the service's shared ones.
			using (var scope = this.scope.BeginLifetimeScope())
			{
				var unitOfWork = scope.Resolve<IUnitOfWork>();

				// The includes load the job, the worker cloud, the account, the project and the
				// build in one query, since each is read below.
				var cloudJob =
					scope.Resolve<IBuildCloudJobRepository>()
						.GetMany(cj => cj.JobId == jobId)
						.Include(cj => cj.BuildJob)
						.ThenInclude(bj => bj.Job)
						.Include(cj => cj.BuildCloud)
						.Include(cj => cj.Account)
						.Include(cj => cj.Project)
						.Include(cj => cj.Build)
						.FirstOrDefault();

				if (cloudJob == null || !BuildStatus.IsStarting(cloudJob.BuildJob.Job.Status))
				{
					return false;
				}

				var buildJob = cloudJob.BuildJob;
				buildJob.Job.Status = "running";
				buildJob.Job.Started = DateTime.UtcNow;
				buildJob.Job.Updated = DateTimeOffset.UtcNow;

				int buildExecutionMaximumTimeMinutes = cloudJob.Account.BuildTimeoutMinutes;
				// The project timeout applies when the account is an admin account, when it may
				// use custom environments and owns the cloud, or when the project timeout is below
				// the account limit. A value under 5 is raised to 5. For example, with an account
				// limit of 60, a plain account keeps 60 for project 90, gets 30 for project 30,
				// and gets 5 for project 3.
				if (cloudJob.Project.BuildTimeout != null
					&& (cloudJob.Account.IsAdmin || (cloudJob.Account.AllowCustomBuildEnvironment && cloudJob.BuildCloud.AccountId == cloudJob.AccountId) || buildExecutionMaximumTimeMinutes > cloudJob.Project.BuildTimeout))
				{
					buildExecutionMaximumTimeMinutes = cloudJob.Project.BuildTimeout >= 5 ? cloudJob.Project.BuildTimeout.Value : 5;
				}

				var buildCancelMessage = new Dictionary<string, object>
				{
					{ "Operation", "CancelTimeoutBuildJob" },
					{ "AccountId", cloudJob.AccountId },
					{ "JobId", jobId },
					{ "Message", $"Build execution time has reached the maximum allowed time for your plan ({buildExecutionMaximumTimeMinutes} minutes)." }
				};

				// The last argument sets the message to now plus the limit, so the
				// CancelTimeoutBuildJob operation comes due when the allowed time runs out.
				tasks.Add(
					queueService.SendMessageAsync(
						BuildManagerQueue, false, null, buildCancelMessage,
						null, DateTime.UtcNow.AddMinutes(buildExecutionMaximumTimeMinutes)));

				// These tasks start before Commit and are awaited only after the scope is
				// disposed.
				tasks.Add(jobService.StartJob(buildJob.Job));

				tasks.Add(
					projectEvents.BuildJobStatusChanged(cloudJob.ProjectId,
						new BuildJobStatusChangedEventArgs
						{
							JobId = buildJob.JobId,
							OsType = buildJob.BuildWorkerImage.OsType,
							Status = buildJob.Job.Status,
							Started = buildJob.Job.Started
						}));

				var build = cloudJob.Build;
				// Only the first job to report moves the build to running. Later jobs find the
				// build no longer starting.
				if (BuildStatus.IsStarting(build.Status))
				{
					build.Status = "running";
					build.Started = DateTimeOffset.UtcNow;
					build.Updated = DateTimeOffset.UtcNow;

					LastBuildChanged(build.ProjectId);

					var buildJobDetailsChangedEventArgs = new BuildDetailsChangedEventArgs
					{
						BuildId = build.BuildId,
						Status = build.Status,
						Started = build.Started
					};

					tasks.Add(projectEvents.BuildDetailsChanged(cloudJob.ProjectId, buildJobDetailsChangedEventArgs));
					tasks.Add(accountEvents.BuildDetailsChanged(cloudJob.AccountId, buildJobDetailsChangedEventArgs));
				}

				// Job and build changes commit together. If Commit throws, jobStarted stays false.
				unitOfWork.Commit();
				jobStarted = true;
			}

			await Task.WhenAll(tasks.ToArray());

			if (jobStarted)
			{
				// Sent only after a successful start, with this job's id as the identifier for the
				// cloud status check.
				var enquedMessageId = new Dictionary<string, object>
					{
						{ "Operation", "CheckEnqueuedMessageId" },
						{ "Type", QueueMessageType.BuildCloudStatusChanged },
						{ "Identifier", jobId }
					};

                await queueService.SendMessageAsync(BuildManagerQueue, false, null, enquedMessageId);
			}
			return jobStarted;
		}
    }
}
