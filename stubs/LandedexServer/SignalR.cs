// Stand-in Landedex server: the ASP.NET SignalR 2 wire protocol (protocol 2.1) as the
// Microsoft.AspNet.SignalR.Client 2.4.2 client speaks it, over webSockets and serverSentEvents:
// negotiate, connect, reconnect, start, send, abort, keep-alives, hub results and errors,
// and hub calls pushed to the client. Hub methods themselves are in Hubs.cs.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.WebUtilities;

namespace Landedex.Stubs.Server;

public class SignalRConnection
{
    public string Id;
    public string Transport;
    /// <summary>scheme://host the client reached the server on; upload URLs are made from it.</summary>
    public string BaseUrl;
    public List<string> Hubs = new();
    /// <summary>What the agent registered as: workerId, accessKey or hostToken.</summary>
    public ConcurrentDictionary<string, string> Items = new();
    public Channel<string> Outbox = Channel.CreateUnbounded<string>();
    public bool Live;
    public CancellationTokenSource TransportCts = new();
    private long messageId;

    public string NextMessageId()
    {
        return Interlocked.Increment(ref messageId).ToString();
    }
}

public class SignalRServer(EventLog log)
{
    private static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(10);
    private readonly ConcurrentDictionary<string, SignalRConnection> connections = new();
    public Hubs Hubs;

