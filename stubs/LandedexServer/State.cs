// Stand-in Landedex server: what it knows, read from the files a run gives it (--data folder:
// jobs/*.json, clouds.json, environments.json, deployments/*.json, rescanned every 2 seconds) and
// from what the agents sent; the upload folder (/uploads) and the REST route of
// `landedex StartLandedexBuild` (POST /api/builds).
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace Landedex.Stubs.Server;

public class Job
{
    public string JobId;
    public string File;
    public JsonObject Context;
    public int? CloudId;
    public string Status = "queued";
    public bool Dispatched;
    public Dictionary<string, JsonObject> Artifacts = new(StringComparer.OrdinalIgnoreCase);
}

public class ServerState
{
    public static readonly JsonNodeOptions CaseInsensitive = new() { PropertyNameCaseInsensitive = true };
    public readonly Options Options;
    public readonly EventLog Log;
    public readonly SignalRServer SignalR;
    public readonly object Sync = new();
    public readonly Dictionary<string, Job> Jobs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Worker id given by the host agent (assignWorkerToBuildJob) to job id.</summary>
    public readonly Dictionary<string, string> WorkerJobs = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<int, JsonObject> Clouds = new();
    public readonly Dictionary<int, int> Available = new();
    /// <summary>Deployment contexts not yet pushed, with the access key of their environment.</summary>
    public readonly List<(JsonObject Context, string AccessKey)> PendingDeployments = new();
    /// <summary>Job id the deployment agent created (createDeploymentJob) to the deployment's job id, and its status.</summary>
    public readonly Dictionary<string, (string DeploymentJobId, string Status)> AgentJobs = new();
    public readonly HashSet<string> RunOnceBlocks = new();
    /// <summary>Build cache items by their path under the upload folder.</summary>
    public readonly Dictionary<string, JsonObject> CacheItems = new();
    private readonly HashSet<string> seenFiles = new();
    private readonly Timer timer;

    public ServerState(Options options, EventLog log, SignalRServer signalR)
    {
        Options = options;
        Log = log;
        SignalR = signalR;
        Rescan();
        timer = new Timer(_ => Rescan(), null, 2000, 2000);
    }

    public static JsonNode ReadJson(string path)
    {
        return JsonNode.Parse(File.ReadAllText(path), CaseInsensitive);
    }

    public void Rescan()
    {
        lock (Sync)
        {
            try
            {
                foreach (var file in Files("jobs"))
                {
                    var context = ReadJson(file).AsObject();
                    var jobId = (string)context["JobId"] ?? Path.GetFileNameWithoutExtension(file);
                    context["JobId"] = jobId;
                    Jobs[jobId] = new Job { JobId = jobId, File = file, Context = context, CloudId = (int?)context["BuildCloudId"] };
                    seenFiles.Add(file);
                }
                foreach (var file in Files("deployments"))
                {
                    var context = ReadJson(file).AsObject();
                    context["JobId"] ??= Path.GetFileNameWithoutExtension(file);
                    var environment = Environment((string)context["EnvironmentName"], null);
                    if (environment == null)
                    {
                        throw new InvalidDataException($"{file}: no environment \"{context["EnvironmentName"]}\" in environments.json");
                    }
                    PendingDeployments.Add((context, (string)environment["AccessKey"]));
                    seenFiles.Add(file);
                }
                ReadClouds();
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException || ex is InvalidDataException)
            {
                // A file still being written is read again on the next scan.
                Console.WriteLine("Data files: " + ex.Message);
            }
            PushDeployments();
            Dispatch();
            PushBuilds();
        }
    }

    /// <summary>The job the host agent assigned to this worker, else the job file named after the worker (or with its id as JobId).</summary>
    public Job WorkerJob(string workerId, bool queuedOnly)
    {
        var job = WorkerJobs.TryGetValue(workerId ?? "", out var jobId) ? Jobs[jobId]
            : Jobs.Values.FirstOrDefault(j => j.Status == "queued" && (j.JobId == workerId || Path.GetFileNameWithoutExtension(j.File ?? "") == workerId));
        return job != null && (!queuedOnly || job.Status == "queued") ? job : null;
    }

    /// <summary>A build agent that registered (registerBuildAgent) with no job for its worker gets one pushed as startBuild once it is queued.</summary>
    private void PushBuilds()
    {
        foreach (var conn in SignalR.Live("buildJobHub").Where(c => c.Items.ContainsKey("workerId") && !c.Items.ContainsKey("jobId")))
        {
            var job = WorkerJob(conn.Items["workerId"], true);
            if (job == null)
                continue;
            conn.Items["jobId"] = job.JobId;
            SignalR.Push(conn, "buildJobHub", "startBuild", job.Context);
        }
    }

