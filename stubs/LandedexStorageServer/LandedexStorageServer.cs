// Plain stand-in for the LandeDex Storage server, doing what 016's LandedexStorageApi calls on it:
// containers with their X-Container-Meta- metadata and objects with their X-Object-Meta- metadata,
// kept in memory; listing a container's objects by prefix (with metadata on include-metadata=True);
// PUT, GET and DELETE of objects. Every URL is a temporary URL signed as LandedexStorageApi signs it
// (RSA, SHA-1, PKCS#1 over "METHOD\nexpiry\ncontainer\nencoded path"); an expired or wrong signature
// gets 403. Each call is printed.
//   dotnet run --project stubs/LandedexStorageServer -- http://localhost:5090/ <key file>
// The key file holds the Base64 of an RSA key in XML form (the build cache's SigningPrivateKeyBase64);
// a missing file is created with a new key.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;

namespace Landedex.Stubs
{
    public class LandedexStorageServer : StandInServer<string>
    {
        private class Item
        {
            public Dictionary<string, string> Metadata;
            public byte[] Data;
            public Dictionary<string, Item> Objects = new Dictionary<string, Item>();
        }

        private readonly RSA key = RSA.Create();
        private readonly Dictionary<string, Item> containers = new Dictionary<string, Item>();

        public LandedexStorageServer(string prefix, string keyBase64) : base(prefix)
        {
            key.FromXmlString(Encoding.UTF8.GetString(Convert.FromBase64String(keyBase64)));
        }

        public static void Main(string[] args)
        {
            if (!File.Exists(args[1]))
                File.WriteAllText(args[1], Convert.ToBase64String(Encoding.UTF8.GetBytes(RSA.Create(2048).ToXmlString(true))));
            Run(new LandedexStorageServer(args[0], File.ReadAllText(args[1]).Trim()), $"LandeDex Storage stand-in listening on {args[0]}, signing key in {args[1]}");
        }

        /// <summary>
        /// Keeps "METHOD path?query" of the call in Requests.
        /// </summary>
        protected override void Receive(HttpListenerContext context, MemoryStream body)
        {
            Requests.Add(Print(context.Request));
            Handle(context.Request, body.ToArray(), context.Response);
            context.Response.Close();
        }

        private void Handle(HttpListenerRequest request, byte[] body, HttpListenerResponse response)
        {
            // "/storage/<container>[/<object path>]"; a bad request throws and gets 400.
            var query = HttpUtility.ParseQueryString(request.Url.Query);
            var path = request.Url.AbsolutePath.Split('/', 4).Select(Uri.UnescapeDataString).ToArray();
            string containerName = path[2], objectPath = path.Length > 3 ? path[3] : "";
            var data = $"{request.HttpMethod}\n{query["et"]}\n{containerName}\n{string.Join("/", objectPath.Split('/').Select(HttpUtility.UrlEncode))}";
            if (path[1] != "storage" || long.Parse(query["et"]) < DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                || !key.VerifyData(Encoding.UTF8.GetBytes(data), Convert.FromBase64String(query["sig"]), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1))
            {
                response.StatusCode = 403;
                return;
            }

            containers.TryGetValue(containerName, out var container);
            Item item = null;
            if (objectPath == "" && request.HttpMethod == "POST" && container == null)
                containers[containerName] = new Item { Metadata = Metadata(request, "X-Container-Meta-") };
            else if (container == null || (objectPath != "" && request.HttpMethod != "PUT" && !container.Objects.TryGetValue(objectPath, out item)))
                response.StatusCode = 404;
            else if (objectPath == "" && request.HttpMethod == "GET" && query["comp"] == "metadata")
                Reply(response, container.Metadata);
            else if (objectPath == "" && request.HttpMethod == "GET")
                Reply(response, container.Objects.Where(o => o.Key.StartsWith(query["prefix"] ?? "")).Select(o => new Dictionary<string, object>
                {
                    ["blobUrl"] = o.Key, ["size"] = o.Value.Data.Length, ["metadata"] = query["include-metadata"] == "True" ? o.Value.Metadata : null
                }));
            else if (objectPath == "" && request.HttpMethod == "PUT")
                container.Metadata = Metadata(request, "X-Container-Meta-");
            else if (objectPath == "" && request.HttpMethod == "DELETE")
                containers.Remove(containerName);
            else if (request.HttpMethod == "PUT")
                container.Objects[objectPath] = new Item { Metadata = Metadata(request, "X-Object-Meta-"), Data = body };
            else if (request.HttpMethod == "GET")
                response.OutputStream.Write(item.Data, 0, item.Data.Length);
            else if (request.HttpMethod == "DELETE")
                container.Objects.Remove(objectPath);
            else
                response.StatusCode = request.HttpMethod == "POST" ? 409 : 405;
        }

        private static Dictionary<string, string> Metadata(HttpListenerRequest request, string prefix)
        {
            return request.Headers.AllKeys.Where(h => h.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToDictionary(h => h.Substring(prefix.Length), h => request.Headers[h]);
        }

        private static void Reply(HttpListenerResponse response, object value)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
            response.ContentType = "application/json";
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
