/*
 * Tests the build agent command line in two ways. CommandLineParserTests calls Cmd.Parse directly.
 * CommandLineRequestTests runs the program's entry point in this process, with both API
 * environment variables pointing at an AgentApiListener, then compares the recorded requests.
 * Because environment variables are process-wide, the request tests sit in a named xUnit
 * collection, and xUnit runs the tests of one collection one after another.
 */
using System;
using System.IO;
using System.Linq;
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
            // The first argument is the verb, bare words become Values, and an option is written
            // either as "-Name value" or as "--Name=value". Only the first "=" splits, so
            // "--Details=a=b" yields "a=b".
            var cmd = Cmd.Parse(new[] { "AddMessage", "hello", "-Category", "Warning", "--Details=a=b" });

            Assert.Equal("AddMessage", cmd.Verb);
            Assert.Equal(new[] { "hello" }, cmd.Values);
            // Looked up as "category" and "DETAILS" although given as Category and Details, so
            // option keys ignore case.
            Assert.Equal("Warning", cmd.Options["category"]);
            Assert.Equal("a=b", cmd.Options["DETAILS"]);
        }

        [Theory]
        [InlineData("-Category")]
        [InlineData("--Category")]
        [InlineData("--Category=")]
        public void OptionWithoutValueIsAParsingError(string option)
        {
            // Each form leaves the option without a value: either nothing follows it, or nothing
            // follows the "=".
            Assert.Throws<CommandLineParsingException>(() => Cmd.Parse(new[] { "AddMessage", "hello", option }));
        }

        [Fact]
        public void OptionInVerbPlaceMeansMissingVerb()
        {
            // A leading dash on the first argument marks it as an option, so no verb was given.
            Assert.Throws<CommandLineVerbMissingException>(() => Cmd.Parse(new[] { "-Message", "hello" }));
        }
    }

    /// <summary>
    /// Runs the command in process against a local HttpListener that stands for the build agent API
    /// (LANDEDEX_API_URL) and the server (LANDEDEX_URL), and checks the requests it receives.
    /// </summary>
    [Collection("LANDEDEX_API_URL")]
    public class CommandLineRequestTests : IDisposable
    {
        private readonly AgentApiListener api = new AgentApiListener();

        public CommandLineRequestTests()
        {
            Environment.SetEnvironmentVariable("LANDEDEX_API_URL", api.Url);
            Environment.SetEnvironmentVariable("LANDEDEX_URL", api.Url);
        }

        private static void Run(params string[] args)
        {
            // Invokes Main by reflection; the string array is wrapped in an object array because
            // it is Main's single parameter.
            typeof(Cmd).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        public void Dispose()
        {
            api.Dispose();
        }

        [Fact]
        public void AddMessagePostsCategoryByName()
        {
            Run("AddMessage", "hello", "-Category", "Warning");

            Assert.Equal("POST /api/build/messages {\"message\":\"hello\",\"category\":\"Warning\"}", Assert.Single(api.Received));
        }

        [Fact]
        public void UpdateTestPutsTheTest()
        {
            Run("UpdateTest", "T1", "-Framework", "xUnit", "-FileName", "t.dll", "-Outcome", "notfound", "-Duration", "42");

            // The lower-case "notfound" comes back as "NotFound", and "-Duration 42" becomes
            // durationMilliseconds.
            Assert.Equal("PUT /api/tests {\"testName\":\"T1\",\"testFramework\":\"xUnit\",\"fileName\":\"t.dll\",\"outcome\":\"NotFound\",\"durationMilliseconds\":42}", Assert.Single(api.Received));
        }

        [Theory]
        [InlineData("FileSystem", "POST /api/artifacts|POST /upload")]
        [InlineData("Azure", "POST /api/artifacts|PUT /upload|PUT /api/artifacts")]
        public void PushArtifactRegistersThenUploads(string storage, string expected)
        {
            api.StorageType = storage;
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
            File.WriteAllText(path, "zip bytes");

            Run("PushArtifact", path, "-DeploymentName", "web");

            var requests = api.Received.ToList();
            // Keeps the first two words of each record, the method and the path. FileSystem
            // storage uploads with POST, while Azure storage uploads with PUT and then confirms
            // the size.
            Assert.Equal(expected, string.Join("|", requests.Select(r => string.Join(" ", r.Split(' ').Take(2)))));
            Assert.Contains("\"name\":\"web\",\"type\":\"Auto\"", requests[0]);
            Assert.Contains("zip bytes", requests[1]);
            if (storage == "Azure")
            {
                // ElementAt(1) is the second request, the upload, which must carry the block blob
                // type header.
                Assert.Equal("BlockBlob", api.Headers.ElementAt(1)["x-ms-blob-type"]);
                Assert.Equal($"PUT /api/artifacts {{\"fileName\":\"{Path.GetFileName(path)}\",\"size\":9}}", requests[2]);
            }
        }

        [Fact]
        public void DownloadFileSavesTheResponse()
        {
            var fileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");

            Run("DownloadFile", api.Url + "file.txt", "-FileName", fileName);

            Assert.Equal("file content", File.ReadAllText(fileName));
        }

        // A value may itself hold "=".
        [Theory]
        [InlineData("a=1", "1")]
        [InlineData("a=x=y", "x=y")]
        public void StartLandedexBuildPostsToTheServerWithTheApiKey(string variables, string value)
        {
            Run("StartLandedexBuild", "-ApiKey", "k1", "-ProjectSlug", "web", "-EnvironmentVariables", variables);

            // -ApiKey becomes a Bearer token, and the JSON lists environmentVariables before
            // projectSlug.
            Assert.Equal("Bearer k1", Assert.Single(api.Headers)["Authorization"]);
            Assert.Equal("POST /api/builds {\"environmentVariables\":{\"a\":\"" + value + "\"},\"projectSlug\":\"web\"}", Assert.Single(api.Received));
        }
    }
}
