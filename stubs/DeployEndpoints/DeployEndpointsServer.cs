// Plain stand-in for the outside services the BinTray, NuGet and webhook deployment providers call
// (BinTray's content API, a NuGet gallery's push API, a webhook receiver), on HttpListener:
//   PUT  /content/{subject}/{repo}/{package}/{version}/{file}  stores the body under bintray/...;
//        409 with a "message" when the file is there and override is not 1
//   PUT  /api/v2/package and /api/v2/symbolpackage  stores the multipart's package under nuget/ or
//        symbols/ as {id}.{version}.nupkg (read from its .nuspec); 409 with an "error" when present
//   POST any other path  stores the body as webhook/{n}.json
// PUT requests without an API key or Basic credentials get 401. Every request is written as one
// line (method, path and query, Authorization or X-NuGet-ApiKey, status) to requests.log in the root.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Landedex.Stubs;

namespace DeployEndpoints
{
    public class DeployEndpointsServer : StandInServer<string>
    {
        private readonly string root;
        private int webhookCount;

        public DeployEndpointsServer(string prefix, string root) : base(prefix)
        {
            this.root = Path.GetFullPath(root);
            Directory.CreateDirectory(this.root);
        }

        /// <summary>
        /// Keeps the line it writes to requests.log of the call in Requests.
        /// </summary>
        protected override void Receive(HttpListenerContext context, MemoryStream buffer)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            int status;
            string reply;
            var body = buffer.ToArray();
            var credentials = request.Headers["Authorization"] ?? request.Headers["X-NuGet-ApiKey"];

            if (request.HttpMethod == "PUT" && credentials == null)
                (status, reply) = (401, "{\"message\":\"This resource requires authentication\"}");
            else if (request.HttpMethod == "PUT" && path.StartsWith("/content/"))
                (status, reply) = PutBinTrayFile(path.Substring("/content/".Length), request.QueryString["override"] == "1", body);
            else if (request.HttpMethod == "PUT" && (path == "/api/v2/package" || path == "/api/v2/symbolpackage"))
                (status, reply) = PushPackage(path.EndsWith("symbolpackage") ? "symbols" : "nuget", request.ContentType, body);
            else if (request.HttpMethod == "POST")
                (status, reply) = Save(Path.Combine("webhook", $"{System.Threading.Interlocked.Increment(ref webhookCount)}.json"), body);
            else
                (status, reply) = (404, "{\"message\":\"Not found\"}");

            var line = $"{request.HttpMethod} {request.Url.PathAndQuery} {credentials} {status}";
            Requests.Add(line);
            File.AppendAllText(Path.Combine(root, "requests.log"), line + Environment.NewLine);
            Console.WriteLine(line);
            Reply(context.Response, status, "application/json", reply);
        }

        private (int, string) PutBinTrayFile(string destination, bool overwrite, byte[] body)
        {
            var relative = Path.Combine("bintray", Uri.UnescapeDataString(destination));
            if (!overwrite && File.Exists(Path.Combine(root, relative)))
                return (409, $"{{\"message\":\"Unable to upload files: An artifact with the path '{destination}' already exists\"}}");
            return Save(relative, body);
        }

        private (int, string) PushPackage(string feed, string contentType, byte[] body)
        {
            // the package is the body of the first part of the multipart/form-data request
            var boundary = Encoding.ASCII.GetBytes("\r\n--" + contentType.Split("boundary=")[1].Trim('"'));
            var start = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), 0) + 4;
            var package = body[start..IndexOf(body, boundary, start)];

            using var zip = new ZipArchive(new MemoryStream(package));
            var nuspec = XDocument.Load(zip.Entries.First(e => e.FullName.EndsWith(".nuspec")).Open());
            var metadata = nuspec.Root.Elements().First(e => e.Name.LocalName == "metadata");

            string Value(string name)
            {
                return metadata.Elements().First(e => e.Name.LocalName == name).Value;
            }

            var relative = Path.Combine(feed, $"{Value("id")}.{Value("version")}.nupkg");
            if (File.Exists(Path.Combine(root, relative)))
                return (409, $"{{\"error\":\"A package with ID '{Value("id")}' and version '{Value("version")}' already exists and cannot be modified.\"}}");
            return Save(relative, package);
        }

        private (int, string) Save(string relative, byte[] body)
        {
            var path = Path.Combine(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, body);
            return (201, "{\"message\":\"success\"}");
        }

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (var i = from; i <= data.Length - pattern.Length; i++)
                if (data.AsSpan(i, pattern.Length).SequenceEqual(pattern))
                    return i;
            return -1;
        }
    }
}
