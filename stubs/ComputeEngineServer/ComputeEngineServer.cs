// Plain stand-in for Google's OAuth token endpoint and the Compute Engine API's instance calls on
// this machine: it issues a token for a service account's JWT assertion at /token (the signature is
// not checked: Google's copy of the public key is not here), keeps the instances it is asked to
// insert under /projects/{project}/zones/{zone}/instances (running at once), deletes them, answers
// each call with an operation that is done (kept for operations/{name} and .../wait), 404 for what
// it does not hold and 401 without a token it issued, and prints every call it receives.
//   dotnet run --project stubs/ComputeEngineServer -- http://127.0.0.1:5004/
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Landedex.Stubs
{
    public class ComputeEngineServer : StandInServer<string>
    {
        private readonly HashSet<string> tokens = new HashSet<string>();
        private readonly Dictionary<string, JsonObject> operations = new Dictionary<string, JsonObject>();

        /// <summary>
        /// The instances held, by "project/zone/name": each as it was inserted, with its id, zone and
        /// status.
        /// </summary>
        public Dictionary<string, JsonObject> Instances { get; } = new Dictionary<string, JsonObject>();

        /// <summary>
        /// The claims of each service account assertion a token was issued for.
        /// </summary>
        public List<JsonObject> Assertions { get; } = new List<JsonObject>();

        public ComputeEngineServer(string prefix) : base(prefix)
        {
        }

        public static void Main(string[] args)
        {
            Run(new ComputeEngineServer(args[0]), $"Compute Engine stand-in listening on {args[0]}");
        }

        /// <summary>
        /// Keeps "METHOD path?query" of the call in Requests.
        /// </summary>
        protected override void Receive(HttpListenerContext context, MemoryStream body)
        {
            Requests.Add(Print(context.Request));
            Handle(context.Request.HttpMethod, context.Request.Url.AbsolutePath, context.Request.Headers["Authorization"], new StreamReader(body).ReadToEnd(), context.Response);
        }

        private void Handle(string method, string path, string authorization, string body, HttpListenerResponse response)
        {
            var match = Regex.Match(path, @"/projects/(?<project>[^/]+)/zones/(?<zone>[^/]+)/(?<kind>instances|operations)(?:/(?<name>[^/]+))?(?:/wait)?$");
            string zone = match.Groups["project"].Value + "/" + match.Groups["zone"].Value, key = zone + "/" + match.Groups["name"].Value;
            if (method == "POST" && path.EndsWith("/token"))
            {
                var form = body.Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => WebUtility.UrlDecode(p[1]));
                var claims = form["assertion"].Split('.')[1].Replace('-', '+').Replace('_', '/');
                Assertions.Add(JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(claims.PadRight(claims.Length + (4 - claims.Length % 4) % 4, '=')))).AsObject());
                var token = "ya29." + Guid.NewGuid().ToString("N");
                tokens.Add(token);
                Reply(response, 200, new JsonObject { ["access_token"] = token, ["expires_in"] = 3599, ["token_type"] = "Bearer" });
            }
            else if (authorization == null || !authorization.StartsWith("Bearer ") || !tokens.Contains(authorization.Substring(7)))
                Error(response, 401, "Request had invalid authentication credentials.");
            else if (!match.Success)
                Error(response, 404, $"The resource '{path}' was not found");
            else if (match.Groups["kind"].Value == "operations")
            {
                if (operations.TryGetValue(key, out var operation))
                    Reply(response, 200, operation);
                else
                    Error(response, 404, $"The resource 'operations/{match.Groups["name"].Value}' was not found");
            }
            else if (method == "POST" && !match.Groups["name"].Success)
            {
                var instance = JsonNode.Parse(body).AsObject();
                var name = (string)instance["name"];
                if (Instances.ContainsKey(key + name))
                    Error(response, 409, $"The resource 'instances/{name}' already exists");
                else
                {
                    instance["id"] = (Instances.Count + 1).ToString();
                    instance["zone"] = match.Groups["zone"].Value;
                    instance["status"] = "RUNNING";
                    Instances[key + name] = instance;
                    Reply(response, 200, Operation(zone, "insert", name));
                }
            }
            else if (!match.Groups["name"].Success || !Instances.TryGetValue(key, out var held))
                Error(response, 404, $"The resource 'instances/{match.Groups["name"].Value}' was not found");
            else if (method == "GET")
                Reply(response, 200, held);
            else if (method == "DELETE")
            {
                Instances.Remove(key);
                Reply(response, 200, Operation(zone, "delete", match.Groups["name"].Value));
            }
            else
                Error(response, 405, method + " is not supported.");
        }

        private JsonObject Operation(string zone, string type, string target)
        {
            var name = "operation-" + Guid.NewGuid().ToString("N");
            var operation = new JsonObject { ["kind"] = "compute#operation", ["name"] = name, ["operationType"] = type, ["targetLink"] = "instances/" + target, ["status"] = "DONE", ["progress"] = 100 };
            operations[zone + "/" + name] = operation;
            return operation;
        }

        private static void Error(HttpListenerResponse response, int status, string message)
        {
            Reply(response, status, new JsonObject { ["error"] = new JsonObject { ["code"] = status, ["message"] = message } });
        }
    }
}