    private IEnumerable<string> Files(string folder)
    {
        var dir = Path.Combine(Options.Data, folder);
        return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.json").OrderBy(f => f).Where(f => !seenFiles.Contains(f)) : [];
    }

    /// <summary>Reads clouds.json; a cloud added, changed or removed since the last read is pushed to the host agents holding its token.</summary>
    private void ReadClouds()
    {
        var file = Path.Combine(Options.Data, "clouds.json");
        var clouds = File.Exists(file) ? ReadJson(file).AsArray().Select(c => c.AsObject()).ToDictionary(c => (int)c["BuildCloudId"]) : new();
        foreach (var (id, cloud) in clouds)
        {
            if (!Clouds.TryGetValue(id, out var old))
                PushToHosts(cloud, "cloudAdded");
            else if (old.ToJsonString() != cloud.ToJsonString())
                PushToHosts(cloud, "cloudUpdated");
        }
        foreach (var (id, old) in Clouds.Where(c => !clouds.ContainsKey(c.Key)))
            PushToHosts(old, "cloudDeleted");
        Clouds = clouds;
    }

    private void PushToHosts(JsonObject cloud, string method)
    {
        foreach (var conn in HostAgents((string)cloud["HostAuthorizationToken"]))
            SignalR.Push(conn, "hostAgentHub", method, cloud);
    }

    public IEnumerable<SignalRConnection> HostAgents(string token)
    {
        return SignalR.Live("hostAgentHub").Where(c => c.Items.TryGetValue("hostToken", out var t) && t == token);
    }

    /// <summary>An environment of environments.json by name, or by access key when name is null.</summary>
    public JsonObject Environment(string name, string accessKey)
    {
        var file = Path.Combine(Options.Data, "environments.json");
        if (!File.Exists(file))
            return null;
        return ReadJson(file).AsArray().Select(e => e.AsObject()).FirstOrDefault(e => name != null
            ? string.Equals((string)e["Name"], name, StringComparison.OrdinalIgnoreCase)
            : (string)e["AccessKey"] == accessKey);
    }

    /// <summary>Pushes startDeployment to every deployment agent subscribed with the environment's key.</summary>
    public void PushDeployments()
    {
        foreach (var pending in PendingDeployments.ToList())
        {
            var agents = SignalR.Live("agentHub").Where(c => c.Items.TryGetValue("accessKey", out var k) && k == pending.AccessKey).ToList();
            foreach (var conn in agents)
                SignalR.Push(conn, "agentHub", "startDeployment", pending.Context);
            if (agents.Count > 0)
                PendingDeployments.Remove(pending);
        }
    }

    /// <summary>Hands each queued job of a cloud to that cloud's host agent while it reports free workers.</summary>
    public void Dispatch()
    {
        foreach (var job in Jobs.Values.Where(j => j.CloudId.HasValue && j.Status == "queued" && !j.Dispatched))
        {
            var cloudId = job.CloudId.Value;
            if (!Clouds.TryGetValue(cloudId, out var cloud) || Available.GetValueOrDefault(cloudId) <= 0)
                continue;
            var host = HostAgents((string)cloud["HostAuthorizationToken"]).FirstOrDefault();
            if (host == null)
                continue;
            Available[cloudId]--;
            job.Dispatched = true;
            var c = job.Context;
            SignalR.Push(host, "hostAgentHub", "assignJobToCloud", cloudId, new JsonObject
            {
                ["WorkerId"] = null, ["JobId"] = job.JobId, ["JobName"] = $"{c["AccountName"]}/{c["ProjectSlug"]}/{c["BuildVersion"]}",
                ["JobTimeout"] = (int?)c["JobTimeout"] ?? 60, ["ImageName"] = (string)c["ImageName"], ["WorkerConfig"] = (string)c["WorkerConfig"],
            });
        }
    }

