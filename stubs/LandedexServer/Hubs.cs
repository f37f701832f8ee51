// Stand-in Landedex server: the hub methods the agents invoke, with the names, argument counts and
// results their clients expect (006 BuildJobHubClient: buildJobHub; 033 DeploymentAgentHost:
// agentHub, deploymentJobHub; 035 AppHost: hostAgentHub, and buildJobHub in simulation mode), and
// the calls pushed back to them. Answers come from the data files and from what the agents sent.
using System.Text.Json.Nodes;

namespace Landedex.Stubs.Server;

public class Hubs
{
    private delegate JsonNode Method(SignalRConnection conn, JsonArray args);

    private static readonly Dictionary<string, string> DeployArtifactTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["WebDeployPackage"] = "WebDeployPackage", ["ElasticBeanstalkPackage"] = "ElasticBeanstalkPackage", ["OctopusPackage"] = "OctopusPackage",
        ["NuGetPackage"] = "NuGetPackage", ["AzureCloudService"] = "AzureCloudService", ["AzureCloudServiceConfig"] = "AzureCloudServiceConfig",
        ["SsdtPackage"] = "SsdtPackage", ["Zip"] = "Zip",
    };

    private readonly ServerState s;
    private readonly Dictionary<string, (int Count, Method Call)> methods = new(StringComparer.OrdinalIgnoreCase);

    public Hubs(ServerState state)
    {
        s = state;
        Add("buildJobHub", "getBuildWorkerJob", 1, GetBuildWorkerJob);
        Add("buildJobHub", "registerBuildAgent", 1, RegisterBuildAgent);
        Add("buildJobHub", "pingBack", 1, (c, a) => null);
        Add("buildJobHub", "pushLogEventsBatch", 2, PushLogEventsBatch);
        Add("buildJobHub", "WriteConsole", 2, (c, a) => null);
        Add("buildJobHub", "AddMessage", 2, (c, a) => null);
        Add("buildJobHub", "AddCompilationMessage", 2, (c, a) => null);
        Add("buildJobHub", "UpdateBuildDetails", 2, (c, a) => { Job(a[0]); return null; });
        Add("buildJobHub", "AddArtifact", 2, AddArtifact);
        Add("buildJobHub", "UpdateArtifact", 2, UpdateArtifact);
        Add("buildJobHub", "GetDownloadableArtifacts", 2, (c, a) => new JsonArray(Job(a[0]).Artifacts.Values.Where(x => x["Size"] != null).Select(x => Artifact(c, Job(a[0]), x)).ToArray()));
        Add("buildJobHub", "GetBuildCacheItems", 1, GetBuildCacheItems);
        Add("buildJobHub", "GetBuildCacheItemUploadUrl", 2, GetBuildCacheItemUploadUrl);
        Add("buildJobHub", "StartEnvironmentDeployment", 3, StartEnvironmentDeployment);
        Add("buildJobHub", "RunJob", 1, (c, a) => SetStatus(Job(a[0]), "running", "jobStarted"));
        Add("buildJobHub", "CompleteJob", 2, (c, a) => SetStatus(Job(a[0]), (string)a[1], "jobFinished"));
        Add("buildJobHub", "StartHyperVBuildWorkerJob", 1, (c, a) => null);

        Add("agentHub", "subscribeAgentEvents", 1, (c, a) => { c.Items["accessKey"] = (string)AccessKey(a[0])["AccessKey"]; s.PushDeployments(); return null; });
        Add("agentHub", "createDeploymentJob", 3, CreateDeploymentJob);
        Add("agentHub", "agentPing", 2, (c, a) => { AccessKey(a[0]); s.SignalR.Push(c, "agentHub", "pingAgentBack", (string)a[1]); return null; });
        Add("deploymentJobHub", "WriteConsole", 2, (c, a) => { AgentJob(a[0]); return null; });
        Add("deploymentJobHub", "CompleteJob", 2, (c, a) => { s.AgentJobs[(string)a[0]] = (AgentJob(a[0]).DeploymentJobId, (string)a[1]); return null; });
        Add("deploymentJobHub", "RunOncePerDeployment", 2, (c, a) => s.RunOnceBlocks.Add(AgentJob(a[0]).DeploymentJobId + "/" + (string)a[1]));

        Add("hostAgentHub", "registerHostAgent", 1, RegisterHostAgent);
        Add("hostAgentHub", "PingLandeDex", 3, PingLandeDex);
        Add("hostAgentHub", "assignWorkerToBuildJob", 4, AssignWorkerToBuildJob);
        Add("hostAgentHub", "jobQuotasExceeded", 3, (c, a) => { HostCall(c, a); return null; });
        Add("hostAgentHub", "addJobPerformanceCounters", 3, (c, a) => { HostCall(c, a); return null; });
        Add("hostAgentHub", "getJobStatus", 2, (c, a) => HostCall(c, a).Status);
        Add("hostAgentHub", "ReScheduleJob", 3, ReScheduleJob);
        Add("hostAgentHub", "UpdateCloudAvailability", 2, UpdateCloudAvailability);
    }

    private void Add(string hub, string method, int count, Method call)
    {
        methods[hub + "." + method] = (count, call);
    }

    /// <summary>Runs one hub invocation ({"H","M","A","I"}) and answers its result or error ({"I","R"} / {"I","E"}).</summary>
    public Task<string> Invoke(SignalRConnection conn, string data)
    {
        var invocation = JsonNode.Parse(data, ServerState.CaseInsensitive).AsObject();
        string hub = (string)invocation["H"], method = (string)invocation["M"];
        // Any hub state ("S") the client sends is ignored and none is sent back, unlike SignalR,
        // which round-trips it.
        var args = invocation["A"] as JsonArray ?? new JsonArray();
        var entry = new JsonObject { ["kind"] = "invoke", ["connection"] = conn.Id, ["transport"] = conn.Transport, ["hub"] = hub, ["method"] = method, ["args"] = args.DeepClone() };
        var reply = new JsonObject { ["I"] = invocation["I"]?.ToString() };
        try
        {
            // An unknown hub gets the same "method could not be resolved" message as an unknown
            // method, while SignalR answers that the hub could not be resolved.
            if (!methods.TryGetValue(hub + "." + method, out var m) || m.Count != args.Count)
                throw new InvalidOperationException($"'{method}' method could not be resolved.");
            JsonNode result;
            // Every invocation runs under the one s.Sync lock, so calls from all connections go
            // one at a time; SignalR itself runs hub methods of different connections
            // concurrently.
            lock (s.Sync)
                result = m.Call(conn, args)?.DeepClone();
            if (result != null)
            {
                reply["R"] = result;
                entry["result"] = result.DeepClone();
            }
        }
        catch (Exception ex)
        {
            // The exception's own message goes back to the client; SignalR sends a generic "error
            // invoking Hub method" message unless detailed errors are enabled.
            reply["E"] = ex.Message;
            entry["error"] = ex.Message;
        }
        s.Log.Write(entry);
        return Task.FromResult(reply.ToJsonString());
    }

    private Job Job(JsonNode jobId)
    {
        return s.Jobs.TryGetValue((string)jobId ?? "", out var job) ? job : throw new InvalidOperationException($"Job {jobId} not found.");
    }

    private (string DeploymentJobId, string Status) AgentJob(JsonNode jobId)
    {
        return s.AgentJobs.TryGetValue((string)jobId ?? "", out var job) ? job : throw new InvalidOperationException($"Deployment job {jobId} not found.");
    }

    private JsonObject AccessKey(JsonNode key)
    {
        var environment = s.Environment(null, (string)key);
        if (environment == null)
        {
            throw new InvalidOperationException("Environment access key is invalid.");
        }
        return environment;
    }

    /// <summary>First argument of every hostAgentHub call is the host token; the second, where there is one, a job id.</summary>
    private Job HostCall(SignalRConnection conn, JsonArray args)
    {
        var token = (string)args[0];
        if (!s.Clouds.Values.Any(c => (string)c["HostAuthorizationToken"] == token))
            throw new InvalidOperationException("Host authorization token is invalid.");
        conn.Items["hostToken"] = token;
        return args.Count > 1 && args[1] is JsonValue ? Job(args[1]) : null;
    }

    private JsonNode GetBuildWorkerJob(SignalRConnection conn, JsonArray args)
    {
        var workerId = (string)args[0];
        s.Rescan();
        var job = s.WorkerJob(workerId, false);
        if (job == null)
        {
            throw new InvalidOperationException($"No build job for worker {workerId}.");
        }
        conn.Items["workerId"] = workerId;
        conn.Items["jobId"] = job.JobId;
        PingLater(conn, workerId);
        return job.Context;
    }

    /// <summary>An agent restarted during its build registers again; one with no job yet gets it later as a startBuild push.</summary>
    private JsonNode RegisterBuildAgent(SignalRConnection conn, JsonArray args)
    {
        var workerId = (string)args[0];
        var job = s.WorkerJob(workerId, false);
        if (job != null)
            conn.Items["jobId"] = job.JobId;
        conn.Items["workerId"] = workerId;
        PingLater(conn, workerId);
        return null;
    }

    /// <summary>The server's liveness check of a build agent: a "ping" push that the agent answers with pingBack.</summary>
    private void PingLater(SignalRConnection conn, string workerId)
    {
        Task.Delay(1000).ContinueWith(_ => s.SignalR.Push(conn, "buildJobHub", "ping", workerId));
    }

    private JsonNode PushLogEventsBatch(SignalRConnection conn, JsonArray args)
    {
        Job(args[0]);
        foreach (var e in args[1].AsArray())
        {
            var logEvent = JsonNode.Parse((string)e, ServerState.CaseInsensitive);
            s.Log.Write(new JsonObject { ["kind"] = "logEvent", ["jobId"] = (string)args[0], ["eventName"] = (string)logEvent["EventName"], ["eventData"] = logEvent["EventData"]?.DeepClone() });
        }
        return null;
    }

    private static string UploadUrl(SignalRConnection conn, string path)
    {
        return conn.BaseUrl + "/uploads/" + string.Join("/", path.Split('/').Select(Uri.EscapeDataString));
    }

    private JsonNode AddArtifact(SignalRConnection conn, JsonArray args)
    {
        var job = Job(args[0]);
        var request = args[1].AsObject();
        var fileName = ((string)request["FileName"]).Replace('\\', '/');
        job.Artifacts[fileName] = new JsonObject
        {
            ["FileName"] = fileName, ["Name"] = (string)request["Name"], ["Type"] = (string)request["Type"], ["Size"] = null, ["Created"] = DateTimeOffset.UtcNow.ToString("o"),
        };
        return UploadUrl(conn, $"artifacts/{job.JobId}/{fileName}");
    }

    private JsonNode UpdateArtifact(SignalRConnection conn, JsonArray args)
    {
        var job = Job(args[0]);
        var fileName = ((string)args[1]["FileName"]).Replace('\\', '/');
        if (!job.Artifacts.TryGetValue(fileName, out var artifact))
            throw new InvalidOperationException($"Artifact {fileName} not found.");
        artifact["Size"] = (long)args[1]["Size"];
        return null;
    }

    /// <summary>ArtifactModel of a stored artifact, with the URL it is downloaded from.</summary>
    private static JsonObject Artifact(SignalRConnection conn, Job job, JsonObject artifact)
    {
        var model = artifact.DeepClone().AsObject();
        model["Url"] = UploadUrl(conn, $"artifacts/{job.JobId}/{artifact["FileName"]}");
        return model;
    }

    private static string CacheFolder(Job job)
    {
        return $"cache/{job.Context["ProjectId"] ?? 0}/";
    }

    private JsonNode GetBuildCacheItems(SignalRConnection conn, JsonArray args)
    {
        var folder = CacheFolder(Job(args[0]));
        return new JsonArray(s.CacheItems.Where(i => i.Key.StartsWith(folder) && File.Exists(Path.Combine(s.Options.Uploads, i.Key))).Select(i =>
        {
            var item = i.Value.DeepClone().AsObject();
            item["GetUrl"] = UploadUrl(conn, i.Key);
            return (JsonNode)item;
        }).ToArray());
    }

    private JsonNode GetBuildCacheItemUploadUrl(SignalRConnection conn, JsonArray args)
    {
        var item = args[1].AsObject();
        var path = CacheFolder(Job(args[0])) + $"{item["JobNameHash"]}/{item["PathHash"]}";
        s.CacheItems[path] = item.DeepClone().AsObject();
        return UploadUrl(conn, path);
    }

    /// <summary>
    /// Deploys the build job to an environment of environments.json through the deployment agents
    /// subscribed with its key (pushed now, or when one subscribes); false if there is no such environment.
    /// </summary>
    private JsonNode StartEnvironmentDeployment(SignalRConnection conn, JsonArray args)
    {
        var job = Job(args[0]);
        var environment = s.Environment((string)args[1], null);
        if (environment == null)
            return false;
        var c = job.Context;
        var context = new JsonObject { ["JobId"] = "deploy-" + Guid.NewGuid().ToString("N").Substring(0, 12), ["BuildJobId"] = job.JobId };
        foreach (var name in new[] { "AccountName", "ProjectId", "ProjectName", "ProjectSlug", "BuildId", "BuildNumber", "BuildVersion", "RepositoryName", "RepositoryBranch", "RepositoryTag",
            "RepositoryCommitId", "RepositoryCommitAuthorName", "RepositoryCommitAuthorEmail", "RepositoryCommitTimestamp", "RepositoryCommitMessage", "RepositoryCommitMessageExtended" })
            if (c[name] != null)
                context[name] = c[name].DeepClone();
        context["EnvironmentVariables"] = args[2]?["EnvironmentVariables"]?.DeepClone() ?? new JsonArray();
        var settings = environment["ProviderSettings"] as JsonObject ?? new JsonObject();
        context["ProviderSettings"] = new JsonArray(settings.Select(p => (JsonNode)new JsonObject { ["Name"] = p.Key, ["Value"] = p.Value?.ToString() }).ToArray());
        // As the server's agent provider does: only named artifacts that a provider setting "<name>." refers to.
        context["Artifacts"] = new JsonArray(job.Artifacts.Values
            .Where(a => a["Size"] != null && !string.IsNullOrEmpty((string)a["Name"]) && settings.Any(p => p.Key.StartsWith((string)a["Name"] + ".", StringComparison.OrdinalIgnoreCase)))
            .Select(a => (JsonNode)new JsonObject
            {
                ["FileName"] = (string)a["FileName"], ["Name"] = (string)a["Name"], ["Size"] = (long)a["Size"], ["Url"] = Artifact(conn, job, a)["Url"].DeepClone(),
                ["Type"] = DeployArtifactTypes.GetValueOrDefault((string)a["Type"] ?? "", "File"),
            }).ToArray());
        s.PendingDeployments.Add((context, (string)environment["AccessKey"]));
        s.Log.Write(new JsonObject { ["kind"] = "deployment", ["environment"] = (string)args[1], ["context"] = context.DeepClone() });
        s.PushDeployments();
        return true;
    }

    private JsonNode CreateDeploymentJob(SignalRConnection conn, JsonArray args)
    {
        AccessKey(args[0]);
        var jobId = Guid.NewGuid().ToString("N").Substring(0, 16);
        s.AgentJobs[jobId] = ((string)args[1], "running");
        return jobId;
    }

    private JsonNode SetStatus(Job job, string status, string hostEvent)
    {
        job.Status = status;
        foreach (var host in s.SignalR.Live("hostAgentHub"))
            s.SignalR.Push(host, "hostAgentHub", hostEvent, job.JobId);
        return null;
    }

    private JsonNode RegisterHostAgent(SignalRConnection conn, JsonArray args)
    {
        HostCall(conn, args);
        return new JsonArray(s.Clouds.Values.Where(c => (string)c["HostAuthorizationToken"] == (string)args[0]).Select(c => c.DeepClone()).ToArray());
    }

    private JsonNode PingLandeDex(SignalRConnection conn, JsonArray args)
    {
        HostCall(conn, new JsonArray(args[0].DeepClone()));
        s.SignalR.Push(conn, "hostAgentHub", "pingHostAgentCallback", (string)args[1]);
        foreach (var availability in args[2]?.AsArray() ?? new JsonArray())
            s.Available[(int)availability["BuildCloudId"]] = (int)availability["AvailableWorkers"];
        s.Dispatch();
        return null;
    }

    private JsonNode AssignWorkerToBuildJob(SignalRConnection conn, JsonArray args)
    {
        var job = HostCall(conn, args);
        s.WorkerJobs[(string)args[2]] = job.JobId;
        if (job.CloudId.HasValue)
            s.Available[job.CloudId.Value] = (int)args[3];
        return null;
    }

    private JsonNode ReScheduleJob(SignalRConnection conn, JsonArray args)
    {
        var job = HostCall(conn, args);
        job.Dispatched = false;
        if (job.CloudId.HasValue)
            s.Available[job.CloudId.Value] = (int)args[2];
        s.Dispatch();
        return null;
    }

    private JsonNode UpdateCloudAvailability(SignalRConnection conn, JsonArray args)
    {
        HostCall(conn, new JsonArray(args[0].DeepClone()));
        s.Available[(int)args[1]["BuildCloudId"]] = (int)args[1]["AvailableWorkers"];
        s.Dispatch();
        return null;
    }
}
