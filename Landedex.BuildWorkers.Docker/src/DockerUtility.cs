/*
 * Builds docker command lines as strings and runs the docker client as a child process, collecting
 * its standard output and error. Public methods compose arguments through ContainerArgs, Option,
 * Labels, Filters and Quote, then hand them to one of three runners: Docker, which throws on a
 * non-zero exit; Inspect, which turns a non-zero exit into null; and Run, which RunContainer calls
 * directly to read the exit code and stream output. Run is the only place a process starts, and no
 * state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Landedex.BuildWorkers.Docker
{
    /// <summary>
    /// Drives the docker command line of this machine for DockerWorker. Labels are set and matched
    /// as bare keys (av-build-12), so a resource is found by any of the labels it was given.
    /// </summary>
    public static class DockerUtility
    {
        public static async Task<string> GetDockerVersionString(CancellationToken cancellationToken)
        {
            // The Go template prints client version, client OS, server version and server OS on
            // one line; Trim drops the newline Run adds after each output line.
            return (await Docker("version --format \"{{.Client.Version}} {{.Client.Os}} {{.Server.Version}} {{.Server.Os}}\"", cancellationToken)).Trim();
        }

        /// <summary>
        /// Returns the inspect JSON array, or null when the image is not on this machine.
        /// </summary>
        public static Task<string> InspectImage(string image, CancellationToken cancellationToken)
        {
            // Inspect returns null on any non-zero exit, not only a missing image, because only
            // the exit code is checked.
            return Inspect("image inspect " + Quote(image), cancellationToken);
        }

        public static Task<string> InspectContainer(string containerId, CancellationToken cancellationToken)
        {
            return Inspect("container inspect " + Quote(containerId), cancellationToken);
        }

        /// <summary>
        /// Pull progress is collected by Run and discarded; a failed pull throws through Docker.
        /// </summary>
        public static Task PullImage(string image, CancellationToken cancellationToken)
        {
            return Docker("pull " + Quote(image), cancellationToken);
        }

        /// <summary>
        /// The -a flag includes stopped containers and -q prints only ids. Unlike Labels, Filters
        /// does not handle null, so labels must be non-null here and in the other list methods.
        /// </summary>
        public static Task<IEnumerable<string>> GetContainersByLabels(string[] labels, CancellationToken cancellationToken)
        {
            return List("ps -a -q" + Filters(labels), cancellationToken);
        }

        public static Task<IEnumerable<string>> GetVolumesByLabels(string[] labels, CancellationToken cancellationToken)
        {
            return List("volume ls -q" + Filters(labels), cancellationToken);
        }

        public static Task<IEnumerable<string>> GetNetworksByLabels(string[] labels, CancellationToken cancellationToken)
        {
            return List("network ls -q" + Filters(labels), cancellationToken);
        }

        /// <summary>
        /// The -f flag removes running containers too, and -v also removes their anonymous volumes.
        /// </summary>
        public static Task DeleteContainers(IEnumerable<string> containerIds, CancellationToken cancellationToken)
        {
            return Delete("rm -f -v", containerIds, cancellationToken);
        }

        public static Task DeleteVolumes(IEnumerable<string> volumeNames, CancellationToken cancellationToken)
        {
            return Delete("volume rm -f", volumeNames, cancellationToken);
        }

        public static Task DeleteNetworks(IEnumerable<string> networkIds, CancellationToken cancellationToken)
        {
            // No force flag is passed, so docker fails and Docker throws if containers are still
            // attached; removing containers first avoids that.
            return Delete("network rm", networkIds, cancellationToken);
        }

        /// <summary>
        /// A Windows engine gets a NAT network (isolatedCompartment); a Linux engine its default
        /// bridge.
        /// </summary>
        public static Task CreateNetwork(string networkName, string[] labels, bool isolatedCompartment, bool enableIpV6, CancellationToken cancellationToken)
        {
            // Example: labels ["av-build-12"], isolatedCompartment true, enableIpV6 false and name
            // "n1" give: network create --label "av-build-12" -d nat "n1".
            return Docker("network create" + Labels(labels) + (isolatedCompartment ? " -d nat" : "") + (enableIpV6 ? " --ipv6" : "") + " " + Quote(networkName), cancellationToken);
        }

        public static Task CreateVolume(string volumeName, string[] labels, CancellationToken cancellationToken)
        {
            return Docker("volume create" + Labels(labels) + " " + Quote(volumeName), cancellationToken);
        }

        /// <summary>
        /// Runs the container to its end, handing its output to messageHandler as it comes, and
        /// returns its exit code.
        /// </summary>
        public static async Task<int> RunContainer(string image, CancellationToken cancellationToken, string command = null, string[] labels = null,
            IEnumerable<string> volumes = null, string networkName = null, string networkAlias = null, string envFilename = null, string isolationMode = null,
            string workingDirectory = null, string user = null, string customDockerArgs = null, Action<string> messageHandler = null)
        {
            // Without -d, docker run stays attached until the container exits, so Run waits for
            // the container's whole life; a non-zero exit code is returned rather than thrown
            // because Run is called instead of Docker.
            var args = "run" + ContainerArgs(image, command, labels, volumes, networkName, networkAlias, envFilename, isolationMode, workingDirectory, user, customDockerArgs);
            return (await Run(args, cancellationToken, messageHandler)).ExitCode;
        }

        /// <summary>
        /// Starts the container detached and returns its id.
        /// </summary>
        public static async Task<string> StartContainer(string image, CancellationToken cancellationToken, string command = null, string[] labels = null,
            IEnumerable<string> volumes = null, string networkName = null, string networkAlias = null, string envFilename = null, string isolationMode = null,
            string workingDirectory = null, string user = null, string customDockerArgs = null)
        {
            // With -d, docker prints the new container id and exits; Trim drops the trailing
            // newline.
            var args = "run -d" + ContainerArgs(image, command, labels, volumes, networkName, networkAlias, envFilename, isolationMode, workingDirectory, user, customDockerArgs);
            return (await Docker(args, cancellationToken)).Trim();
        }

        /// <summary>
        /// Docker treats everything after the image as the container's command, so all options are
        /// appended before the quoted image. Example: image "img", volumes ["a:/b"], user "u",
        /// command "sh -c x" give: -v "a:/b" -u "u" "img" sh -c x. customDockerArgs and command are
        /// appended unquoted, so their spaces separate arguments.
        /// </summary>
        static string ContainerArgs(string image, string command, string[] labels, IEnumerable<string> volumes, string networkName, string networkAlias,
            string envFilename, string isolationMode, string workingDirectory, string user, string customDockerArgs)
        {
            var args = new StringBuilder(Labels(labels));
            foreach (var volume in volumes ?? Enumerable.Empty<string>())
            {
                args.Append(" -v ").Append(Quote(volume));
            }
            Option(args, "--network", networkName);
            Option(args, "--network-alias", networkAlias);
            Option(args, "--env-file", envFilename);
            Option(args, "--isolation", isolationMode);
            Option(args, "-w", workingDirectory);
            Option(args, "-u", user);
            if (!string.IsNullOrEmpty(customDockerArgs))
            {
                args.Append(' ').Append(customDockerArgs);
            }
            args.Append(' ').Append(Quote(image));
            if (!string.IsNullOrEmpty(command))
            {
                args.Append(' ').Append(command);
            }
            return args.ToString();
        }

        static void Option(StringBuilder args, string name, string value)
        {
            // Only null skips the option; an empty string is still emitted as "" after the name.
            if (value != null)
            {
                args.Append(' ').Append(name).Append(' ').Append(Quote(value));
            }
        }

        static string Labels(string[] labels)
        {
            // Each label carries a leading space so the result can be appended straight after a
            // command word; null labels give an empty string.
            return string.Concat((labels ?? new string[0]).Select(l => " --label " + Quote(l)));
        }

        static string Filters(string[] labels)
        {
            // Example: ["a", "b"] give: --filter "label=a" --filter "label=b".
            return string.Concat(labels.Select(l => " --filter " + Quote("label=" + l)));
        }

        static string Quote(string value)
        {
            // Only double quotes are escaped. Example: my "x" becomes "my \"x\"". A null value
            // throws.
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        static async Task<string> Inspect(string args, CancellationToken cancellationToken)
        {
            var result = await Run(args, cancellationToken);
            return result.ExitCode == 0 ? result.Output : null;
        }

        static async Task<IEnumerable<string>> List(string args, CancellationToken cancellationToken)
        {
            // Splitting on both \r and \n with RemoveEmptyEntries handles CRLF endings from
            // AppendLine, and empty output gives an empty sequence.
            return (await Docker(args, cancellationToken)).Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        }

        static Task Delete(string args, IEnumerable<string> ids, CancellationToken cancellationToken)
        {
            // An empty id list starts no process; otherwise all ids go into one command line.
            return ids.Any() ? Docker(args + string.Concat(ids.Select(id => " " + Quote(id))), cancellationToken) : Task.CompletedTask;
        }

        /// <summary>
        /// Throws with docker's error output when it exits with a non-zero code.
        /// </summary>
        static async Task<string> Docker(string args, CancellationToken cancellationToken)
        {
            var result = await Run(args, cancellationToken);
            if (result.ExitCode != 0)
            {
                // The message carries the full argument string and docker's trimmed standard
                // error.
                throw new Exception($"docker {args} exited with code {result.ExitCode}: {result.Error.Trim()}");
            }
            return result.Output;
        }

        static async Task<(int ExitCode, string Output, string Error)> Run(string args, CancellationToken cancellationToken, Action<string> messageHandler = null)
        {
            var output = new StringBuilder();
            var error = new StringBuilder();
            // Redirecting the streams requires UseShellExecute to be false.
            using (var process = new Process { StartInfo = new ProcessStartInfo("docker", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true } })
            {
                // These handlers run on thread pool threads, so the lock guards the builder; null
                // Data marks end of stream. The lock covers only the append, so messageHandler may
                // be called from both handlers at once, with stdout and stderr lines interleaved.
                process.OutputDataReceived += (s, e) => { if (e.Data != null) { lock (output) output.AppendLine(e.Data); messageHandler?.Invoke(e.Data + "\n"); } };
                process.ErrorDataReceived += (s, e) => { if (e.Data != null) { lock (error) error.AppendLine(e.Data); messageHandler?.Invoke(e.Data + "\n"); } };

                Trace.TraceInformation("docker {0}", args);
                process.Start();
                // Both streams are read asynchronously, which keeps docker from blocking on a full
                // pipe while it is awaited.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                try
                {
                    await process.WaitForExitAsync(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation kills docker and every process it started before the
                    // cancellation exception is rethrown to the caller.
                    process.Kill(true);
                    throw;
                }
                return (process.ExitCode, output.ToString(), error.ToString());
            }
        }
    }
}
