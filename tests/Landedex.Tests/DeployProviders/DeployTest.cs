/*
 * Helpers shared by the provider tests. They start the local HTTP endpoints once per test process,
 * build deployment contexts whose artifacts are real temporary files, and run a provider resolved
 * by key from an Autofac container built from its module. Deploy returns everything the provider
 * wrote to its console, while RequestsLog returns the requests the endpoints recorded, so tests
 * can assert on both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Autofac.Core;
using Landedex.Deploy;

namespace Landedex.Tests.DeployProviders
{
    /// <summary>
    /// Runs a provider as the build agent does: resolved by key from a container built with its module.
    /// </summary>
    internal static class DeployTest
    {
        // BinTray, NuGet and webhook requests go to the DeployEndpoints stand-in, started once for all tests.
        public const string EndpointsUrl = "http://localhost:8472/";
        /// <summary>
        /// A unique folder per test process; the endpoints server gets it as its root, and tests
        /// read uploads and requests.log from under it.
        /// </summary>
        public static readonly string EndpointsRoot = Path.Combine(Path.GetTempPath(), "landedex-endpoints-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Lazy in its default thread-safe mode creates the server at most once, even when tests in
        /// different classes call StartEndpoints concurrently.
        /// </summary>
        private static readonly Lazy<DeployEndpoints.DeployEndpointsServer> endpoints = new Lazy<DeployEndpoints.DeployEndpointsServer>(() => new DeployEndpoints.DeployEndpointsServer(EndpointsUrl, EndpointsRoot));

        public static void StartEndpoints()
        {
            // Reading Value is what starts the server; the discard only forces it.
            _ = endpoints.Value;
        }

        public static string RequestsLog()
        {
            // The log grows across all tests in the process, so callers search it with Contains or
            // pick out single lines instead of comparing it whole.
            return File.ReadAllText(Path.Combine(EndpointsRoot, "requests.log"));
        }

        public static async Task<string> Deploy(IModule module, string key, DeploymentContext context, Dictionary<string, string> settings)
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule(module);
            // A fresh container per call means every deployment resolves new provider instances,
            // and they are disposed with it.
            using (var container = builder.Build())
            {
                var console = new RecordingConsole();
                // The key must match the one the module registers, e.g. "BinTray" or "webhook"; an
                // unknown key makes ResolveKeyed throw.
                await container.ResolveKeyed<IDeploymentProvider>(key).Deploy(console, context, settings, CancellationToken.None);
                return console.Text.ToString();
            }
        }

        public static DeploymentContext Context(params (string fileName, ArtifactType type, byte[] content)[] artifacts)
        {
            // Tests rely on these fixed values, e.g. BuildVersion 1.2.3 appears in the BinTray
            // upload path and ProjectName demo in the webhook body.
            var context = new DeploymentContext { ProjectName = "demo", BuildVersion = "1.2.3", JobId = "job1" };
            // Each context gets its own random temp folder, so artifacts with the same file name
            // in different tests never overwrite each other.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            foreach (var (fileName, type, content) in artifacts)
            {
                var path = Path.Combine(folder, fileName);
                File.WriteAllBytes(path, content);
                // Name drops the extension, so app.zip becomes app; Size is the content's byte
                // length.
                context.Artifacts.Add(new DeployableArtifact { FileName = fileName, Name = Path.GetFileNameWithoutExtension(fileName), Type = type, Size = content.Length, LocalPath = path });
            }
            return context;
        }

        public static byte[] Text(string value)
        {
            return Encoding.UTF8.GetBytes(value);
        }

        private class RecordingConsole : IDeploymentConsole
        {
            public readonly StringBuilder Text = new StringBuilder();
            /// <summary>
            /// The lock keeps concurrent writes from the provider from interleaving inside the
            /// builder.
            /// </summary>
            public void Write(string value, ConsoleColor? foregroundColor = null, ConsoleColor? backgroundColor = null) { lock (Text) Text.Append(value); }
            public void WriteLine(string value, ConsoleColor? foregroundColor = null, ConsoleColor? backgroundColor = null) { lock (Text) Text.AppendLine(value); }
        }
    }
}