    /// <summary>/uploads/...: PUT or POST (raw or multipart) stores a file, GET returns it.</summary>
    public async Task HandleUpload(HttpContext ctx, string path)
    {
        var full = Path.GetFullPath(Path.Combine(Options.Uploads, path ?? ""));
        if (!full.StartsWith(Options.Uploads + Path.DirectorySeparatorChar))
        {
            ctx.Response.StatusCode = 400;
            return;
        }
        var entry = new JsonObject { ["kind"] = "upload", ["method"] = ctx.Request.Method, ["path"] = path, ["authorization"] = (string)ctx.Request.Headers.Authorization };
        switch (ctx.Request.Method)
        {
            case "GET":
                Log.Write(entry);
                if (File.Exists(full))
                    await ctx.Response.SendFileAsync(full);
                else
                    ctx.Response.StatusCode = 404;
                return;
            case "PUT":
            case "POST":
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                await using (var target = File.Create(full))
                {
                    if (ctx.Request.HasFormContentType)
                        await (await ctx.Request.ReadFormAsync()).Files[0].CopyToAsync(target);
                    else
                        await ctx.Request.Body.CopyToAsync(target);
                }
                var size = new FileInfo(full).Length;
                entry["size"] = size;
                entry["file"] = full;
                Log.Write(entry);
                lock (Sync)
                {
                    // An artifact uploaded to the server itself is complete once stored (no UpdateArtifact follows).
                    var parts = path.Split('/', 3);
                    if (parts.Length == 3 && parts[0] == "artifacts" && Jobs.TryGetValue(parts[1], out var job) && job.Artifacts.TryGetValue(parts[2], out var artifact))
                        artifact["Size"] ??= size;
                }
                ctx.Response.StatusCode = 201;
                return;
            default:
                ctx.Response.StatusCode = 405;
                return;
        }
    }

    /// <summary>
    /// POST /api/builds (`landedex StartLandedexBuild`): a new build of the project from the last job
    /// file of that project slug (and account), on the branch and with the variables asked for.
    /// </summary>
    public async Task<IResult> StartBuild(HttpContext ctx)
    {
        var body = JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync(), CaseInsensitive)?.AsObject() ?? new JsonObject();
        var auth = (string)ctx.Request.Headers.Authorization;
        Log.Write(new JsonObject { ["kind"] = "rest", ["method"] = "POST", ["path"] = "/api/builds", ["authorization"] = auth, ["body"] = body.DeepClone() });
        if (auth == null || !auth.StartsWith("Bearer ") || auth.Length == "Bearer ".Length)
            return Results.Json(new { message = "Authorization has been denied for this request." }, statusCode: 401);

        string account = (string)body["AccountName"], slug = (string)body["ProjectSlug"], branch = (string)body["Branch"];
        lock (Sync)
        {
            Rescan();
            var project = Jobs.Values.Where(j => string.Equals((string)j.Context["ProjectSlug"], slug, StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrEmpty(account) || string.Equals((string)j.Context["AccountName"], account, StringComparison.OrdinalIgnoreCase))).ToList();
            if (project.Count == 0)
                return Results.Json(new { message = "Project not found or access denied." }, statusCode: 404);

            var context = project.Last().Context.DeepClone().AsObject();
            var buildId = project.Max(j => (int?)j.Context["BuildId"] ?? 0) + 1;
            var buildNumber = project.Max(j => (int?)j.Context["BuildNumber"] ?? 0) + 1;
            var versionFormat = (string)context["JobConfiguration"]?["VersionFormat"] ?? "1.0.{build}";
            var job = new Job { JobId = Guid.NewGuid().ToString("N").Substring(0, 16), Context = context, CloudId = (int?)context["BuildCloudId"] };
            context["JobId"] = job.JobId;
            context["BuildId"] = buildId;
            context["BuildNumber"] = buildNumber;
            context["BuildVersion"] = versionFormat.Replace("{build}", buildNumber.ToString());
            if (!string.IsNullOrEmpty(branch))
                context["RepositoryBranch"] = branch;
            if (body["EnvironmentVariables"] is JsonObject variables && variables.Count > 0)
            {
                context["JobConfiguration"] ??= new JsonObject();
                var list = context["JobConfiguration"]["EnvironmentVariables"] as JsonArray ?? new JsonArray();
                context["JobConfiguration"]["EnvironmentVariables"] = list;
                foreach (var (name, value) in variables)
                    list.Add(new JsonObject { ["Name"] = name, ["Value"] = new JsonObject { ["Value"] = value?.ToString(), ["IsEncrypted"] = false } });
            }
            Jobs[job.JobId] = job;
            Log.Write(new JsonObject { ["kind"] = "build", ["jobId"] = job.JobId, ["context"] = context.DeepClone() });
            Dispatch();
            return Results.Json(new { jobId = job.JobId });
        }
    }
}
