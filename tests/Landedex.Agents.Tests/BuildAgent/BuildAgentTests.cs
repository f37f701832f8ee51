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
using Newtonsoft.Json.Linq;
using Xunit;

namespace Landedex.Agents.Tests.BuildAgent
{
    /// <summary>
    /// The build agent as 010's Main joins it (AgentModule: BuildAgentHost with BuildJobHubClient,
    /// settings from LANDEDEX_BUILD_AGENT_WORKER_PROCESS_* variables) against the stand-in server,
    /// on job files the tests write.
    /// </summary>
    public class BuildAgentTests : IClassFixture<StandInServer>, IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own root for builds,
        /// phases.log and repositories, and Dispose removes all of it.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "build-agent-tests-" + Guid.NewGuid().ToString("N"));
        private readonly StandInServer server;
        private readonly FakeState state = new FakeState();
        /// <summary>
        /// When true, Container registers the FakeState instance as IBuildState after AgentModule;
        /// Autofac resolves the last registration, so the agent reads the saved build from it.
        /// </summary>
        private bool restarted;

        public BuildAgentTests(StandInServer server)
        {
            this.server = server;
            Directory.CreateDirectory(root);
            // These variables are set before Container() builds anything. Builds go under root so
            // Dispose removes them. DoNotDeleteBuildFolderOnFinish=false is what lets Run assert
            // that the build folder is gone after the job.
            Environment.SetEnvironmentVariable("LANDEDEX_BUILD_AGENT_WORKER_PROCESS_Mode", "Process");
            Environment.SetEnvironmentVariable("LANDEDEX_BUILD_AGENT_WORKER_PROCESS_LandeDexUrl", server.Url);
            Environment.SetEnvironmentVariable("LANDEDEX_BUILD_AGENT_WORKER_PROCESS_ProjectBuildsDirectory", Path.Combine(root, "builds"));
            Environment.SetEnvironmentVariable("LANDEDEX_BUILD_AGENT_WORKER_PROCESS_DoNotDeleteBuildFolderOnFinish", "false");
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        [Fact]
        public void ControllersPassScriptRequestsToTheHub()
        {
            // The job is only loaded, never run: the hub connects with context.Load, and WaitFor
            // blocks until that load has set JobId.
            var job = WriteJob(Job(c => { }));
            using (var container = Container())
            {
                var context = container.Resolve<IBuildContext>();
                var hub = container.Resolve<IBuildJobHubClient>();
                hub.Connect(context.Load, new[] { job.JobId }).Wait();
                StandInServer.WaitFor(() => context.JobId != null, "the job");
                // Files are resolved against BuildFolder, so the absolute paths given below reach
                // the server relative to root, as "src/A.cs" and "a.zip".
                context.BuildFolder = root;
                container.Resolve<IApiServer>().Start();
                File.WriteAllText(Path.Combine(root, "a.zip"), "zip");

                RestBuildServices.AddBuildMessage("hello", BuildMessageCategory.Warning, "details");
                RestBuildServices.AddCompilationMessage("CS0168", BuildMessageCategory.Error, null, Path.Combine(root, "src", "A.cs"), 5, 13, "A", "A.csproj");
                RestBuildServices.SetBuildVariable("BUILD_AGENT_TEST_VAR", "v1");
                RestBuildServices.AddTest("T1", "xUnit", "t.dll", TestOutcome.Passed, 12, null, null, null, null);
                RestBuildServices.UpdateBuildDetails("2.0.1", null, null, null, null, null, null, null, null, null);
                var upload = RestBuildServices.AddArtifact(Path.Combine(root, "a.zip"), null, "pkg", null);
                RestBuildServices.UpdateArtifact(Path.Combine(root, "a.zip"), "a.zip", 3);
                // Commands are buffered; flushing before Disconnect makes sure every call has
                // reached the server before Calls reads its log.
                hub.WaitCommandsBufferIsFlushed().Wait();
                hub.Disconnect();

                Assert.Equal("v1", context.PendingVariables["BUILD_AGENT_TEST_VAR"]);
                Assert.Equal("2.0.1", context.BuildVersion);
                Assert.Equal(server.Url + "uploads/artifacts/" + job.JobId + "/a.zip", upload.UploadUrl);
                Assert.Equal("pkg", context.Artifacts.Single().Name);
            }
            // Skip(1) drops the first logged call for the job. Each entry is the call's name
            // followed by its non-empty scalar values. Null arguments print as "" and are filtered
            // out, so they leave no trace here. testsAdded comes last because it arrives as a log
            // event rather than as a hub invoke.
            Assert.Equal(new[]
            {
                "AddMessage warning hello details",
                "AddCompilationMessage error CS0168 src/A.cs 5 13 A A.csproj",
                "UpdateBuildDetails 2.0.1",
                "AddArtifact a.zip pkg Zip 3",
                "UpdateArtifact a.zip 3",
                "testsAdded 0 T1 t.dll xUnit passed 12"
            }, Calls(job.JobId).Skip(1));
        }

        [Fact]
        public void RunsPhasesInOrderAndCompletesTheJob()
        {
            var job = Job(c =>
            {
                c.InitScripts = Sh("init");
                c.InstallScripts = Sh("install");
                c.BeforeBuildScripts = Sh("before_build");
                c.BuildScripts = Sh("build; echo built > out.txt");
                c.AfterBuildScripts = Sh("after_build");
                c.BeforeTestScripts = Sh("before_test");
                c.TestScripts = Sh("test");
                c.AfterTestScripts = Sh("after_test");
                c.Artifacts.Add(new ArtifactEntry { Path = "out.txt", Name = "out" });
                c.BeforeDeployScripts = Sh("before_deploy");
                c.DeployScripts = Sh("deploy");
                c.AfterDeployScripts = Sh("after_deploy");
            });

            // Each script appends its name and a space, and Run trims the last space. The expected
            // string puts the success and finish hooks after the deploy phases.
            Assert.Equal("init install before_build build after_build before_test test after_test before_deploy deploy after_deploy success finish", Run(job));
            // The 6 in the artifact call is the size of "built\n": five letters plus the newline
            // that echo writes.
            Assert.Equal(new[] { "getBuildWorkerJob", "RunJob", "AddArtifact out.txt out File 6", "CompleteJob success" }, Calls(job.JobId));
            Assert.Equal("built\n", File.ReadAllText(Path.Combine(server.Uploads, "artifacts", job.JobId, "out.txt")));
        }

        [Fact]
        public void FailingScriptFailsTheJobAfterOnFailureAndOnFinish()
        {
            var job = Job(c =>
            {
                // exit 3 ends the install script, so build never writes its name. The failure and
                // finish hooks still run.
                c.InstallScripts = Sh("install; exit 3");
                c.BuildScripts = Sh("build");
            });

            Assert.Equal("install failure finish", Run(job));
            Assert.Contains("AddMessage error Command exited with code 3", Calls(job.JobId));
            Assert.Equal("CompleteJob failed", Calls(job.JobId).Last());
        }

        [Fact]
        public void LandedexExitEndsTheBuildAsSuccess()
        {
            var job = Job(c =>
            {
                // exit 253 ends the build as a success without running after_build, as the
                // expected phases show.
                c.BuildScripts = Sh("build; exit 253");
                c.AfterBuildScripts = Sh("after_build");
            });

            Assert.Equal("build success finish", Run(job));
            Assert.Equal("CompleteJob success", Calls(job.JobId).Last());
        }

        [Fact]
        public void RestartedAgentResumesTheSavedBuild()
        {
            var job = Job(c =>
            {
                c.InitScripts = Sh("init");
                c.BuildScripts = Sh("build_$BUILD_AGENT_RESUMED");
            });
            // The saved context and environment variables stand in for what an agent kept before
            // it stopped. BUILD_AGENT_RESUMED expands to "yes" only if the restored variables are
            // applied, giving "build_yes".
            restarted = true;
            state.SetValue("BuildContext", JsonUtility.Serialize(job));
            state.SetValue("EnvironmentVariables", "{\"BUILD_AGENT_RESUMED\":\"yes\"}");

            Assert.Equal("init build_yes success finish", Run(job));
            // A resumed agent registers itself first instead of fetching the job, and after the
            // run it has removed every key it saved.
            Assert.Equal("registerBuildAgent", Calls(job.JobId).First());
            Assert.Empty(state.Values);
        }

        [Fact]
        public void ClonesTheRepositoryAtTheJobCommit()
        {
            var repo = Path.Combine(root, "repo");
            Directory.CreateDirectory(repo);
            Scm("git", repo, "init -q -b main");
            File.WriteAllText(Path.Combine(repo, "version.txt"), "one");
            Scm("git", repo, "add -A");
            Scm("git", repo, "-c user.name=t -c user.email=t@t commit -qm one");
            // rev-parse gives the hash of the first commit, which has version.txt "one". The
            // branch head is moved on to "two", so "build_one" proves that the clone checked out
            // the job's commit and not the head.
            var commit = Scm("git", repo, "rev-parse HEAD");
            File.WriteAllText(Path.Combine(repo, "version.txt"), "two");
            Scm("git", repo, "-c user.name=t -c user.email=t@t commit -qam two");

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
        public void ClonesGitToTheDepthTheUrlCarries()
        {
            var repo = Path.Combine(root, "repo");
            Directory.CreateDirectory(repo);
            Scm("git", repo, "init -q -b main");
            Scm("git", repo, "-c user.name=t -c user.email=t@t commit -q --allow-empty -m one");
            Scm("git", repo, "-c user.name=t -c user.email=t@t commit -q --allow-empty -m two");

            var job = Job(c =>
            {
                c.CloneDisabled = false;
                c.BuildScripts = Sh("build_$(git rev-list --count HEAD)");
            });
            job.RepositoryCloneUrl = "file://" + repo + ";1";
            job.RepositoryBranch = "main";

            Assert.Equal("build_1 success finish", Run(job));
        }

        [Theory]
        [InlineData(ProjectRepositoryScm.Mercurial)]
        [InlineData(ProjectRepositoryScm.Subversion)]
        public void ClonesMercurialAndSubversionRepositoriesAtTheJobCommit(string scm)
        {
            var hg = scm == ProjectRepositoryScm.Mercurial;
            var repo = Path.Combine(root, "repo");
            // Mercurial commits in the repository folder itself. Subversion needs a separate
            // working copy, checked out from the repository created by svnadmin.
            var work = hg ? repo : Path.Combine(root, "work");
            Scm(hg ? "hg" : "svnadmin", root, hg ? "init repo" : "create repo");
            if (!hg)
                Scm("svn", root, "checkout -q file://" + repo + " work");
            File.WriteAllText(Path.Combine(work, "version.txt"), "one");
            Scm(hg ? "hg" : "svn", work, "add -q version.txt");
            Scm(hg ? "hg" : "svn", work, "commit -q -m one" + (hg ? " -u t" : ""));
            // hg log with the {node} template prints the full changeset hash of the working
            // parent. For Subversion the first commit is revision 1.
            var commit = hg ? Scm("hg", repo, "log -r . -T {node}") : "1";
            File.WriteAllText(Path.Combine(work, "version.txt"), "two");
            Scm(hg ? "hg" : "svn", work, "commit -q -m two" + (hg ? " -u t" : ""));

            var job = Job(c =>
            {
                c.CloneDisabled = false;
                c.BuildScripts = Sh("build_$(cat version.txt)");
            });
            job.RepositoryScm = scm;
            job.RepositoryCloneUrl = hg ? repo : "file://" + repo;
            job.RepositoryCommitId = commit;

            Assert.Equal("build_one success finish", Run(job));
        }

        [Fact]
        public void DeploysThroughTheProviderNamedInTheJob()
        {
            File.WriteAllText(Path.Combine(server.Data, "environments.json"), "[{\"Name\":\"staging\",\"AccessKey\":\"build-agent-tests\"}]");
            var job = Job(c =>
            {
                c.DeployMode = DeployMode.Providers;
                var deployment = new DeploymentSettings { Provider = "Environment" };
                deployment.ProviderSettings.Add(new SecurableVariable { Name = "name", Value = new SecurableValue { Value = "staging" } });
                deployment.ProviderSettings.Add(new SecurableVariable { Name = "BUILD_AGENT_SETTING", Value = new SecurableValue { Value = "s1" } });
                c.Deployments.Add(deployment);
            });

            Run(job);

            var deployment = server.Log().Single(e => (string)e["kind"] == "deployment" && (string)e["context"]["BuildJobId"] == job.JobId);
            Assert.Equal("staging", (string)deployment["environment"]);
            Assert.Contains(deployment["context"]["EnvironmentVariables"], v => (string)v["Name"] == "BUILD_AGENT_SETTING" && (string)v["Value"] == "s1");
            Assert.Equal("CompleteJob success", Calls(job.JobId).Last());
        }

        /// <summary>
        /// Writes the job file and runs the agent for it as `Landedex.BuildAgent.Service.exe jobId`
        /// does; returns the phases log.
        /// </summary>
        private string Run(BuildJobContextModel job)
        {
            WriteJob(job);
            using (var container = Container())
            {
                // Start runs on a task limited to 60 seconds, so an agent that hangs fails the
                // test instead of blocking it.
                Assert.True(Task.Run(() => container.Resolve<IBuildAgentHost>().Start(new[] { job.JobId })).Wait(TimeSpan.FromSeconds(60)), "the job did not complete");
                Assert.False(Directory.Exists(container.Resolve<IBuildContext>().BuildFolder));
            }
            var log = Path.Combine(root, "phases.log");
            // An empty string means that no script ran.
            return File.Exists(log) ? File.ReadAllText(log).Trim() : "";
        }

        private BuildJobContextModel WriteJob(BuildJobContextModel job)
        {
            File.WriteAllText(Path.Combine(server.Data, "jobs", job.JobId + ".json"), JsonUtility.Serialize(job));
            return job;
        }

        private IContainer Container()
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule(new AgentModule());
            if (restarted)
                builder.RegisterInstance(state).As<IBuildState>();
            return builder.Build();
        }

        /// <summary>
        /// The buildJobHub calls and log events the server received for the job (console output and
        /// pings left out), each as its name and the values it carried.
        /// </summary>
        private IList<string> Calls(string jobId)
        {
            var calls = new List<string>();
            foreach (var e in server.Log())
            {
                // Keeps two kinds of entries: log events for this job, taking their eventData, and
                // buildJobHub invokes whose first argument is the job id, taking their arguments.
                // Console writes, log batches and pings are skipped.
                var values = (string)e["kind"] == "logEvent" && (string)e["jobId"] == jobId ? e["eventData"]
                    : (string)e["kind"] == "invoke" && (string)e["hub"] == "buildJobHub" && (string)e["args"][0] == jobId && !new[] { "WriteConsole", "pushLogEventsBatch", "pingBack" }.Contains((string)e["method"]) ? e["args"]
                    : null;
                if (values != null)
                    calls.Add((string)(e["method"] ?? e["eventName"]) + string.Concat(((JContainer)values).Descendants().OfType<JValue>()
                        .Where(v => v.Type != JTokenType.Date && (v.Parent as JProperty)?.Name != "$type")
                        .Select(v => v.ToString()).Where(v => v != "" && v != jobId).Select(v => " " + v)));
            }
            return calls;
        }

        private BuildJobContextModel Job(Action<BuildConfigurationModel> configure)
        {
            // Every job starts with cloning disabled so that no repository is needed, with script
            // modes and with PHASES_LOG, which Sh scripts append to. The success, failure and
            // finish hooks log their own names.
            var config = new BuildConfigurationModel { CloneDisabled = true, BuildMode = BuildMode.Script, TestMode = TestMode.Script, DeployMode = DeployMode.Script };
            config.EnvironmentVariables.Add(new SecurableVariable { Name = "PHASES_LOG", Value = new SecurableValue { Value = Path.Combine(root, "phases.log") } });
            config.OnBuildSuccessScripts = Sh("success");
            config.OnBuildErrorScripts = Sh("failure");
            config.OnBuildFinishScripts = Sh("finish");
            configure(config);
            // JobId is "job-" plus the first 8 hex digits of a fresh Guid, unique enough to keep
            // jobs apart in the shared server log.
            return new BuildJobContextModel { JobId = "job-" + Guid.NewGuid().ToString("N").Substring(0, 8), JobName = "Linux", ProjectSlug = "project", JobConfiguration = config };
        }

        /// <summary>
        /// A sh script that writes its name (the part before any ";") to the phases log, then runs the rest.
        /// </summary>
        private static IList<BuildScript> Sh(string script)
        {
            // Only the first ';' splits. For example, "build; echo built > out.txt" gives printf
            // of "build " and then, on the next line, " echo built > out.txt". Because printf
            // writes no newline, the whole log stays on one line.
            var parts = script.Split(new[] { ';' }, 2);
            return new List<BuildScript> { new BuildScript { Language = ScriptLanguage.Bash, Script = $"printf '%s ' \"{parts[0]}\" >> \"$PHASES_LOG\"" + (parts.Length > 1 ? "\n" + parts[1] : "") } };
        }

        private static string Scm(string tool, string folder, string arguments)
        {
            // Runs a version-control tool in the folder, asserts that it exited with 0 and returns
            // its trimmed standard output, such as a commit id. Standard error is not captured.
            var process = Process.Start(new ProcessStartInfo(tool, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true });
            var output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output;
        }

        /// <summary>
        /// An in-memory IBuildState: GetValue gives null for an unknown name, and SetValue
        /// overwrites an existing one. Tests read Values directly to check what the agent left
        /// behind.
        /// </summary>
        private class FakeState : IBuildState
        {
            public readonly Dictionary<string, string> Values = new Dictionary<string, string>();

            public string GetValue(string name)
            {
                return Values.TryGetValue(name, out var value) ? value : null;
            }

            public void SetValue(string name, string value)
            {
                Values[name] = value;
            }

            public void RemoveValue(string name)
            {
                Values.Remove(name);
            }
        }
    }
}
