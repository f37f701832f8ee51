/*
 * Pushes packages through the NuGet provider to the local endpoints. It checks a first upload and
 * the handling of a version that is already stored. Packages are built in memory as minimal zips
 * that hold only a nuspec.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Landedex.Deploy;
using Landedex.Deploy.NuGet.IoC;
using Xunit;

namespace Landedex.Tests.DeployProviders
{
    public class NuGetDeployTests
    {
        /// <summary>
        /// Package("Acme.Lib", "1.0.0") yields a zip with one entry, Acme.Lib.nuspec, carrying id,
        /// version, authors and description.
        /// </summary>
        private static byte[] Package(string id, string version)
        {
            var buffer = new MemoryStream();
            // The zip's directory is written when the archive is disposed, so ToArray runs after
            // the using block; leaveOpen keeps buffer usable for it.
            using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(zip.CreateEntry(id + ".nuspec").Open()))
                writer.Write($"<?xml version=\"1.0\"?><package xmlns=\"http://schemas.microsoft.com/packaging/2013/05/nuspec.xsd\"><metadata><id>{id}</id><version>{version}</version><authors>ci</authors><description>d</description></metadata></package>");
            return buffer.ToArray();
        }

        /// <summary>
        /// A property, so each use builds a new dictionary and a provider that changes the settings
        /// cannot affect the next call.
        /// </summary>
        private static Dictionary<string, string> Settings => new Dictionary<string, string> { ["server"] = DeployTest.EndpointsUrl, ["api_key"] = "nuget-key" };

        [Fact]
        public async Task PushesOnlyNuGetPackagesToTheServer()
        {
            DeployTest.StartEndpoints();
            // The text file checks that artifacts not typed NuGetPackage are ignored: the
            // published count below is 1, not 2.
            var context = DeployTest.Context(("Acme.Lib.1.0.0.nupkg", ArtifactType.NuGetPackage, Package("Acme.Lib", "1.0.0")), ("notes.txt", ArtifactType.File, DeployTest.Text("x")));

            var output = await DeployTest.Deploy(new ProvidersModule(), "NuGet", context, Settings);

            Assert.Contains("Total packages published: 1", output);
            Assert.True(File.Exists(Path.Combine(DeployTest.EndpointsRoot, "nuget", "Acme.Lib.1.0.0.nupkg")));
            // The expected log line pairs the push with the configured API key and a 201 status.
            Assert.Contains("PUT /api/v2/package nuget-key 201", DeployTest.RequestsLog());
        }

        [Fact]
        public async Task PackageAlreadyOnTheServerIsSkipped()
        {
            DeployTest.StartEndpoints();
            var context = DeployTest.Context(("Acme.Twice.2.0.0.nupkg", ArtifactType.NuGetPackage, Package("Acme.Twice", "2.0.0")));
            // The first deploy stores Acme.Twice 2.0.0; the second push of the same id and version
            // is refused, and the provider reports a skip instead of throwing.
            await DeployTest.Deploy(new ProvidersModule(), "NuGet", context, Settings);

            var output = await DeployTest.Deploy(new ProvidersModule(), "NuGet", context, Settings);

            Assert.Contains("Skipped (A package with ID 'Acme.Twice' and version '2.0.0' already exists", output);
            Assert.Contains("No packages were pushed.", output);
        }
    }
}
