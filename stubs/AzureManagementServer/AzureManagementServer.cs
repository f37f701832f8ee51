// Plain stand-in for the Azure management APIs on this machine.
// Service Management (cloud services): it knows the hosted services it is started with, keeps one
// deployment per slot (created, upgraded or deleted by the calls), reports each operation it issued
// as succeeded (another id is not found). Client certificates are not checked.
// Resource Manager (build worker VMs): it issues client-credentials tokens at
// /{tenant}/oauth2/v2.0/token, keeps each resource put under /subscriptions/... as asked (done at
// once, with a VM's VHD OS disk kept as a blob at its address's path), deletes resources, their
// children and disk blobs, answers 404 for what it does not hold and 401 without a token it issued.
// It prints every call it receives.
//   dotnet run --project stubs/AzureManagementServer -- http://127.0.0.1:5003/ <service> ...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Landedex.Stubs
{
    public class AzureManagementServer : StandInServer<string>
    {
        private static readonly XNamespace Ns = "http://schemas.microsoft.com/windowsazure";
        private readonly HashSet<string> services;
        private readonly HashSet<string> operations = new HashSet<string>();
        private readonly HashSet<string> tokens = new HashSet<string>();

        /// <summary>
        /// The current deployment of each "service/slot": its create or upgrade request body.
        /// </summary>
        public Dictionary<string, XElement> Deployments { get; } = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The Resource Manager resources and disk blobs held, by path: each as it was put, with its
        /// id, name and provisioning state.
        /// </summary>
        public Dictionary<string, JsonObject> Resources { get; } = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);

        public AzureManagementServer(string prefix, params string[] services) : base(prefix)
        {
            this.services = new HashSet<string>(services, StringComparer.OrdinalIgnoreCase);
        }

        public static void Main(string[] args)
        {
            Run(new AzureManagementServer(args[0], args.Skip(1).ToArray()), $"Azure management stand-in listening on {args[0]}");
        }

        /// <summary>
        /// Keeps "METHOD path?query" of the call in Requests.
        /// </summary>
        protected override void Receive(HttpListenerContext context, MemoryStream stream)
        {
            Requests.Add(Print(context.Request));
            var body = new StreamReader(stream).ReadToEnd();
            var path = context.Request.Url.AbsolutePath;
            if (Regex.IsMatch(path, @"^/[^/]+/oauth2/v2\.0/token$") || path.StartsWith("/subscriptions/") || Resources.ContainsKey(path))
                HandleResourceManager(context.Request.HttpMethod, path, context.Request.Headers["Authorization"], body, context.Response);
            else
                Handle(context.Request.HttpMethod, context.Request.Url, body, context.Response);
        }

        private void Handle(string method, Uri url, string body, HttpListenerResponse response)
        {
            var match = Regex.Match(url.AbsolutePath, @"^/[^/]+/(?:operations/(?<op>[^/]+)|services/hostedservices/(?<svc>[^/]+)(?:/deploymentslots/(?<slot>[^/]+))?)/?$");
            string service = match.Groups["svc"].Value, slotKey = service + "/" + match.Groups["slot"].Value;
            if (match.Groups["op"].Success && !operations.Contains(match.Groups["op"].Value))
                Error(response, 404, "ResourceNotFound", "The operation request ID was not found.");
            else if (match.Groups["op"].Success)
                Reply(response, 200, new XElement(Ns + "Operation", new XElement(Ns + "ID", match.Groups["op"].Value), new XElement(Ns + "Status", "Succeeded")));
            else if (!match.Success || !services.Contains(service))
                Error(response, 404, "ResourceNotFound", "The hosted service does not exist.");
            else if (!match.Groups["slot"].Success)
                Reply(response, 200, new XElement(Ns + "HostedService", new XElement(Ns + "ServiceName", service)));
            else if (method == "GET" || (method == "POST" && url.Query.Contains("comp=upgrade")) || method == "DELETE")
            {
                if (!Deployments.TryGetValue(slotKey, out var deployment))
                    Error(response, 404, "ResourceNotFound", "No deployments were found.");
                else if (method == "GET")
                    Reply(response, 200, new XElement(Ns + "Deployment", new XElement(Ns + "Name", deployment.Element(Ns + "Name")?.Value),
                        new XElement(Ns + "DeploymentSlot", match.Groups["slot"].Value), new XElement(Ns + "Label", deployment.Element(Ns + "Label")?.Value)));
                else
                {
                    if (method == "DELETE")
                        Deployments.Remove(slotKey);
                    else
                        Deployments[slotKey] = XElement.Parse(body);
                    Accepted(response);
                }
            }
            else if (method == "POST" && Deployments.ContainsKey(slotKey))
                Error(response, 409, "ConflictError", "A deployment already exists in the slot.");
            else
            {
                Deployments[slotKey] = XElement.Parse(body);
                Accepted(response);
            }
        }

        private void HandleResourceManager(string method, string path, string authorization, string body, HttpListenerResponse response)
        {
            if (path.EndsWith("/oauth2/v2.0/token"))
            {
                var token = Guid.NewGuid().ToString("N");
                tokens.Add(token);
                Reply(response, 200, new JsonObject { ["token_type"] = "Bearer", ["expires_in"] = 3599, ["access_token"] = token });
            }
            else if (authorization == null || !authorization.StartsWith("Bearer ") || !tokens.Contains(authorization.Substring(7)))
                Reply(response, 401, ArmError("InvalidAuthenticationToken", "The access token is invalid."));
            else if (method == "PUT")
            {
                var resource = JsonNode.Parse(body).AsObject();
                resource["id"] = path;
                resource["name"] = path.Substring(path.LastIndexOf('/') + 1);
                (resource["properties"] ??= new JsonObject())["provisioningState"] = "Succeeded";
                var vhd = (string)resource["properties"]["storageProfile"]?["osDisk"]?["vhd"]?["uri"];
                if (vhd != null)
                    Resources[new Uri(vhd).AbsolutePath] = new JsonObject { ["source"] = (string)resource["properties"]["storageProfile"]["osDisk"]["image"]?["uri"] };
                var created = !Resources.ContainsKey(path);
                Resources[path] = resource;
                Reply(response, created ? 201 : 200, resource);
            }
            else if (!Resources.TryGetValue(path, out var held))
                Reply(response, 404, ArmError("ResourceNotFound", $"The resource '{path}' was not found."));
            else if (method == "GET")
                Reply(response, 200, held);
            else if (method == "DELETE")
            {
                foreach (var key in Resources.Keys.Where(k => k.Equals(path, StringComparison.OrdinalIgnoreCase) || k.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase)).ToList())
                    Resources.Remove(key);
                response.StatusCode = 200;
                response.Close();
            }
            else
                Reply(response, 405, ArmError("MethodNotAllowed", method + " is not supported."));
        }

        private static JsonObject ArmError(string code, string message)
        {
            return new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };
        }

        private void Accepted(HttpListenerResponse response)
        {
            var id = "op" + (operations.Count + 1);
            operations.Add(id);
            response.Headers["x-ms-request-id"] = id;
            response.StatusCode = 202;
            response.Close();
        }

        private static void Error(HttpListenerResponse response, int status, string code, string message)
        {
            Reply(response, status, new XElement(Ns + "Error", new XElement(Ns + "Code", code), new XElement(Ns + "Message", message)));
        }

        private static void Reply(HttpListenerResponse response, int status, XElement xml)
        {
            Reply(response, status, "application/xml", xml.ToString());
        }
    }
}
