/*
 * Runs a PowerShell 7 child process that imports the assembly holding UploadDownloadUtility as a
 * module. Through AgentApiListener it downloads a file and pushes an artifact. It then checks the
 * saved file, the four recorded requests in order, and the progress text.
 */
using System;
using System.Diagnostics;
using System.IO;
using Landedex.BuildAgent.Api.Utils;
using Xunit;

namespace Landedex.Tests.ApiUtils
{
    /// <summary>
    /// Imports 008 into PowerShell 7.6.10 (pwsh, `dotnet tool install --global PowerShell --version 7.6.10`)
    /// and runs both cmdlets against a local agent API.
    /// </summary>
    public class CmdletTests
    {
        [Fact]
        public void CmdletsPassTheirParametersToUploadDownloadUtility()
        {
            // Azure storage turns the push into three steps: register the artifact, PUT the bytes
            // to the returned upload URL, then PUT the final size.
            using var api = new AgentApiListener { StorageType = "Azure" };
            var dir = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(dir, "a.zip"), "zip bytes");
            var psi = new ProcessStartInfo("pwsh", new[] { "-NoProfile", "-Command",
                $"Import-Module '{typeof(UploadDownloadUtility).Assembly.Location}'; " +
                $"Start-FileDownloadInternal -Url {api.Url}file.txt -FileName {dir}/d.txt -Timeout 5000; " +
                $"Push-LandedexArtifactInternal {dir}/a.zip -FileName b.zip -DeploymentName web -Type NuGetPackage -Verbosity Verbose" })
            { RedirectStandardOutput = true, RedirectStandardError = true };
            psi.Environment["LANDEDEX_API_URL"] = api.Url;
            // Appends the per-user .NET global tools folder, where a global tool install puts
            // pwsh, to the child's PATH.
            psi.Environment["PATH"] += Path.PathSeparator + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dotnet", "tools");

            using var pwsh = Process.Start(psi);
            var output = pwsh.StandardOutput.ReadToEnd() + pwsh.StandardError.ReadToEnd();
            pwsh.WaitForExit();

            Assert.True(pwsh.ExitCode == 0, output);
            Assert.Equal("file content", File.ReadAllText(Path.Combine(dir, "d.txt")));
            // size 9 is the byte length of "zip bytes", the text written to a.zip above.
            Assert.Equal(new[]
            {
                "GET /file.txt ",
                $"POST /api/artifacts {{\"path\":\"{dir}/a.zip\",\"fileName\":\"b.zip\",\"name\":\"web\",\"type\":\"NuGetPackage\"}}",
                "PUT /upload zip bytes",
                "PUT /api/artifacts {\"fileName\":\"b.zip\",\"size\":9}"
            }, api.Received);
            Assert.Contains("Uploading artifact a.zip (9 bytes)...100%", output);
        }
    }
}
