/*
 * Runs the host agent inside the test process against StandInServer and drives it only through the
 * files the server reads (clouds.json, data/jobs) and the call log it writes. HostAgentFixture's
 * WriteData override puts cloud 1 into clouds.json while the base constructor runs. The fixture
 * body then writes the build agent script and the registry settings, and starts AppHost last. Each
 * test builds a WorkerMetadata from a cloud id and a worker name and polls its Status with
 * WaitFor. Every SetClouds call here lists cloud 1 again, because each call replaces the whole
 * file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Landedex.HostAgent;
using Landedex.HostAgent.BuildAgentProcess;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.Win32;
using Xunit;

namespace Landedex.Agents.Tests.HostAgent
{
    /// <summary>
    /// The host agent connected to the stand-in server, whose clouds.json and jobs/ the tests write;
    /// the build agent it starts is a script that records its arguments and waits.
    /// </summary>
    public class HostAgentFixture : StandInServer
    {
        /// <summary>
        /// Goes into the registry as the host's AuthorizationToken and into every cloud's
        /// HostAuthorizationToken, so the two always match for clouds built by Cloud.
        /// </summary>
        public const string Token = "host-token";

        /// <summary>
        /// By the time this body runs, the base constructor has already started the server and
        /// written clouds.json. AppHost.Start therefore has to follow the script and the registry
        /// values it reads.
        /// </summary>
        public HostAgentFixture()
        {
            Directory.CreateDirectory(Path.Combine(Root, "agent"));
            // The file carries the service's exe name, but its content is a shell script; clouds
            // point at this folder through BuildAgentDirectory.
            var agent = Path.Combine(Root, "agent", "Landedex.BuildAgent.Service.exe");
            // The script writes its first argument and the two
            // LANDEDEX_BUILD_AGENT_WORKER_PROCESS_ variables as one line into <first argument>.txt
            // next to itself. It then uses exec for sleep, so the process id the host agent holds
            // stays alive for up to 600 seconds.
            File.WriteAllText(agent, "#!/bin/sh\necho \"$1 $LANDEDEX_BUILD_AGENT_WORKER_PROCESS_Mode $LANDEDEX_BUILD_AGENT_WORKER_PROCESS_LandeDexUrl\" > \"$(dirname \"$0\")/$1.txt\"\nexec sleep 600\n");
            // The script must be executable before anything starts it, hence the WaitForExit.
            Process.Start("chmod", "+x \"" + agent + "\"").WaitForExit();

            // Host agent settings and cloud state go to a registry of this run.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            // The key is created after MONO_REGISTRY_PATH is set, so these values land in this
            // run's folder.
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Landedex\Host Agent"))
            {
                key.SetValue("LandeDexUrl", Url);
                key.SetValue("AuthorizationToken", Token);
            }
            // Blocks until the host agent is running; Dispose stops it.
            AppHost.Start().Wait();
        }

        /// <summary>
        /// This runs inside the base constructor, before the server process starts, so the server's
        /// first read finds cloud 1 with one worker and a 60-second job start timeout.
        /// </summary>
        protected override void WriteData()
        {
            SetClouds(Cloud(1, 1, 60));
        }

        /// <summary>
        /// A Process cloud whose build agent is the recording script (AGENT stands for its folder).
        /// </summary>
        public static string Cloud(int id, int capacity, int jobStartTimeout)
        {
            // Doubled braces are format escapes. For example, Cloud(2, 1, 2) gives BuildCloudId 2,
            // Name cloud2, WorkersCapacity 1 and JobStartTimeoutSeconds 2, with the literal AGENT
            // still in place of the folder.
            return string.Format("{{\"BuildCloudId\":{0},\"Name\":\"cloud{0}\",\"CloudType\":\"Process\",\"HostAuthorizationToken\":\"{1}\",\"WorkersCapacity\":{2},\"JobStartTimeoutSeconds\":{3},"
                + "\"Settings\":{{\"CloudSettings\":{{\"General\":{{\"BuildAgentDirectory\":\"AGENT\"}}}}}}}}", id, Token, capacity, jobStartTimeout);
        }

        /// <summary>
        /// Replaces clouds.json as a whole, and every AGENT in the joined text becomes this run's
        /// agent folder; no arguments gives an empty array.
        /// </summary>
        public void SetClouds(params string[] clouds)
        {
            File.WriteAllText(Path.Combine(Root, "data", "clouds.json"), "[" + string.Join(",", clouds).Replace("AGENT", Path.Combine(Root, "agent")) + "]");
        }

        public void AddJob(string jobId, int cloudId)
        {
            // One file per job, named by its id; each job gets a JobTimeout of 5.
            File.WriteAllText(Path.Combine(Root, "data", "jobs", jobId + ".json"), string.Format("{{\"JobId\":\"{0}\",\"BuildCloudId\":{1},\"JobTimeout\":5}}", jobId, cloudId));
        }

        /// <summary>
        /// Stops the host agent before the base class kills the server and deletes Root, which
        /// holds the agent script and the registry folder.
        /// </summary>
        public override void Dispose()
        {
            AppHost.Stop();
            base.Dispose();
        }
    }

    /// <summary>
    /// All tests share one fixture, so clouds and workers set up by one test are still there in the
    /// next.
    /// </summary>
    public class HostAgentTests : IClassFixture<HostAgentFixture>
    {
        private readonly HostAgentFixture host;

        public HostAgentTests(HostAgentFixture host)
        {
            this.host = host;
        }

        [Fact]
        public async Task ProcessWorkerStartsBuildAgentForJobAndIsFreeAgainWhenJobFinishes()
        {
            var worker = new WorkerMetadata(1, "cloud1-1");
            StandInServer.WaitFor(() => worker.Status == WorkerStatus.Ready, "Ready");
            // Kept, because a recreated worker comes back under a new WorkerId.
            var workerId = worker.WorkerId;

            host.AddJob("job-a", 1);
            StandInServer.WaitFor(() => worker.Status == WorkerStatus.StartingJob, "StartingJob");
            // Read at StartingJob: this is the script's process, and the test later checks that it
            // has exited.
            var agent = Process.GetProcessById(worker.ProcessId);
            var agentRecord = Path.Combine(host.Root, "agent", workerId + ".txt");
            // The record file can exist before echo has finished writing it, so the wait lasts
            // until the trailing newline is there.
            StandInServer.WaitFor(() => File.Exists(agentRecord) && File.ReadAllText(agentRecord).EndsWith("\n"));
            // The script received the worker id as its first argument, plus mode Process and the
            // server URL.
            Assert.Equal(workerId + " Process " + host.Url, File.ReadAllText(agentRecord).Trim());

            // what the build agent tells the server's build job hub
            using (var connection = new HubConnection(host.Url))
            {
                var buildJobHub = connection.CreateHubProxy("buildJobHub");
                await connection.Start();

                await buildJobHub.Invoke("RunJob", "job-a");
                // RunJob from the build job hub moves the worker from StartingJob to Busy.
                StandInServer.WaitFor(() => worker.Status == WorkerStatus.Busy, "Busy");

                await buildJobHub.Invoke("CompleteJob", "job-a", "success");
                // Free again means Ready under a WorkerId different from the one recorded before
                // the job.
                StandInServer.WaitFor(() => worker.Status == WorkerStatus.Ready && worker.WorkerId != workerId, "free again");
            }
            Assert.True(agent.HasExited);
        }

        [Fact]
        public void JobNotStartedWithinTimeoutRecreatesWorker()
        {
            // Cloud 2 gets a 2-second job start timeout, and nothing here calls RunJob, so the
            // worker's start window runs out.
            host.SetClouds(HostAgentFixture.Cloud(1, 1, 60), HostAgentFixture.Cloud(2, 1, 2));
            var worker = new WorkerMetadata(2, "cloud2-1");
            StandInServer.WaitFor(() => worker.Status == WorkerStatus.Ready, "Ready");
            var workerId = worker.WorkerId;

            host.AddJob("job-b", 2);
            StandInServer.WaitFor(() => worker.Status == WorkerStatus.StartingJob, "StartingJob");
            var agent = Process.GetProcessById(worker.ProcessId);

            // Once the timeout passes the worker is recreated, which shows up as Ready with a new
            // id.
            StandInServer.WaitFor(() => worker.Status == WorkerStatus.Ready && worker.WorkerId != workerId, "free again");
            Assert.True(agent.HasExited);
        }

        [Fact]
        public void JobsQueuedBeforeCloudWorkersAreReadyAreTakenOrSentBack()
        {
            var jobs = new[] { "job-c1", "job-c2", "job-c3" };
            // The jobs for cloud 4 are written before cloud 4 exists in clouds.json.
            foreach (var job in jobs)
                host.AddJob(job, 4);
            // Cloud 4's capacity equals the job count, which here is 3.
            host.SetClouds(HostAgentFixture.Cloud(1, 1, 60), HostAgentFixture.Cloud(4, jobs.Length, 60));

            // each assignJobToCloud the server pushes is answered by a worker taking the job or by ReScheduleJob
            Func<string, string, int> calls = (method, jobId) => File.ReadAllLines(Path.Combine(host.Root, "server.jsonl"))
                .Count(l => l.Contains("\"method\":\"" + method + "\"") && l.Contains("\"" + jobId + "\""));
            // For each job, at least one assignJobToCloud must have been pushed, and every push
            // must have been answered once, either by assignWorkerToBuildJob or by ReScheduleJob.
            // Log lines are matched by the method and by the quoted job id as plain substrings.
            StandInServer.WaitFor(() => jobs.All(j => calls("assignJobToCloud", j) > 0
                && calls("assignJobToCloud", j) == calls("assignWorkerToBuildJob", j) + calls("ReScheduleJob", j)), "every job taken or sent back");
        }

        [Fact]
        public void CloudUpdatedFromHubAddsWorkerAndKeepsRunningOne()
        {
            host.SetClouds(HostAgentFixture.Cloud(1, 1, 60), HostAgentFixture.Cloud(3, 1, 60));
            var first = new WorkerMetadata(3, "cloud3-1");
            StandInServer.WaitFor(() => first.Status == WorkerStatus.Ready);
            var firstId = first.WorkerId;

            // Cloud 3's capacity goes from 1 to 2 while its first worker is Ready.
            host.SetClouds(HostAgentFixture.Cloud(1, 1, 60), HostAgentFixture.Cloud(3, 2, 60));
            var second = new WorkerMetadata(3, "cloud3-2");
            StandInServer.WaitFor(() => second.Status == WorkerStatus.Ready);

            // The first worker keeps its id, so it was not recreated by the update.
            Assert.Equal(firstId, first.WorkerId);
            Assert.Equal(WorkerStatus.Ready, first.Status);
        }
    }
}
