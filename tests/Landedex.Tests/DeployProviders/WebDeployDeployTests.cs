/*
 * Runs the WebDeploy provider with LANDEDEX_WEBDEPLOY_ROOT pointing at a temp folder, then
 * inspects the files it leaves there. Under that root, each site folder sits inside a folder named
 * after the server URL. Artifacts are built as in-memory zips. The tests cover syncing, skipped
 * and removed files, pre- and post-sync commands, package parameters, and a context with nothing
 * deployable. Each test uses a new GUID website name, so their folders never overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Landedex.Deploy;
using Landedex.Deploy.WebDeploy.IoC;
using Xunit;

namespace Landedex.Tests.DeployProviders
{
    public class WebDeployDeployTests
    {
        /// <summary>
        /// Unique per test process, so site folders left by earlier runs never affect these tests.
        /// </summary>
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "landedex-webdeploy-tests-" + Guid.NewGuid().ToString("N"));

        static WebDeployDeployTests()
        {
            // Set before any test in the class runs; being process-wide, it also applies to any
            // other WebDeploy deployment in the same process.
            Environment.SetEnvironmentVariable("LANDEDEX_WEBDEPLOY_ROOT", Root);
        }

        // the site's folder in the server's, which is named after the "server" setting
        private static string Site(string name)
        {
            return Path.Combine(Root, "https_localhost_8172_msdeploy.axd", name);
        }

        /// <summary>
        /// Each pair becomes one entry; a name with a slash such as App_Data/db.mdf puts the file
        /// in a subfolder of the archive.
        /// </summary>
        private static byte[] Zip(params (string name, string content)[] entries)
        {
            var buffer = new MemoryStream();
            using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                foreach (var (name, content) in entries)
                    using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                        writer.Write(content);
            return buffer.ToArray();
        }

        private static Dictionary<string, string> Settings(string website)
        {
            return new Dictionary<string, string>
            {
                ["server"] = "https://localhost:8172/msdeploy.axd", ["website"] = website, ["username"] = "deployer", ["password"] = "secret"
            };
        }

        [Fact]
        public async Task WebApplicationSyncsItsContentLessSkippedFiles()
        {
            var website = "site-" + Guid.NewGuid().ToString("N");
            var context = DeployTest.Context(("web.zip", ArtifactType.WebApplication, Zip(("index.html", "hi"), ("App_Data/db.mdf", "db"))));
            var settings = Settings(website);
            // The pattern escapes a backslash and a dot, so it matches App_Data\db.mdf; the file
            // listing below shows that file is never copied.
            settings["skip_files"] = @"App_Data\\db\.mdf";
            // Relative paths resolve against the server folder that holds the site, which is why
            // the copy lands at Site(website) + ".html".
            settings["post_sync"] = $"cp {website}/index.html {website}.html";
            // A file absent from the artifact, to show that the first deploy keeps it and the
            // second, with remove_files set, deletes it.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Site(website)).FullName, "old.html"), "old");

            var output = await DeployTest.Deploy(new ProvidersModule(), "WebDeploy", context, settings);
            Assert.True(File.Exists(Path.Combine(Site(website), "old.html")));
            settings["remove_files"] = "true";
            var again = await DeployTest.Deploy(new ProvidersModule(), "WebDeploy", context, settings);

            // First run: only index.html ("hi", 2 bytes) is added, since db.mdf is skipped and
            // old.html is kept. Second run: index.html is unchanged, so the one change is deleting
            // old.html.
            Assert.Contains("Total changes: 1 (1 added, 0 deleted, 0 updated, 2 bytes copied)", output);
            Assert.Contains("Total changes: 1 (0 added, 1 deleted, 0 updated, 0 bytes copied)", again);
            Assert.Equal(new[] { Path.Combine(Site(website), "index.html") }, Directory.GetFiles(Site(website), "*", SearchOption.AllDirectories));
            Assert.Equal("hi", File.ReadAllText(Site(website) + ".html"));
        }

        [Fact]
        public async Task PackageGoesToTheSiteItsParametersName()
        {
            var website = "site-" + Guid.NewGuid().ToString("N");
            // The package declares this parameter with a default; the context's environment
            // variable of the same name overrides it, so the content should land in website/shop.
            var parameters = "<parameters><parameter name=\"IIS Web Application Name\" defaultValue=\"Default Web Site\" /></parameters>";
            var context = DeployTest.Context(("pkg.zip", ArtifactType.WebDeployPackage, Zip(("parameters.xml", parameters), ("Content/site/index.html", "hello"))));
            context.EnvironmentVariables["IIS Web Application Name"] = website + "/shop";

            await DeployTest.Deploy(new ProvidersModule(), "WebDeploy", context, Settings(website));

            Assert.Equal(new[] { Path.Combine(Site(website), "shop", "index.html") }, Directory.GetFiles(Site(website), "*", SearchOption.AllDirectories));
        }

        [Fact]
        public async Task FailingPreSyncCommandStopsTheDeployment()
        {
            var website = "site-" + Guid.NewGuid().ToString("N");
            var settings = Settings(website);
            // A pre_sync command that exits non-zero must abort before any sync, so the site
            // folder is never created.
            settings["pre_sync"] = "exit 3";

            var ex = await Assert.ThrowsAsync<Exception>(() => DeployTest.Deploy(new ProvidersModule(), "WebDeploy", DeployTest.Context(("w.zip", ArtifactType.WebApplication, Zip(("index.html", "hi")))), settings));
            Assert.Equal("The command \"exit 3\" exited with code 3.", ex.Message);
            Assert.False(Directory.Exists(Site(website)));
        }

        [Fact]
        public async Task NoDeployableArtifactFails()
        {
            // A NuGet package is neither kind of artifact WebDeploy accepts, so the provider finds
            // nothing to deploy and throws.
            var context = DeployTest.Context(("a.nupkg", ArtifactType.NuGetPackage, new byte[1]));
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => DeployTest.Deploy(new ProvidersModule(), "WebDeploy", context, Settings("x")));
            Assert.StartsWith("Neither 'WebDeploy package', nor 'Web application'", ex.Message);
        }
    }
}