    public IEnumerable<SignalRConnection> Live(string hub)
    {
        return connections.Values.Where(c => c.Live && c.Hubs.Contains(hub, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>Queues a hub call to the client; it goes out on the connection's transport.</summary>
    public void Push(SignalRConnection conn, string hub, string method, params object[] args)
    {
        var clientHub = conn.Hubs.FirstOrDefault(h => h.Equals(hub, StringComparison.OrdinalIgnoreCase)) ?? hub;
        var call = new JsonObject { ["H"] = clientHub, ["M"] = method, ["A"] = new JsonArray(args.Select(a => JsonSerializer.SerializeToNode(a)).ToArray()) };
        log.Write(new JsonObject { ["kind"] = "push", ["connection"] = conn.Id, ["hub"] = hub, ["method"] = method, ["args"] = call["A"].DeepClone() });
        conn.Outbox.Writer.TryWrite(new JsonObject { ["C"] = conn.NextMessageId(), ["M"] = new JsonArray(call) }.ToJsonString());
    }

    public async Task Handle(HttpContext ctx, string command)
    {
        var q = ctx.Request.Query;
        string transport = q["transport"];
        string token = q["connectionToken"];
        log.Write(new JsonObject
        {
            ["kind"] = "signalr", ["command"] = command, ["transport"] = transport, ["connection"] = token,
            ["connectionData"] = command.EndsWith("connect") || command == "negotiate" ? (string)q["connectionData"] : null, ["authorization"] = (string)ctx.Request.Headers.Authorization
        });

        switch (command)
        {
            case "negotiate":
                // The token handed out is the bare connection id, and later requests are matched
                // on it as given; ASP.NET SignalR 2 instead returns a protected ConnectionToken
                // that differs from the ConnectionId and rejects a token it cannot unprotect.
                var conn = new SignalRConnection { Id = Guid.NewGuid().ToString("N") };
                Attach(conn, ctx);
                connections[conn.Id] = conn;
                await Json(ctx, new JsonObject
                {
                    ["Url"] = "/signalr", ["ConnectionToken"] = conn.Id, ["ConnectionId"] = conn.Id,
                    ["KeepAliveTimeout"] = 20.0, ["DisconnectTimeout"] = 30.0, ["ConnectionTimeout"] = 110.0,
                    ["TryWebSockets"] = true, ["ProtocolVersion"] = "2.1", ["TransportConnectTimeout"] = 5.0, ["LongPollDelay"] = 0.0
                });
                return;
        }

        if (string.IsNullOrEmpty(token))
        {
            ctx.Response.StatusCode = 400;
            await ctx.Response.WriteAsync("The connection token is missing.");
            return;
        }
        // A token the stand-in does not know (it was restarted) opens a new connection under it.
        var connection = connections.GetOrAdd(token, id => Attach(new SignalRConnection { Id = id }, ctx));

        switch (command)
        {
            case "connect":
            case "reconnect":
                connection.Transport = transport;
                // Only webSockets and serverSentEvents are served here, and any other transport
                // gets a 400; ASP.NET SignalR 2 also serves longPolling and foreverFrame.
                if (transport == "webSockets" && ctx.WebSockets.IsWebSocketRequest)
                    await RunWebSocket(ctx, connection, command == "connect");
                else if (transport == "serverSentEvents")
                    await RunServerSentEvents(ctx, connection, command == "connect");
                else
                    ctx.Response.StatusCode = 400;
                return;
            case "start":
                await Json(ctx, new JsonObject { ["Response"] = "started" });
                return;
            case "send":
                // The client posts "data=<invocation>" with no content type, so the body is read as a form by hand.
                var form = QueryHelpers.ParseQuery(await new StreamReader(ctx.Request.Body).ReadToEndAsync());
                var reply = await Hubs.Invoke(connection, form["data"]);
                ctx.Response.ContentType = "application/json; charset=UTF-8";
                await ctx.Response.WriteAsync(reply ?? "");
                return;
            case "abort":
                connection.Live = false;
                connection.TransportCts.Cancel();
                connections.TryRemove(connection.Id, out _);
                return;
            default:
                ctx.Response.StatusCode = 400;
                return;
        }
    }

    private static SignalRConnection Attach(SignalRConnection conn, HttpContext ctx)
    {
        conn.BaseUrl = $"http://{ctx.Request.Host}";
        var data = ctx.Request.Query["connectionData"].ToString();
        if (!string.IsNullOrEmpty(data))
            conn.Hubs = JsonNode.Parse(data).AsArray().Select(h => (string)h["Name"] ?? (string)h["name"]).ToList();
        return conn;
    }

    private static Task Json(HttpContext ctx, JsonObject body)
    {
        ctx.Response.ContentType = "application/json; charset=UTF-8";
        return ctx.Response.WriteAsync(body.ToJsonString());
    }

    /// <summary>Cancels the transport a connection had before (a reconnect) and marks it live.</summary>
    private static CancellationTokenSource Open(SignalRConnection conn, CancellationToken requestAborted)
    {
        conn.TransportCts.Cancel();
        conn.TransportCts = CancellationTokenSource.CreateLinkedTokenSource(requestAborted);
        conn.Live = true;
        return conn.TransportCts;
    }

    private static string InitMessage(SignalRConnection conn)
    {
        return new JsonObject { ["C"] = conn.NextMessageId(), ["S"] = 1, ["M"] = new JsonArray() }.ToJsonString();
    }

    /// <summary>Writes queued messages as they come, and a keep-alive "{}" after 10 quiet seconds.</summary>
    private static async Task WriteLoop(SignalRConnection conn, Func<string, Task> write, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            string message;
            using (var wait = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                wait.CancelAfter(KeepAliveInterval);
                try
                {
                    message = await conn.Outbox.Reader.ReadAsync(wait.Token);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    message = "{}";
                }
            }
            await write(message);
        }
    }

    private async Task RunWebSocket(HttpContext ctx, SignalRConnection conn, bool connect)
    {
        using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
        var cts = Open(conn, ctx.RequestAborted);
        Func<string, Task> write = m => socket.SendAsync(Encoding.UTF8.GetBytes(m), WebSocketMessageType.Text, true, CancellationToken.None);
        // The writer ends on abort, on a reconnect elsewhere or when the client closes, and then closes the socket cleanly.
        var writer = Task.Run(async () =>
        {
            try
            {
                if (connect)
                    await write(InitMessage(conn));
                await WriteLoop(conn, write, cts.Token);
            }
            catch (Exception ex) when (ex is OperationCanceledException || ex is WebSocketException)
            {
            }
            if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        });
        try
        {
            var buffer = new byte[64 * 1024];
            var text = new MemoryStream();
            while (true)
            {
                var r = await socket.ReceiveAsync(buffer, ctx.RequestAborted);
                if (r.MessageType == WebSocketMessageType.Close)
                    break;
                text.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage)
                    continue;
                var data = Encoding.UTF8.GetString(text.ToArray());
                text.SetLength(0);
                _ = Task.Run(async () =>
                {
                    var reply = await Hubs.Invoke(conn, data);
                    if (reply != null)
                        conn.Outbox.Writer.TryWrite(reply);
                });
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException || ex is WebSocketException)
        {
        }
        Close(conn, cts);
        try
        {
            await writer;
        }
        catch (Exception ex) when (ex is WebSocketException || ex is ObjectDisposedException)
        {
        }
    }

    private async Task RunServerSentEvents(HttpContext ctx, SignalRConnection conn, bool connect)
    {
        var cts = Open(conn, ctx.RequestAborted);
        ctx.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();
        ctx.Response.ContentType = "text/event-stream";
        ctx.Response.Headers.CacheControl = "no-cache";
        Func<string, Task> write = async m =>
        {
            await ctx.Response.WriteAsync("data: " + m + "\n\n", cts.Token);
            await ctx.Response.Body.FlushAsync(cts.Token);
        };
        try
        {
            await write("initialized");
            if (connect)
                await write(InitMessage(conn));
            await WriteLoop(conn, write, cts.Token);
        }
        catch (Exception ex) when (ex is OperationCanceledException || ex is IOException)
        {
        }
        Close(conn, cts);
    }

    private void Close(SignalRConnection conn, CancellationTokenSource cts)
    {
        cts.Cancel();
        // Only the transport that is still the connection's own ends it; a reconnect has replaced it otherwise.
        if (conn.TransportCts == cts)
        {
            conn.Live = false;
            log.Write(new JsonObject { ["kind"] = "signalr", ["command"] = "disconnected", ["transport"] = conn.Transport, ["connection"] = conn.Id });
        }
    }
}
