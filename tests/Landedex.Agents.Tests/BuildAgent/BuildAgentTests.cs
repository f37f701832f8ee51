using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Landedex.BuildAgent;
using Landedex.BuildAgent.Api;
using Landedex.Models;
using BuildMessageCategory = Landedex.BuildAgent.Api.BuildMessageCategory;
using TestOutcome = Landedex.BuildAgent.Api.TestOutcome;
using Landedex.RemoteConsole;
using Xunit;

namespace Landedex.Agents.Tests.BuildAgent
{
    public class BuildAgentTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "build-agent-tests-" + Guid.NewGuid().ToString("N"));
        private readonly FakeHub hub = new FakeHub();
        private readonly FakeState state = new FakeState();

        public BuildAgentTests()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        [Fact]
        public void ControllersPassScriptRequestsToTheHub()
        {
            using (var container = Container())
            {
                var context = container.Resolve<IBuildContext>();
                context.Load(Job(c => { }));
                context.BuildFolder = root;
                container.Resolve<IApiServer>().Start();
                hub.UploadUrl = "http://localhost:1/upload/a.zip";
                File.WriteAllText(Path.Combine(root, "a.zip"), "zip");

                RestBuildServices.AddBuildMessage("hello", BuildMessageCategory.Warning, "details");
                RestBuildServices.AddCompilationMessage("CS0168", BuildMessageCategory.Error, null, Path.Combine(root, "src", "A.cs"), 5, 13, "A", "A.csproj");
                RestBuildServices.SetBuildVariable("BUILD_AGENT_TEST_VAR", "v1");
                RestBuildServices.AddTest("T1", "xUnit", "t.dll", TestOutcome.Passed, 12, null, null, null, null);
                RestBuildServices.UpdateBuildDetails("2.0.1", null, null, null, null, null, null, null, null, null);
                var upload = RestBuildServices.AddArtifact(Path.Combine(root, "a.zip"), null, "pkg", null);
                RestBuildServices.UpdateArtifact(Path.Combine(root, "a.zip"), "a.zip", 3);

                Assert.Equal(new[]
                {
                    "AddMessage job1 hello warning details",
                    "AddCompilationMessage job1 CS0168 error src/A.cs 5 13 A A.csproj",
                    "AddTests job1 T1 xUnit Passed 12",
                    "UpdateBuildDetails job1 2.0.1",
                    "AddArtifact job1 a.zip pkg Zip 3",
                    "UpdateArtifact job1 a.zip 3"
                }, hub.Calls.Select(c => c.Replace('\\', '/')));
                Assert.Equal("v1", context.PendingVariables["BUILD_AGENT_TEST_VAR"]);
                Assert.Equal("2.0.1", context.BuildVersion);
                Assert.Equal(hub.UploadUrl, upload.UploadUrl);
                Assert.Equal("pkg", context.Artifacts.Single().Name);
            }
        }

        [Fact]
        public void RunsPhasesInOrderAndCompletesTheJob()
        {
            var log = Run(Job(c =>
            {
                c.InitScripts = Sh("init");
                c.InstallScripts = Sh("install");
                c.BeforeBuildScripts = Sh("before_build");
                c.BuildScripts = Sh("build");
                c.AfterBuildScripts = Sh("after_build");
                c.BeforeTestScripts = Sh("before_test");
                c.TestScripts = Sh("test");
                c.AfterTestScripts = Sh("after_test");
                c.BeforeDeployScripts = Sh("before_deploy");
                c.DeployScripts = Sh("deploy");
                c.AfterDeployScripts = Sh("after_deploy");
            }));

            Assert.Equal("init install before_build build after_build before_test test after_test before_deploy deploy after_deploy success finish", log);
            Assert.Equal("RunJob job1", hub.Calls.First());
            Assert.Equal("CompleteJob job1 success", hub.Calls.Last());
        }

        [Fact]
        public void FailingScriptFailsTheJobAfterOnFailureAndOnFinish()
        {
            var log = Run(Job(c =>
            {
                c.InstallScripts = Sh("install; exit 3");
                c.BuildScripts = Sh("build");
            }));

            Assert.Equal("install failure finish", log);
            Assert.Contains("AddMessage job1 Command exited with code 3 error ", hub.Calls);
            Assert.Equal("CompleteJob job1 failed", hub.Calls.Last());
        }

        [Fact]
        public void LandedexExitEndsTheBuildAsSuccess()
        {
            var log = Run(Job(c =>
            {
                c.BuildScripts = Sh("build; exit 253");
                c.AfterBuildScripts = Sh("after_build");
            }));

            Assert.Equal("build success finish", log);
            Assert.Equal("CompleteJob job1 success", hub.Calls.Last());
        }

        [Fact]
        public void RestartedAgentResumesTheSavedBuild()
        {
            state.SetValue("BuildContext", "{}");
            state.SetValue("EnvironmentVariables", "{\"BUILD_AGENT_RESUMED\":\"yes\"}");

            var log = Run(Job(c =>
            {
                c.InitScripts = Sh("init");
                c.BuildScripts = Sh("build_$BUILD_AGENT_RESUMED");
            }));

            Assert.Equal("init build_yes success finish", log);
            Assert.Empty(state.Values);
        }

        [Fact]
        public void ClonesTheRepositoryAtTheJobCommit()
        {
            var repo = Path.Combine(root, "repo");
            Directory.CreateDirectory(repo);
            Git(repo, "init -q -b main");
            File.WriteAllText(Path.Combine(repo, "version.txt"), "one");
            Git(repo, "add -A");
            Git(repo, "-c user.name=t -c user.email=t@t commit -qm one");
            var commit = Git(repo, "rev-parse HEAD");
            File.WriteAllText(Path.Combine(repo, "version.txt"), "two");
            Git(repo, "-c user.name=t -c user.email=t@t commit -qam two");

            var job = Job(c =>
            {
                c.CloneDisabled = false;
                c.BuildScripts = Sh("build_$(cat version.txt)");
            });
            job.RepositoryCloneUrl = repo;
            job.RepositoryBranch = "main";
            job.RepositoryCommitId = commit;

            Assert.Equal("build_one success finish", Run(job));
        }

        [Fact]
        public void DeploysThroughTheProviderNamedInTheJob()
        {
            hub.EnvironmentFound = true;
            Run(Job(c =>
            {
                c.DeployMode = DeployMode.Providers;
                var deployment = new DeploymentSettings { Provider = "Environment" };
                deployment.ProviderSettings.Add(new SecurableVariable { Name = "name", Value = new SecurableValue { Value = "staging" } });
                deployment.ProviderSettings.Add(new SecurableVariable { Name = "BUILD_AGENT_SETTING", Value = new SecurableValue { Value = "s1" } });
                c.Deployments.Add(deployment);
            }));

            Assert.Contains("StartEnvironmentDeployment job1 staging BUILD_AGENT_SETTING=s1", hub.Calls);
            Assert.Equal("CompleteJob job1 success", hub.Calls.Last());
        }

        private string Run(BuildJobContextModel job)
        {
            using (var container = Container())
            {
                var context = container.Resolve<IBuildContext>();
                context.Load(job);
                container.Resolve<IBuildRunner>().Start();
                Assert.True(context.BuildCompleted.WaitOne(TimeSpan.FromSeconds(60)));
                Assert.False(Directory.Exists(context.BuildFolder));
            }
            var log = Path.Combine(root, "phases.log");
            return File.Exists(log) ? File.ReadAllText(log).Trim() : "";
        }

        private IContainer Container()
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule(new AgentModule());
            builder.RegisterInstance(hub).As<IBuildJobHubClient>().As<IRemoteConsoleClient>();
            builder.RegisterInstance(state).As<IBuildState>();
            builder.RegisterInstance(new FakeSettings { ProjectBuildsDirectory = Path.Combine(root, "builds") }).As<IApplicationSettings>();
            return builder.Build();
        }

        private BuildJobContextModel Job(Action<BuildConfigurationModel> configure)
        {
            var config = new BuildConfigurationModel { CloneDisabled = true, BuildMode = BuildMode.Script, TestMode = TestMode.Script, DeployMode = DeployMode.Script };
            config.EnvironmentVariables.Add(new SecurableVariable { Name = "PHASES_LOG", Value = new SecurableValue { Value = Path.Combine(root, "phases.log") } });
            config.OnBuildSuccessScripts = Sh("success");
            config.OnBuildErrorScripts = Sh("failure");
            config.OnBuildFinishScripts = Sh("finish");
            configure(config);
            return new BuildJobContextModel { JobId = "job1", JobName = "Linux", ProjectSlug = "project", JobConfiguration = config };
        }

        /// <summary>
        /// A sh script that writes its name (the part before any ";") to the phases log, then runs the rest.
        /// </summary>
        private static IList<BuildScript> Sh(string script)
        {
            var parts = script.Split(new[] { ';' }, 2);
            return new List<BuildScript> { new BuildScript { Language = ScriptLanguage.Bash, Script = $"printf '%s ' \"{parts[0]}\" >> \"$PHASES_LOG\"" + (parts.Length > 1 ? "\n" + parts[1] : "") } };
        }

        private static string Git(string folder, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo("git", arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true });
            var output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output;
        }

        private class FakeSettings : IApplicationSettings
        {
            public BuildAgentMode Mode => BuildAgentMode.Process;
            public string LandeDexUrl => "http://localhost:1";
            public string WorkerId => "worker1";
            public string ProjectBuildsDirectory { get; set; }
            public bool DoNotDeleteBuildFolderOnFinish => false;
        }

        private class FakeState : IBuildState
        {
            public readonly Dictionary<string, string> Values = new Dictionary<string, string>();
            public string GetValue(string name) => Values.TryGetValue(name, out var value) ? value : null;
            public void SetValue(string name, string value) => Values[name] = value;
            public void RemoveValue(string name) => Values.Remove(name);
        }

        /// <summary>
        /// Records each hub call the agent makes as one line.
        /// </summary>
        private class FakeHub : IBuildJobHubClient, IRemoteConsoleClient
        {
            public readonly List<string> Calls = new List<string>();
            public string UploadUrl;
            public bool EnvironmentFound;

            private Task Record(string call)
            {
                lock (Calls)
                    Calls.Add(call);
                return Task.CompletedTask;
            }

            public Task Connect(Action<BuildJobContextModel> startBuild, string[] args) => Task.CompletedTask;
            public void Disconnect() { }
            public Task UpdateBuildDetails(string jobId, Landedex.BuildAgent.Models.UpdateBuildDetailsRequest request) => Record($"UpdateBuildDetails {jobId} {request.Version}");
            public Task RunJob(string jobId) => Record($"RunJob {jobId}");
            public Task CompleteJob(string jobId, string status) => Record($"CompleteJob {jobId} {status}");
            public async Task<bool> StartEnvironmentDeployment(string jobId, string environmentName, DeploymentSettingsModel settings)
            {
                var setting = settings.EnvironmentVariables.Single(v => v.Name == "BUILD_AGENT_SETTING");
                await Record($"StartEnvironmentDeployment {jobId} {environmentName} {setting.Name}={setting.Value}");
                return EnvironmentFound;
            }
            public Task AddMessage(string jobId, string message, string category, string details) => Record($"AddMessage {jobId} {message} {category} {details}");
            public Task AddCompilationMessage(string jobId, string message, string category, string details, string fileName, int? line, int? column, string projectName, string projectFileName)
                => Record($"AddCompilationMessage {jobId} {message} {category} {fileName} {line} {column} {projectName} {projectFileName}");
            public void AddTests(string jobId, AddTestRequest[] tests) => Record($"AddTests {jobId} {tests[0].TestName} {tests[0].TestFramework} {tests[0].Outcome} {tests[0].DurationMilliseconds}");
            public void UpdateTests(string jobId, UpdateTestRequest[] tests) => Record($"UpdateTests {jobId} {tests[0].TestName}");
            public Task<string> AddArtifact(string jobId, string fileName, string name, string type, string storageType, long size)
            {
                Record($"AddArtifact {jobId} {fileName} {name} {type} {size}");
                return Task.FromResult(UploadUrl);
            }
            public Task UpdateArtifact(string jobId, string fileName, long size) => Record($"UpdateArtifact {jobId} {fileName} {size}");
            public Task<IList<ArtifactModel>> GetDownloadableArtifacts(string jobId, int leaseMinutes) => Task.FromResult<IList<ArtifactModel>>(new List<ArtifactModel>());
            public Task<IList<BuildCacheItem>> GetBuildCacheItems(string jobId) => Task.FromResult<IList<BuildCacheItem>>(new List<BuildCacheItem>());
            public Task<string> GetBuildCacheItemUploadUrl(string jobId, BuildCacheItem buildCacheItem) => Task.FromResult(UploadUrl);
            public Task WaitCommandsBufferIsFlushed() => Task.CompletedTask;
            public Task ConsoleWrite(string jobId, JobWriteConsoleEventArgs args) => Task.CompletedTask;
        }
    }
}
