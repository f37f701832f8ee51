// Stand-in Landedex server: a plain replacement for the server's web side (not in the first commit)
// so that the build, deployment and host agents run here. It starts the SignalR 2 endpoint
// (/signalr), the upload folder (/uploads) and the REST route of `landedex StartLandedexBuild`
// (POST /api/builds), and writes every call it receives to a JSON-lines log.
//
//   dotnet run --project stubs/LandedexServer -- --port 5080 --data <dir> --uploads <dir> --log <file>
//
// <dir> of --data holds jobs/*.json (BuildJobContextModel), clouds.json, environments.json and
// deployments/*.json; README's "Stand-in Landedex server" section describes them.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Landedex.Stubs.Server;

public class Options
{
    public int Port = 5080;
    public string Data = "server-data";
    public string Uploads = "server-uploads";
    public string Log = "server-log.jsonl";

    public static Options Parse(string[] args)
    {
        var o = new Options();
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i].TrimStart('-').ToLowerInvariant())
            {
                case "port": o.Port = int.Parse(args[i + 1]); break;
                case "data": o.Data = args[i + 1]; break;
                case "uploads": o.Uploads = args[i + 1]; break;
                case "log": o.Log = args[i + 1]; break;
                default: throw new ArgumentException("Unknown option " + args[i] + "; options: --port N --data DIR --uploads DIR --log FILE");
            }
        }
        o.Data = Path.GetFullPath(o.Data);
        o.Uploads = Path.GetFullPath(o.Uploads);
        o.Log = Path.GetFullPath(o.Log);
        Directory.CreateDirectory(o.Uploads);
        return o;
    }
}

/// <summary>The JSON-lines log a tester reads: one object per call received or call pushed.</summary>
public class EventLog(string path)
{
    private static readonly JsonSerializerOptions Plain = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly object sync = new();

    public void Write(JsonObject entry)
    {
        entry["time"] = DateTimeOffset.UtcNow.ToString("o");
        var line = entry.ToJsonString(Plain);
        lock (sync)
        {
            File.AppendAllText(path, line + "\n");
        }
        Console.WriteLine(line.Length > 300 ? line.Substring(0, 300) + "..." : line);
    }
}

public static class Program
{
    public static void Main(string[] args)
    {
        var options = Options.Parse(args);
        var log = new EventLog(options.Log);
        var signalR = new SignalRServer(log);
        var state = new ServerState(options, log, signalR);
        signalR.Hubs = new Hubs(state);

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls($"http://localhost:{options.Port}");
        var app = builder.Build();
        app.UseWebSockets();

        app.Map("/signalr/{command}", ctx => signalR.Handle(ctx, (string)ctx.Request.RouteValues["command"]));
        app.Map("/uploads/{**path}", ctx => state.HandleUpload(ctx, (string)ctx.Request.RouteValues["path"]));
        app.MapPost("/api/builds", async ctx => await (await state.StartBuild(ctx)).ExecuteAsync(ctx));

        Console.WriteLine($"Stand-in Landedex server on http://localhost:{options.Port} (data {options.Data}, uploads {options.Uploads}, log {options.Log})");
        app.Run();
    }
}
