using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using Cmd = Landedex.BuildAgent.CommandLine.CommandLine;
using Landedex.BuildAgent.CommandLine;

namespace Landedex.Tests.CommandLine
{
    public class CommandLineParserTests
    {
        [Fact]
        public void ParsesVerbValuesAndBothOptionStyles()
        {
            var cmd = Cmd.Parse(new[] { "AddMessage", "hello", "-Category", "Warning", "--Details=a=b" });

            Assert.Equal("AddMessage", cmd.Verb);
            Assert.Equal(new[] { "hello" }, cmd.Values);
            Assert.Equal("Warning", cmd.Options["category"]);
            Assert.Equal("a=b", cmd.Options["DETAILS"]);
        }

        [Theory]
        [InlineData("-Category")]
        [InlineData("--Category")]
        [InlineData("--Category=")]
        public void OptionWithoutValueIsAParsingError(string option)
        {
            Assert.Throws<CommandLineParsingException>(() => Cmd.Parse(new[] { "AddMessage", "hello", option }));
        }

        [Fact]
        public void OptionInVerbPlaceMeansMissingVerb()
        {
            Assert.Throws<CommandLineVerbMissingException>(() => Cmd.Parse(new[] { "-Message", "hello" }));
        }
    }

    /// <summary>
    /// Runs the command in process against a local HttpListener that stands for the build agent API
    /// (LANDEDEX_API_URL) and the server (LANDEDEX_URL), and checks the requests it receives.
    /// </summary>
    public class CommandLineRequestTests : IDisposable
    {
        private record Received(string Method, string Path, string Body, WebHeaderCollection Headers);

        private readonly HttpListener listener = new HttpListener();
        private readonly ConcurrentQueue<Received> received = new ConcurrentQueue<Received>();
        private readonly string url;
        private string storageType = "FileSystem";

        public CommandLineRequestTests()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            url = $"http://localhost:{((IPEndPoint)l.LocalEndpoint).Port}/";
            l.Stop();
            listener.Prefixes.Add(url);
            listener.Start();
            Task.Run(Serve);
            Environment.SetEnvironmentVariable("LANDEDEX_API_URL", url);
            Environment.SetEnvironmentVariable("LANDEDEX_URL", url);
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                received.Enqueue(new Received(ctx.Request.HttpMethod, ctx.Request.Url.AbsolutePath, body, (WebHeaderCollection)ctx.Request.Headers));
                var answer = ctx.Request.Url.AbsolutePath == "/api/artifacts" && ctx.Request.HttpMethod == "POST"
                    ? $"{{\"uploadUrl\":\"{url}upload\",\"storageType\":\"{storageType}\"}}"
                    : ctx.Request.Url.AbsolutePath == "/file.txt" ? "file content" : "";
                var bytes = Encoding.UTF8.GetBytes(answer);
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        private static void Run(params string[] args)
        {
            typeof(Cmd).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        public void Dispose()
        {
            listener.Close();
        }

        [Fact]
        public void AddMessagePostsCategoryByName()
        {
            Run("AddMessage", "hello", "-Category", "Warning");

            var r = Assert.Single(received);
            Assert.Equal("POST /api/build/messages", r.Method + " " + r.Path);
            Assert.Equal("{\"message\":\"hello\",\"category\":\"Warning\"}", r.Body);
        }

        [Fact]
        public void UpdateTestPutsTheTest()
        {
            Run("UpdateTest", "T1", "-Framework", "xUnit", "-FileName", "t.dll", "-Outcome", "notfound", "-Duration", "42");

            var r = Assert.Single(received);
            Assert.Equal("PUT /api/tests", r.Method + " " + r.Path);
            Assert.Equal("{\"testName\":\"T1\",\"testFramework\":\"xUnit\",\"fileName\":\"t.dll\",\"outcome\":\"NotFound\",\"durationMilliseconds\":42}", r.Body);
        }

        [Theory]
        [InlineData("FileSystem", "POST /api/artifacts|POST /upload")]
        [InlineData("Azure", "POST /api/artifacts|PUT /upload|PUT /api/artifacts")]
        public void PushArtifactRegistersThenUploads(string storage, string expected)
        {
            storageType = storage;
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
            File.WriteAllText(path, "zip bytes");

            Run("PushArtifact", path, "-DeploymentName", "web");

            var requests = received.ToList();
            Assert.Equal(expected, string.Join("|", requests.Select(r => r.Method + " " + r.Path)));
            Assert.Contains("\"name\":\"web\",\"type\":\"Auto\"", requests[0].Body);
            Assert.Contains("zip bytes", requests[1].Body);
            if (storage == "Azure")
            {
                Assert.Equal("BlockBlob", requests[1].Headers["x-ms-blob-type"]);
                Assert.Equal($"{{\"fileName\":\"{Path.GetFileName(path)}\",\"size\":9}}", requests[2].Body);
            }
        }

        [Fact]
        public void DownloadFileSavesTheResponse()
        {
            var fileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");

            Run("DownloadFile", url + "file.txt", "-FileName", fileName);

            Assert.Equal("file content", File.ReadAllText(fileName));
        }

        [Fact]
        public void StartLandedexBuildPostsToTheServerWithTheApiKey()
        {
            Run("StartLandedexBuild", "-ApiKey", "k1", "-ProjectSlug", "web", "-EnvironmentVariables", "a=1");

            var r = Assert.Single(received);
            Assert.Equal("POST /api/builds", r.Method + " " + r.Path);
            Assert.Equal("Bearer k1", r.Headers["Authorization"]);
            Assert.Equal("{\"environmentVariables\":{\"a\":\"1\"},\"projectSlug\":\"web\"}", r.Body);
        }
    }
}
