/*
 * Runs a build job on the local Docker engine. Provision reads Docker settings from the job's
 * variables and inspects or pulls the image. It then prepares a per-build network, a per-worker
 * clone volume, a host temp directory and an environment file. After that it either runs a
 * generated script (after an optional clone container) to completion, or starts a container and
 * returns. Every Docker resource is tagged with cloud, build and worker labels, so DeleteContainer
 * (per worker) and CleanupBuildResources (per build) can find and remove them by label. Concurrent
 * Provision calls for the same build share one network, and its creation is serialized through a
 * static dictionary of semaphores.
 */
#region

using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Landedex.Models;
using Landedex.RemoteConsole;
using Landedex.Utilities;

#endregion

namespace Landedex.BuildWorkers.Docker
{
	/// <summary>
	/// Holds only static members; its only mutable state is the network semaphore dictionary.
	/// </summary>
	public class DockerWorker
	{			
		/// <summary>
		/// Drives one job from start to reported result. runWorkerJob is awaited before the try
		/// block, so if it throws, the exception reaches the caller and completeWorkerJob is not
		/// called. Any exception inside the try is logged, printed in red and reported as "failed".
		/// In the lightweight path, completeWorkerJob receives "success" or "failed" from the build
		/// container's exit code. In the other path, this method returns once the container is
		/// started and does not call completeWorkerJob itself.
		/// </summary>
		public static async Task Provision(int buildCloudId, string workerId, string jobId, BuildJobContextModel buildJobContext, string imageName, string windowsCloneImage, string linuxCloneImage, IRemoteConsole console, 
			string landedexUrl, int landedexUrlPort, string customDockerArgs, 
			string buildBinPath, Func<string, Task> runWorkerJob, Func<string, string, Task> completeWorkerJob, CancellationToken cancellationToken)
		{
			int buildId = buildJobContext.BuildId;
			IList<SecurableVariable> envVars = buildJobContext.JobConfiguration.EnvironmentVariables;
			
			// Job variable names are matched ignoring case, and the first match wins. A
			// docker_image variable switches to the lightweight path, where its value replaces
			// imageName as the image to run.
			SecurableVariable imageVar = envVars.FirstOrDefault(v => DOCKER_IMAGE_VAR.Equals(v.Name, StringComparison.OrdinalIgnoreCase));
			bool lightweightContainer = imageVar != null;
			
			SecurableVariable userVar = envVars.FirstOrDefault(v => DOCKER_USER_VAR.Equals(v.Name, StringComparison.OrdinalIgnoreCase));
			SecurableVariable pullVar = envVars.FirstOrDefault(v => DOCKER_PULL_VAR.Equals(v.Name, StringComparison.OrdinalIgnoreCase));
			SecurableVariable ipv6Var = envVars.FirstOrDefault(v => DOCKER_IPV6_VAR.Equals(v.Name, StringComparison.OrdinalIgnoreCase));

			await runWorkerJob(jobId);
			
			console.Write("Starting Docker job...");

			try
			{           
				var dockerVersion = await GetDockerVersion(cancellationToken);
				
				// True only when the client reports Windows and the server reports Linux; the URL
				// choice below uses it to pick the DockerNAT adapter address instead of the
				// gateway text.
				bool linuxContainersMode = dockerVersion.Client.Os == DockerImageOs.Windows && dockerVersion.Server.Os == DockerImageOs.Linux;
				
				Trace.TraceInformation("Docker version: \n{0}", JsonUtility.Serialize(dockerVersion, true));

				string dockerImageName = lightweightContainer ? imageVar.Value.Value : imageName;
				console.Write("\rChecking image " + dockerImageName);
				string imageJson = await DockerUtility.InspectImage(dockerImageName, cancellationToken);

				// The image is pulled when inspect returns null, or when docker_pull equals
				// "always" in any case; any other docker_pull value keeps an existing image. It is
				// inspected again after the pull, so imageJson describes what will run.
				if (imageJson == null || pullVar != null && pullVar.Value != null && "always".Equals(pullVar.Value.Value, StringComparison.OrdinalIgnoreCase))
				{
					console.Write("\rPulling image " + dockerImageName + ", please be patient...");

					// pull the image and check it again
					await DockerUtility.PullImage(dockerImageName, cancellationToken);
					console.Write("OK", ConsoleColor.Green);
					
					console.Write("\rChecking pulled image " + dockerImageName);
					imageJson = await DockerUtility.InspectImage(dockerImageName, cancellationToken);
				}

				// Inspect output is a JSON array and only its first entry is used; an empty array
				// makes First() throw, and the outer catch reports the job as failed.
				var imageMetadata = JsonUtility.Deserialize<DockerImageMetadata[]>(imageJson).First();
				bool windowsContainer = imageMetadata.Os == DockerImageOs.Windows;
				
				console.Write($"\rImage OS: {imageMetadata.Os}");
				
				// Build is the third version component: an OsVersion of "10.0.17763.1234" gives
				// 17763. Images without OsVersion give 0, which makes GetContainerIsolation return
				// null.
				int imageOsBuildNumber = imageMetadata.OsVersion != null ? new Version(imageMetadata.OsVersion).Build : 0;
				if (windowsContainer)
				{
					console.Write($"\rWindows build number: {imageOsBuildNumber}");
				}

				// Checked against the server OS, not the client, so a Windows client driving a
				// Linux engine still rejects Windows images here.
				if (imageMetadata.Os == DockerImageOs.Windows && dockerVersion.Server.Os == DockerImageOs.Linux)
				{
					throw new Exception("Windows image " + dockerImageName + " cannot be run on Linux Docker engine.");
				}

				// Windows containers default to ContainerAdministrator and Linux containers to
				// null, which leaves the user to the image; a docker_user variable overrides both.
				string user = windowsContainer ? "ContainerAdministrator" : null;
				if (userVar != null)
				{
					user = userVar.Value.Value;
				}

				// All three container paths go through SanitizeContainerPath, so for Windows
				// containers the /landedex defaults become C:\landedex\..., and a clone folder not
				// starting with / or C: aborts the job.
				string containerCloneDirectory = GetCloneDirectory(buildJobContext, windowsContainer);
				string buildBinDirectory = SanitizeContainerPath(DEFAULT_LANDEDEX_BUILD_BIN_PATH, windowsContainer);
				string containerTempDirectory = SanitizeContainerPath(DEFAULT_LANDEDEX_TEMP_PATH, windowsContainer);

				// The network name depends only on the build id, so all workers of one build join
				// the same network; each build container also gets an alias made from the job
				// name's slug on it.
				string networkName = GetBuildNetworkName(buildId);
				string containerNetworkAlias = buildJobContext.JobName.GenerateSlug();

				// Used only when no URL was passed in. On macOS the host is host.docker.internal,
				// in Windows-client/Linux-server mode it is the DockerNAT adapter address, and
				// otherwise it is the text {gateway}.
				if (landedexUrl == null)
				{
					landedexUrl = new UriBuilder
					{
						Scheme = "http",
						Host = RuntimeInfo.IsMac
							? "host.docker.internal"
							: linuxContainersMode ? GetDockerNatIpAddress() : "{gateway}",
						Port = landedexUrlPort
					}.ToString();
					
					Trace.TraceInformation("LandeDex URL generated: {0}", landedexUrl);
				}

				var dockerEnvVars = new Dictionary<string, string>();
				// Only lightweight containers receive the standard and job variables; for the
				// other path the file holds just the entries added below. The build folder and
				// sources-only flags are also set only here.
				if (lightweightContainer)
				{
					dockerEnvVars = GetContainerEnvironmentVariables(buildJobContext, windowsContainer);
					dockerEnvVars["LANDEDEX_BUILD_FOLDER"] = containerCloneDirectory;
					dockerEnvVars["LANDEDEX_BUILD_AGENT_GET_SOURCES_ONLY"] = "true";
				}
				
				// Assigned after the job variables, so a job variable with one of these names is
				// overwritten by these values.
				dockerEnvVars["LANDEDEX_ENVIRONMENT"] = "build-agent";
				dockerEnvVars["LANDEDEX_URL"] = landedexUrl.ToString();
				dockerEnvVars["LANDEDEX_BUILD_AGENT_MODE"] = "Docker";
				dockerEnvVars["LANDEDEX_BUILD_AGENT_PROJECTS_BUILDS_PATH"] = containerCloneDirectory;
				dockerEnvVars["LANDEDEX_WORKER_ID"] = workerId;
				dockerEnvVars["LANDEDEX_BUILD_BIN_FOLDER"] = buildBinDirectory;

				// The same file is passed to every container of this worker, so the clone and
				// build containers see identical variables; DeleteContainer removes it.
				string envFilename = SaveWorkerEnvironmentVariables(workerId, dockerEnvVars);		
				
				// GetOrAdd hands every Provision call for the same build the same
				// SemaphoreSlim(1). Only one of them at a time runs the check-then-create sequence
				// below, and a later caller finds the network made by the first.
				var networkSemaphore = _networkCreationSemaphors.GetOrAdd(networkName, (key) => new SemaphoreSlim(1));

				console.Write("\rWaiting to create a network...");

				// A caller that cannot enter within 10 seconds fails the job with
				// InvalidOperationException instead of creating the network; cancellation during
				// the wait throws from WaitAsync.
				if (await networkSemaphore.WaitAsync(TimeSpan.FromSeconds(10), cancellationToken))
				{
					try
					{
						bool enableIpV6 = ipv6Var != null && ipv6Var.Value != null && "true".Equals(ipv6Var.Value.Value, StringComparison.OrdinalIgnoreCase);

						// Existence is decided by the build label, not by the network name, so any
						// network carrying this build's label counts as already created.
						var buildNetworkIds = await DockerUtility.GetNetworksByLabels(new[] { BuildLabel(buildId) }, cancellationToken);
						if (buildNetworkIds.Count() == 0)
						{
							// New networks carry the cloud and build labels that
							// CleanupBuildResources queries. An isolated compartment is requested
							// only for a Windows engine, and IPv6 only when docker_ipv6 equals
							// "true" in any case.
							console.Write("\rCreating network...");

						// create build network
						await DockerUtility.CreateNetwork(
							networkName,						
							new [] { CloudLabel(buildCloudId), BuildLabel(buildId) },
							isolatedCompartment: dockerVersion.Server.Os == DockerImageOs.Windows, 
							enableIpV6,
							cancellationToken);
							
							console.Write("OK", ConsoleColor.Green);
						}
						else
						{
							console.Write("\rNetwork is already created");
							
							Trace.TraceInformation("Docker network '{0}' is already created.", networkName);
						}
					}
					catch (Exception ex)
					{
						// Any failure, including the label lookup, is rethrown with the network
						// name; the finally block still releases the semaphore, so other workers
						// of the build are not blocked.
						throw new Exception("Error creating network '" + networkName + "'", ex);
					}
					finally
					{
						networkSemaphore.Release();
					}
				}
				else
				{
					throw new System.InvalidOperationException("Another thread was not able to create Docker network '" + networkName + "' in 20 seconds.");
				}
				
				try
				{
					// The clone volume is named per worker and carries cloud, build and worker
					// labels, so both DeleteContainer's worker-label query and
					// CleanupBuildResources' build-label query find it.
					console.Write("\rCreating job work volume...");
	
					// create container clone volume
					await DockerUtility.CreateVolume(
						volumeName: GetContainerCloneVolumeName(workerId),
						labels: new [] { CloudLabel(buildCloudId), BuildLabel(buildId), WorkerLabel(workerId) },
						cancellationToken: cancellationToken);
				
					console.Write("OK", ConsoleColor.Green);
				}
				catch (Exception ex)
				{
					throw new Exception("Error creating worker clone volume '" + GetContainerCloneVolumeName(workerId) + "'", ex);
				}
			
				// create temp directory for container temp volume
				string hostTempVolumePath = GetContainerTempVolumePath(workerId);
				
				try
				{
					console.Write("\rCreating job temp volume...");

					// CreateDirectory does nothing if the directory exists, so provisioning the
					// same worker id again reuses its temp directory.
					Directory.CreateDirectory(hostTempVolumePath);
					
					console.Write("OK", ConsoleColor.Green);
				}
				catch (Exception ex)
				{
					throw new Exception("Error creating worker temp directory '" + hostTempVolumePath + "'", ex);
				}

				// Each entry is source:target: the host build bin path, the named clone volume and
				// the host temp directory, mapped to the sanitized container paths. The clone and
				// build containers get the same list, which is how the cloned sources and the
				// generated script reach the build container.
				var containerVolumes = new List<string>
				{
					// container app volume
					$"{buildBinPath}:{buildBinDirectory}",

					// container clone volume
					$"{GetContainerCloneVolumeName(workerId)}:{containerCloneDirectory}",
				
					// container temp volume
					$"{hostTempVolumePath}:{containerTempDirectory}"
				};

				// Lightweight path: the job's scripts become a cmd or sh script that is run to
				// completion here. totalCommands counts only build and test commands, so a job
				// with only success, failure or finish scripts writes no script and passes a null
				// command.
				if (lightweightContainer)
				{
					// generate a Windows CMD or Linux Shell script
					string containerCommand = null;
					int totalCommands;
					string batchText = windowsContainer ? GenerateWindowsBatch(buildJobContext, out totalCommands) : GenerateLinuxBatch(buildJobContext, out totalCommands);					

					// write the generated script to the container temp volume
					if (totalCommands > 0)
					{
						string scriptFilename = $"script.{(windowsContainer ? "cmd" : "sh")}";
						string scriptPath = Path.Combine(hostTempVolumePath, scriptFilename);
						
						// UTF8 encode without BOM
						using (var writer = new StreamWriter(scriptPath, false, new UTF8Encoding(false)))
						{
							// Written into the host temp directory, which the container sees at
							// containerTempDirectory; writing without a byte-order mark keeps
							// extra bytes from being read as part of the first line.
							await writer.WriteAsync(batchText);
						}
						
						// get script path from container
						string scriptPathFromContainer = SanitizeContainerPath(Path.Combine(containerTempDirectory, scriptFilename), windowsContainer);
						// For a Linux container this gives sh /landedex/temp/script.sh; for
						// Windows it gives cmd /c C:\landedex\temp\script.cmd. Path.Combine may
						// insert the host's separator, which SanitizeContainerPath normalizes.
						containerCommand = windowsContainer ? "cmd /c " + scriptPathFromContainer : "sh " + scriptPathFromContainer;		
					}
				
					// Starts at 0, so the build container still runs when cloning is skipped
					// because there are no commands or cloning is disabled.
					int exitCode = 0;
				
					// clone the repository
					if (totalCommands > 0 && !buildJobContext.JobConfiguration.CloneDisabled)
					{
						// select a clone image
						string cloneImageOs = windowsContainer ? "windows" : "linux";
						string cloneImageName = windowsContainer ? windowsCloneImage : linuxCloneImage;
						// Only the clone image for the container's OS is needed; a null name fails
						// the job before any container starts.
						if (cloneImageName == null)
						{
							throw new Exception("Cannot find LandeDex image with name '" + cloneImageOs + "' in Docker cloud to clone the repository.");
						}
						
						// provision clone image
						console.Write("\rChecking image " + cloneImageName);
						
						// Unlike the job image, the clone image is pulled only when inspect
						// returns null; docker_pull does not apply to it.
						var cloneImageJson = await DockerUtility.InspectImage(cloneImageName, cancellationToken);
						if (cloneImageJson == null)
						{
							console.Write("\rPulling image " + cloneImageName + ", please be patient...");

							// pull the image
							await DockerUtility.PullImage(cloneImageName, cancellationToken);
							console.Write("OK", ConsoleColor.Green);
						}
					
						// The clone container's output goes only to Trace, not to the job console.
						// It has no network alias, and it shares the build container's user,
						// isolation, working directory and custom arguments.
						console.WriteLine("\rJob started", ConsoleColor.Cyan);
					
						// clone
						exitCode = await DockerUtility.RunContainer(
							image: cloneImageName,
							cancellationToken: cancellationToken,
							labels: new [] { CloudLabel(buildCloudId), BuildLabel(buildId), WorkerLabel(workerId) },
							volumes: containerVolumes,
							networkName: networkName,
							envFilename: envFilename,
							isolationMode: GetContainerIsolation(imageOsBuildNumber),
							workingDirectory: containerCloneDirectory,
							user: user,
							customDockerArgs: customDockerArgs,
							messageHandler: s =>
							{
								Trace.Write(s);
							});
					}
					else
					{
						console.WriteLine("\rJob started", ConsoleColor.Cyan);
					}
					
					// run build script
					if (exitCode == 0)
					{					
						// Runs only when cloning returned 0 or was skipped, with output streamed
						// to the job console; a non-zero clone exit code carries through to the
						// status below as failed.
						exitCode = await DockerUtility.RunContainer(
							image: dockerImageName,
							cancellationToken: cancellationToken,
							command: containerCommand,
							labels: new [] { CloudLabel(buildCloudId), BuildLabel(buildId), WorkerLabel(workerId) },
							volumes: containerVolumes,
							networkName: networkName,
							networkAlias: containerNetworkAlias,
							envFilename: envFilename,
							isolationMode: GetContainerIsolation(imageOsBuildNumber),
							workingDirectory: containerCloneDirectory,
							user: user,
							customDockerArgs: customDockerArgs,
							messageHandler: s =>
							{
								console.Write(s);
							});
					}
					
					string buildStatus = "success";
					
					if (exitCode != 0)
					{
						buildStatus = "failed";
						
						console.WriteLine("Job failed", ConsoleColor.Red);
					}
					else
					{
						console.WriteLine("Job completed", ConsoleColor.Green);
					}

					// Waits for queued console output to be sent before the status is reported.
					await console.WaitSendComplete();
					
					// signal worker job complete			
					await completeWorkerJob(jobId, buildStatus);					
				}
				else
				{
					// Non-lightweight path: the container is started without waiting for it to
					// exit, and the method returns after logging its id; nothing here reports
					// completion of the job.
					console.Write("\rWaiting for container to start the job...");
					await console.WaitSendComplete();

					Trace.TraceInformation("LandeDexUrl: {0}", landedexUrl);
					Trace.TraceInformation("Worker ID: {0}", workerId);

					// run container
					string containerId = await DockerUtility.StartContainer(
						image: dockerImageName,
						cancellationToken: cancellationToken,
						labels: new[] {CloudLabel(buildCloudId), BuildLabel(buildId), WorkerLabel(workerId)},
						volumes: containerVolumes,
						networkName: networkName,
						networkAlias: containerNetworkAlias,
						envFilename: envFilename,
						isolationMode: GetContainerIsolation(imageOsBuildNumber),
						workingDirectory: containerCloneDirectory,
						user: user,
						customDockerArgs: customDockerArgs);
					
					Trace.TraceInformation("Started new build Docker process with Container ID {0}", containerId);
				}
			}
			catch (Exception ex)
			{
				// Covers every step after runWorkerJob, including timeouts and cancellation.
				// Resources already created (network, volumes, env file, temp directory) are left
				// for DeleteContainer and CleanupBuildResources.
				Trace.TraceError("Unexpected error during Docker build: {0}", ex.ToString());
				console.WriteLine("\n" + ex.Message, ConsoleColor.Red);
				await console.WaitSendComplete();

				await completeWorkerJob(jobId, "failed");
			}
			
		}

		/// <summary>
		/// Removes one worker's containers and their generated volumes, its env file, its
		/// worker-labelled volumes and its host temp directory. An exception stops the remaining
		/// steps and is only logged as a warning, so callers see no failure from here.
		/// </summary>
		public static async Task DeleteContainer(string workerId)
		{
			Trace.TraceInformation($"LocalDockerBuildCloudService.DeleteContainer {workerId}");
			
			string containerName = GetContainerName(workerId);
			try
			{
				// delete container and volumes
				Trace.TraceInformation($"LocalDockerBuildCloudService.DeleteContainer - Deleting container {containerName}");
				
				// One two-minute token covers every Docker call below, so a slow early step
				// shortens the time left for the later ones.
				var deleteContainerTimeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));

				IEnumerable<string> containerIds = await DockerUtility.GetContainersByLabels(new[] { WorkerLabel(workerId) }, deleteContainerTimeout.Token);
				foreach (string containerId in containerIds)
				{
					// Inspected before deletion because the mount list is needed after the
					// container is gone; a null result skips the volume step for that container.
					string containerInspectJson = await DockerUtility.InspectContainer(containerId, deleteContainerTimeout.Token);

					// delete container
					await DockerUtility.DeleteContainers(new[] { containerId }, deleteContainerTimeout.Token);

					if (containerInspectJson != null)
					{
						// delete internal volumes
						string[] internalVolumeIds = JsonUtility
							.Deserialize<DockerContainerMetadata[]>(containerInspectJson)
							.First()
							.Mounts.Where(m => m.Name != null && m.Name.Length == 64 && m.Name.IndexOf(' ') == -1) // filter internal ids
							.Select(m => m.Name)
							.ToArray();
						
						// Only mounts whose names are 64 characters long with no space are treated
						// as generated volumes; named volumes such as the worker's clone volume
						// are left to the label query below.
						await DockerUtility.DeleteVolumes(internalVolumeIds, deleteContainerTimeout.Token);
					}
				}
				
				// delete worker environment variables
				DeleteWorkerEnvironmentVariables(workerId);
				
				// delete external volumes
				var workerVolumeNames = await DockerUtility.GetVolumesByLabels(new[] {WorkerLabel(workerId)}, deleteContainerTimeout.Token);
				// The worker label matches the clone volume created by Provision.
				await DockerUtility.DeleteVolumes(workerVolumeNames, deleteContainerTimeout.Token);
				
				// delete docker temp volume where actual host directory is shared
				string hostTempVolumePath = GetContainerTempVolumePath(workerId);
				if (Directory.Exists(hostTempVolumePath))
				{
					// workaround to avoid deleting tons of files from Windows to Linux container hosts
					// this also allows using OS commands in Linux VM without granting root permissions on all files on host
					if (!RuntimeInfo.IsWindows)
					{
						// delete targeting Linux VM so we could use OS command and not C# which wipes out host machine
						var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
						// The external removal has its own 10-second limit, separate from the
						// two-minute Docker timeout.
						await FileSystemUtility.Rm(hostTempVolumePath, timeout.Token);
					}
					else
					{
						// plain C# on Windows host with normal FS access rules
						Directory.Delete(hostTempVolumePath, true);
					}
				}
			}
			catch (Exception exception)
			{
				Trace.TraceWarning($"LocalDockerBuildCloudService.DeleteContainer - Error deleting container {containerName}: {exception.Message}");
			}
		}

		/// <summary>
		/// Removes the build-wide resources carrying the build label, volumes first and then
		/// networks. Like DeleteContainer, it shares one two-minute timeout across all calls and
		/// only logs failures.
		/// </summary>
		public static async Task CleanupBuildResources(int buildId)
		{
			Trace.TraceInformation("LocalDockerBuildCloudService.CleanupBuildResources [{0}]", buildId);
			
			try
			{				
				var cleanupBuildTimeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
				
				// delete volumes
				var buildVolumeNames = await DockerUtility.GetVolumesByLabels(new[] {BuildLabel(buildId)}, cleanupBuildTimeout.Token);
				await DockerUtility.DeleteVolumes(buildVolumeNames, cleanupBuildTimeout.Token);
				
				// delete networks
				var networks = await DockerUtility.GetNetworksByLabels(new [] { BuildLabel(buildId) }, cleanupBuildTimeout.Token);
				// If volume deletion throws, this step and the dictionary removals below do not
				// run.
				await DockerUtility.DeleteNetworks(networks, cleanupBuildTimeout.Token);
				
				// delete network semaphores
				foreach(var networkId in networks)
				{
					_networkCreationSemaphors.TryRemove(networkId, out _);
				}
				
			}
			catch (Exception exception)
			{
				Trace.TraceWarning("LocalDockerBuildCloudService.CleanupBuildResources [{0}] Error cleaning up: {1}", buildId, exception.Message);
			}
		}

		/// <summary>
		/// The configured clone folder wins over the default under /landedex/projects; either may
		/// reference job variables, which are expanded once and without the standard variables.
		/// </summary>
		public static string GetCloneDirectory(BuildJobContextModel buildJobContext, bool windowsContainer)
		{
			string cloneFolder = null;
			
			if (!string.IsNullOrEmpty(buildJobContext.JobConfiguration.CloneFolder))
			{
				cloneFolder = buildJobContext.JobConfiguration.CloneFolder;
			}
			else
			{
				// default container path
				cloneFolder = string.Format(DEFAULT_LANDEDEX_BUILD_FOLDER_PATH_TEMPLATE, buildJobContext.ProjectSlug);
			}

			// preset common environment variables not set in real environment (system/user/process etc.)
			var resultVars = new Dictionary<string, string>();

			// Only job variables with a non-null value take part, and when a name repeats, the
			// later entry's value is used.
			foreach (var variable in buildJobContext.JobConfiguration.EnvironmentVariables.Where(v => v.Value != null && v.Value.Value != null))
			{
				resultVars[variable.Name] = variable.Value.Value;
			}
	
			cloneFolder = cloneFolder.SubstituteEnvironmentVariables(resultVars);
			// Sanitizing runs after substitution, so it is the expanded path that must start with
			// / or C:.
			cloneFolder = SanitizeContainerPath(cloneFolder, windowsContainer);

			return cloneFolder;
		}

		/// <summary>
		/// Converts a path for the target container OS and rejects relative ones. For Windows,
		/// separators become backslashes and a rooted path gets the C: drive, while D:\work or a
		/// relative path throws. For Linux, separators become slashes and a leading C: is dropped;
		/// anything not then starting with / throws.
		/// </summary>
		public static string SanitizeContainerPath(string path, bool windowsContainer)
		{
			string result = path;
			
			if (windowsContainer)
			{
				// /clone -> C:/clone
				// C:/clone -> C:\clone
				result = result.Replace('/', '\\');
				
				if (result.StartsWith('\\'))
				{
					result = "C:" + result;
				}
				else
				{
					if (!result.StartsWith("C:", StringComparison.OrdinalIgnoreCase))
					{
						throw new Exception("Directory must be an absolute path starting from either C:\\ or /");
					}
				}
			}
			else
			{
				// /clone -> /clone
				// C:\clone -> /clone
				result = result.Replace('\\', '/');
				
				if (result.StartsWith("C:", StringComparison.OrdinalIgnoreCase))
				{
					result = result.Substring(2);
				} 
				else if (!result.StartsWith("/"))
				{
					throw new Exception("Directory must be an absolute path starting from either / or C:\\");
				}
			}

			return result;
		}

		#region Private Methods

		/// <summary>
		/// Standard variables are set first and job variables second, so a job variable with the
		/// same name replaces the standard value.
		/// </summary>
		private static Dictionary<string, string> GetContainerEnvironmentVariables(BuildJobContextModel context, bool windowsContainer)
		{
			var resultVars = new Dictionary<string, string>();

			// set LandeDex standard environment variables
			SetStandardEnvironmentVariables(context, resultVars, windowsContainer);

			// set user's environment variables
			SetUserEnvironmentVariables(context, resultVars);
			
			return resultVars;
		}

		/// <summary>
		/// Besides filling resultVars, this changes the job context: an empty Configuration or
		/// Platform list is filled from a configuration or platform job variable, matched ignoring
		/// case.
		/// </summary>
		private static void SetStandardEnvironmentVariables(BuildJobContextModel context, Dictionary<string, string> resultVars, bool windowsContainer)
		{
			Trace.TraceInformation("Set standard environment variables");
			
			resultVars["LANDEDEX"] = "true";
			resultVars["CI"] = "true";

			// Boolean flags are written as lowercase true or false.
			resultVars["CI_WINDOWS"] = windowsContainer.ToString().ToLowerInvariant();
			resultVars["CI_LINUX"] = (!windowsContainer).ToString().ToLowerInvariant();

			resultVars["LANDEDEX_ACCOUNT_NAME"] = context.AccountName;
			
			resultVars["LANDEDEX_PROJECT_ID"] = context.ProjectId.ToString();
			resultVars["LANDEDEX_PROJECT_NAME"] = context.ProjectName;
			resultVars["LANDEDEX_PROJECT_SLUG"] = context.ProjectSlug;
			
			resultVars["LANDEDEX_BUILD_ID"] = context.BuildId.ToString();
			resultVars["LANDEDEX_BUILD_NUMBER"] = context.BuildNumber.ToString();
			resultVars["LANDEDEX_BUILD_VERSION"] = context.BuildVersion;

			resultVars["LANDEDEX_PULL_REQUEST_NUMBER"] = context.PullRequestId;
			resultVars["LANDEDEX_PULL_REQUEST_TITLE"] = context.PullRequestName;

			resultVars["LANDEDEX_PULL_REQUEST_HEAD_COMMIT"] = context.PullRequestHeadCommitId;
			resultVars["LANDEDEX_PULL_REQUEST_HEAD_REPO_NAME"] = context.PullRequestHeadRepository;
			resultVars["LANDEDEX_PULL_REQUEST_HEAD_REPO_BRANCH"] = context.PullRequestHeadBranch;

			resultVars["LANDEDEX_JOB_ID"] = context.JobId;
			resultVars["LANDEDEX_JOB_NAME"] = context.JobName;

			resultVars["LANDEDEX_REPO_PROVIDER"] = context.RepositoryProvider;
			resultVars["LANDEDEX_REPO_SCM"] = context.RepositoryScm;
			resultVars["LANDEDEX_REPO_NAME"] = context.RepositoryName;
			resultVars["LANDEDEX_REPO_BRANCH"] = context.RepositoryBranch;
			// Set to "true" whenever RepositoryTag is non-empty, otherwise "false".
			resultVars["LANDEDEX_REPO_TAG"] = (!string.IsNullOrEmpty(context.RepositoryTag)).ToString().ToLowerInvariant();
			resultVars["LANDEDEX_REPO_TAG_NAME"] = context.RepositoryTag;
			resultVars["LANDEDEX_REPO_COMMIT"] = context.RepositoryCommitId;
			resultVars["LANDEDEX_REPO_COMMIT_AUTHOR"] = context.RepositoryCommitAuthorName;
			resultVars["LANDEDEX_REPO_COMMIT_AUTHOR_EMAIL"] = context.RepositoryCommitAuthorEmail;
			// Written in UTC with the round-trip "O" format, an ISO 8601 form that includes
			// fractional seconds.
			resultVars["LANDEDEX_REPO_COMMIT_TIMESTAMP"] = context.RepositoryCommitTimestamp.UtcDateTime.ToString("O");
			resultVars["LANDEDEX_REPO_COMMIT_MESSAGE"] = context.RepositoryCommitMessage;
			// Newlines become the two characters \n because each variable is later written as one
			// KEY=VALUE line of the env file; a null message becomes empty.
			resultVars["LANDEDEX_REPO_COMMIT_MESSAGE_EXTENDED"] = context.RepositoryCommitMessageExtended != null
				? context.RepositoryCommitMessageExtended.Replace("\n", "\\n")
				: "";
			
			resultVars["ENABLENUGETPACKAGERESTORE"] = "true";

			// Setting for compatibility with pre-5.6.8 Landedex.MSBuildLogger
			var configurationSetting = context.JobConfiguration.EnvironmentVariables.FirstOrDefault(v => v.Name.Equals("configuration", StringComparison.OrdinalIgnoreCase));
			if (configurationSetting != null && !string.IsNullOrEmpty(configurationSetting.Value.Value) && context.JobConfiguration.Configuration.Count == 0)
			{
				context.JobConfiguration.Configuration.Add(new StringValue { Value = configurationSetting.Value.Value });
			}

			var platformSetting = context.JobConfiguration.EnvironmentVariables.FirstOrDefault(v => v.Name.Equals("platform", StringComparison.OrdinalIgnoreCase));
			if (platformSetting != null && !string.IsNullOrEmpty(platformSetting.Value.Value) && context.JobConfiguration.Platform.Count == 0)
			{
				context.JobConfiguration.Platform.Add(new StringValue { Value = platformSetting.Value.Value });
			}

			// Only the first configuration and the first platform entry are exported.
			if (context.JobConfiguration.Configuration != null && context.JobConfiguration.Configuration.Count > 0)
			{
				resultVars["CONFIGURATION"] = context.JobConfiguration.Configuration[0].Value;
			}

			if (context.JobConfiguration.Platform != null && context.JobConfiguration.Platform.Count > 0)
			{
				var v = context.JobConfiguration.Platform[0].Value;
				// "Any CPU" becomes "AnyCPU" only for a named project file that is not a .sln and
				// has no $( reference. For App.csproj the value becomes AnyCPU; for App.sln or an
				// empty project name it stays Any CPU.
				if (!string.IsNullOrEmpty(context.JobConfiguration.MSBuildProjectFileName))
				{
					if ("Any CPU".Equals(v, StringComparison.OrdinalIgnoreCase)
						&& !".sln".Equals(Path.GetExtension(context.JobConfiguration.MSBuildProjectFileName), StringComparison.OrdinalIgnoreCase)
						&& !context.JobConfiguration.MSBuildProjectFileName.Contains("$("))
					{
						v = "AnyCPU";
					}
				}
				
				resultVars["PLATFORM"] = v;
			}
		}

		/// <summary>
		/// Each job variable is substituted against the standard values plus the job variables
		/// already processed; references to variables listed later can only resolve in the later
		/// passes of UpdateUserEnvironmentVariables.
		/// </summary>
		private static void SetUserEnvironmentVariables(BuildJobContextModel context, Dictionary<string, string> resultVars)
		{
			Trace.TraceInformation("Set user environment variables");

			foreach (var v in context.JobConfiguration.EnvironmentVariables.Where(v => v.Value != null && v.Value.Value != null))
			{
				resultVars[v.Name] = v.Value.Value.SubstituteEnvironmentVariables(resultVars);
			}
            
			UpdateUserEnvironmentVariables(context, resultVars);
		}

		private static void UpdateUserEnvironmentVariables(BuildJobContextModel context, Dictionary<string, string> resultVars)
		{
			Trace.TraceInformation("Update user environment variables");
			
			// Repeats substitution until a pass changes nothing, with a cap of ten passes so
			// variables that reference each other cannot loop forever. Each pass computes all new
			// values from the current dictionary before applying any, so within a pass every
			// variable sees the previous pass's values, and a chain listed in reverse order
			// resolves one link per pass.
			for (int run = 0; run < 10; run++)
			{
				Trace.TraceInformation("Update user environment variables: {0} run", run + 1);
				bool hasHanges = false;
				
				var tempVars = new Dictionary<string, string>();

				foreach (var v in context.JobConfiguration.EnvironmentVariables.Where(v => v.Value != null && v.Value.Value != null))
				{
					// After SetUserEnvironmentVariables every job name is already in resultVars,
					// so origValue is the partly substituted value rather than the raw one.
					string origValue = resultVars.ContainsKey(v.Name) ? resultVars[v.Name] : v.Value.Value;
					string newValue = origValue.SubstituteEnvironmentVariables(resultVars);

					tempVars[v.Name] = newValue;
					hasHanges = hasHanges || origValue != newValue;
				}

				foreach (KeyValuePair<string, string> kvPair in tempVars)
				{
					resultVars[kvPair.Key] = kvPair.Value;
				}

				if (!hasHanges)
				{
					break;
				}
			}
		}

		/// <summary>
		/// Overwrites any existing file for the worker; values are written as they are, one
		/// KEY=VALUE per line.
		/// </summary>
		private static string SaveWorkerEnvironmentVariables(string workerId, Dictionary<string, string> variables)
		{
			string filename = GetWorkerEnvironmentVariablesFilename(workerId);
			File.WriteAllLines(filename, variables.Select(v => $"{v.Key}={v.Value}"));
			
			return filename;
		}

		private static void DeleteWorkerEnvironmentVariables(string workerId)
		{
			string filename = GetWorkerEnvironmentVariablesFilename(workerId);
			if (File.Exists(filename))
			{
				File.Delete(filename);
			}
		}

		/// <summary>
		/// Returns an isolation mode only on a Windows host with a known image build number; other
		/// hosts and images without OsVersion get null. Process isolation needs equal host and
		/// image builds, and on desktop Windows the build must also be at least 17763. Example: a
		/// server host on 17763 with a 17763 image gets process, while the same host with a 20348
		/// image gets hyperv.
		/// </summary>
		private static string GetContainerIsolation(int imageOsBuildNumber)
		{
			if (RuntimeInfo.IsWindows)
			{
				if (imageOsBuildNumber > 0)
				{
					int hostOsBuildNumber = RuntimeInfo.WindowsBuildNumber;
					bool isDesktop = RuntimeInfo.IsWindowsDesktop;

					// https://learn.microsoft.com/en-us/virtualization/windowscontainers/deploy-containers/version-compatibility
					if ((isDesktop && hostOsBuildNumber == imageOsBuildNumber && hostOsBuildNumber >= 17763)
						|| (!isDesktop && hostOsBuildNumber == imageOsBuildNumber))
					{
						return "process";
					}
					else
					{
						return "hyperv";
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Expects four space-separated tokens: client version, client OS, server version and
		/// server OS. OS names are parsed into DockerImageOs ignoring case. Fewer tokens or an
		/// unknown name throws, which Provision reports as a failed job.
		/// </summary>
		private static async Task<DockerVersion> GetDockerVersion(CancellationToken cancellationToken)
		{
			var operatingSystemsString = await DockerUtility.GetDockerVersionString(cancellationToken);
			var tokens = operatingSystemsString.Split(' ');
			return new DockerVersion
			{
				Client = new DockerVersion.VersionData { Version = tokens[0], Os = Enum.Parse<DockerImageOs>(tokens[1], true) },
				Server = new DockerVersion.VersionData { Version = tokens[2], Os = Enum.Parse<DockerImageOs>(tokens[3], true) }
			};
		}
		
		// returns: 192.168.65.2 based on local IP addressing scheme
		private static string GetDockerNatIpAddress()
		{
			// https://github.com/docker/for-win/issues/636#issuecomment-374497375
			// Get-NetIPAddress -InterfaceAlias '*(DockerNAT)*' -AddressFamily IPv4

			var dockerNatNic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(nic => nic.Name.Contains(DOCKER_NAT_NIC_NAME, StringComparison.OrdinalIgnoreCase));
			// The first network interface whose name contains DockerNAT, ignoring case, is used.
			if (dockerNatNic != null)
			{
				// Takes the first IPv4 unicast address of the adapter; without
				// the adapter the host.docker.internal name is used.
				return dockerNatNic.GetIPProperties().UnicastAddresses.First(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Address.ToString();
			}

			return "host.docker.internal";
		}

		/// <summary>
		/// Builds a cmd script that runs each non-empty line of every script as its own checked
		/// command. Build and test failures jump to :on_failure, which runs the error scripts and
		/// falls into the :on_finish scripts; success falls into :on_success and then jumps to
		/// :on_finish. A failure inside any handler jumps to :on_error, which exits with that code
		/// and skips the remaining handlers.
		/// </summary>
		private static string GenerateWindowsBatch(BuildJobContextModel context, out int totalCommands)
		{
			totalCommands = 0;
			var script = new StringBuilder();

			script.AppendLine("@echo off");
			script.AppendLine("cd .");
			script.AppendLine("set main_exit_code=0");
			script.AppendLine("set CYAN_FG=\x1b[36m");
			script.AppendLine("set GRAY_FG=\x1b[90m");
			script.AppendLine("set RED_FG=\x1b[31m");
			script.AppendLine("set NO_FG=\x1b[39m")
				.AppendLine();

			#region Helper Functions
			
			// Makes the echoed copy print literally: % is doubled and ^ & > < | get a ^ prefix, so
			// dir > out.txt is echoed as typed instead of redirecting the echo.
			string WindowsEscapeCmdBatch(string s) => s.Replace("%", "%%").Replace("^", "^^").Replace("&", "^&").Replace(">", "^>").Replace("<", "^<").Replace("|", "^|");

			void AppendCommandToBatch(string cmd, bool onError = false)
			{
				script.AppendFormat(":: {0}", cmd).AppendLine();
				script.AppendFormat("echo %CYAN_FG%{0}%NO_FG%", WindowsEscapeCmdBatch(cmd)).AppendLine();
				// call lets a command that is itself a batch file return to this script before
				// ERRORLEVEL is tested.
				script.AppendFormat("call {0}", cmd).AppendLine();
				script.AppendFormat("if %ERRORLEVEL% NEQ 0 goto {0}", onError ? "on_error" : "on_failure").AppendLine().AppendLine();
			}

			int AppendScriptToWindowsBatch(string sectionName, IEnumerable<BuildScript> scripts, bool onError = false)
			{
				int totalCommands = 0;

				if (scripts != null)
				{
					// Scripts with no language or cmd are kept and others are skipped; a section
					// whose scripts are all skipped prints no header.
					scripts = scripts.Where(s => string.IsNullOrEmpty(s.Language) || s.Language == "cmd");

					if (scripts.Count() > 0)
					{
						script.AppendFormat("echo %GRAY_FG%Running \"{0}\" scripts%NO_FG%", sectionName).AppendLine().AppendLine();

						foreach (var build in scripts)
						{
							// Split on CR and LF with empty entries dropped, so a three-line
							// script adds three separately echoed and checked commands, and blank
							// lines add none.
							var commands = build.Script.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
							foreach (var command in commands)
							{
								AppendCommandToBatch(command, onError: onError);
								++totalCommands;
							}
						}
					}
				}

				return totalCommands;
			}
			
			#endregion

			#region Generate Script
			
			// build scripts
			totalCommands += AppendScriptToWindowsBatch("build_script", context.JobConfiguration.BuildScripts);

			// test scripts
			totalCommands += AppendScriptToWindowsBatch("test_script", context.JobConfiguration.TestScripts);

			// define on_success handler
			script.AppendLine(":on_success").AppendLine();
			// Handler sections pass onError, so a failing handler command goes to :on_error
			// instead of into :on_failure; their counts are not added to totalCommands.
			AppendScriptToWindowsBatch("on_success", context.JobConfiguration.OnBuildSuccessScripts, onError: true);
			
			script.AppendLine("set main_exit_code=0");
			script.AppendLine("goto on_finish").AppendLine();

			// define on_finish handler
			script.AppendLine(":on_failure").AppendLine();

			script.AppendLine("echo %RED_FG%Command exited with code %ERRORLEVEL%%NO_FG%");
			// The failing code is stored here so that the exit at :on_finish returns it after the
			// handler scripts have run.
			script.AppendLine("set main_exit_code=%ERRORLEVEL%").AppendLine();

			// error scripts
			AppendScriptToWindowsBatch("on_failure", context.JobConfiguration.OnBuildErrorScripts, onError: true);

			// finish scripts
			script.AppendLine(":on_finish").AppendLine();
			AppendScriptToWindowsBatch("on_finish", context.JobConfiguration.OnBuildFinishScripts, onError: true);
			// Reached after success with 0, or after the failure handlers with the stored code.
			script.AppendLine("exit /b %main_exit_code%").AppendLine();

			// define on_error handler
			script.AppendLine(":on_error").AppendLine();
			script.AppendLine("echo %RED_FG%Command exited with code %ERRORLEVEL%%NO_FG%");
			script.AppendLine("exit /b %ERRORLEVEL%");

			#endregion
			
			return script.ToString();
		}

		/// <summary>
		/// Builds an sh script whose handler functions come first, because the build and test
		/// commands placed after them call on_failure and on_success by name. Each script is
		/// inserted whole as a single command, so totalCommands counts scripts rather than lines,
		/// and only each script's last exit status is checked.
		/// </summary>
		private static string GenerateLinuxBatch(BuildJobContextModel context, out int totalCommands)
		{
			totalCommands = 0;
			var script = new StringBuilder();

			script.AppendLine("CYAN_FG=\"\\033[36m\"");
			script.AppendLine("GRAY_FG=\"\\033ESC[90m\"");
			script.AppendLine("RED_FG=ESC\"\\033[31m\"");
			script.AppendLine("NO_FG=ESC\"\\033[39m\"")
				.AppendLine();

			// Removes the literal ESC markers from the four colour lines written so far, leaving
			// plain \033 escapes; no user script has been appended yet, so user text is not
			// affected.
			script.Replace("ESC", "");

			#region Helper Functions
			
			// Escapes backslash, double quote, $ and backtick so the command fits inside a
			// double-quoted printf argument and prints as written instead of expanding.
			string LinuxEscapeShell(string cmd) => cmd.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`");

			void AppendCommandToBatch(string cmd, bool onError = false)
			{
				// Every line of a multi-line script is prefixed with # to form the comment, and
				// the printf copy turns newlines into \n.
				script.AppendFormat("# {0}", cmd.Replace("\n", "\n# ")).AppendLine();
				script.Append("printf \"${CYAN_FG}").Append(LinuxEscapeShell(cmd).Replace("\n", "\\n")).Append("${NO_FG}\\n\"").AppendLine();
				script.AppendFormat("{0}", cmd).AppendLine();
				script.AppendLine("exitCode=$?");
				script.AppendLine("if [ $exitCode -ne 0 ]; then");
				script.AppendFormat("    {0} $exitCode", onError ? "on_error" : "on_failure").AppendLine();
				script.AppendLine("fi").AppendLine();
			}
			
			int AppendScriptToShellBatch(string sectionName, IEnumerable<BuildScript> scripts, bool onError = false)
			{
				int totalCommands = 0;

				if (scripts != null)
				{
					// Only scripts with no language or sh are used; cmd scripts are skipped.
					scripts = scripts.Where(s => string.IsNullOrEmpty(s.Language) || s.Language == "sh");

					if (scripts.Count() > 0)
					{
						script.Append("printf \"${GRAY_FG}Running \\\"").Append(sectionName).Append("\\\" scripts${NO_FG}\\n\"").AppendLine().AppendLine();

						foreach (var build in scripts)
						{
							AppendCommandToBatch(build.Script, onError: onError);
							 ++totalCommands;
						}
					}
				}

				return totalCommands;
			}
			
			#endregion

			#region Generate Script
			
			// define on_error handler
			script.AppendLine("on_error () {");
			// on_error exits at once with the failing code and does not run on_finish; handler
			// scripts use it, so a failing handler stops the rest.
			script.AppendLine("    local errorExitCode=$1");
			script.AppendLine("    printf \"${RED_FG}Command exited with code ${errorExitCode}${NO_FG}\\n\"");	
			script.AppendLine("    exit $errorExitCode");	
			script.AppendLine("}");
			
			script.AppendLine("on_finish () {");
			// The : no-op keeps the function body non-empty when no handler scripts are
			// configured, since sh rejects an empty body.
			script.AppendLine("    :");
			
			// on_finish - those will be executed regardless of FAILURE or SUCCESS				
			AppendScriptToShellBatch("on_finish", context.JobConfiguration.OnBuildFinishScripts, onError: true);

			script.AppendLine("}");
			
			script.AppendLine("on_failure () {");
			script.AppendLine("    local failureExitCode=$1");
			script.AppendLine("    printf \"${RED_FG}Command exited with code ${failureExitCode}${NO_FG}\\n\"");				

			// on_failure - those get executed when script fails
			AppendScriptToShellBatch("on_failure", context.JobConfiguration.OnBuildErrorScripts, onError: true);
			
			// The failure handler calls on_finish before exiting with the original code;
			// on_success also calls on_finish.
			script.AppendLine("    on_finish");
			// Failure path: error scripts, then finish scripts, then exit with the original build
			// or test code.
			script.AppendLine("    exit $failureExitCode");
			script.AppendLine("}");
			
			script.AppendLine("on_success () {");
			script.AppendLine("    :");
			
			// on_success - those get executed when script succeeds
			AppendScriptToShellBatch("on_success", context.JobConfiguration.OnBuildSuccessScripts, onError: true);
			script.AppendLine("    on_finish");
		
			script.AppendLine("}");

			// build scripts
			totalCommands += AppendScriptToShellBatch("build_script", context.JobConfiguration.BuildScripts);

			// test scripts
			totalCommands += AppendScriptToShellBatch("test_script", context.JobConfiguration.TestScripts);

			// Reached only when every build and test script returned 0; the script then ends with
			// the status of the last command run inside on_finish.
			script.AppendLine("on_success");

			#endregion

			// as we are on Windows, Docker will map script.sh from CRLF to LF when mapping the volume and can break script execution
			return script.ToString().Replace("\r", "");
		}
		
		#endregion
		
		/// <summary>
		/// Shared by all Provision calls in the process: one SemaphoreSlim per network name,
		/// created on first use.
		/// </summary>
		private static ConcurrentDictionary<string, SemaphoreSlim> _networkCreationSemaphors = new ConcurrentDictionary<string, SemaphoreSlim>();

		/// <summary>
		/// Job variable names read by Provision, compared ignoring case. docker_image selects the
		/// lightweight path and its image, and docker_user sets the user. docker_pull=always forces
		/// a pull, and docker_ipv6=true enables IPv6 on a newly created network.
		/// </summary>
		public const string DOCKER_IMAGE_VAR = "docker_image";
		public const string DOCKER_USER_VAR = "docker_user";
		public const string DOCKER_PULL_VAR = "docker_pull";
		public const string DOCKER_IPV6_VAR = "docker_ipv6";

		public const string DOCKER_NAT_NIC_NAME = "DockerNAT";

		/// <summary>
		/// Forward-slash defaults that SanitizeContainerPath turns into C:\landedex\... for Windows
		/// containers; the build folder template takes the project slug.
		/// </summary>
		public const string DEFAULT_LANDEDEX_BUILD_FOLDER_PATH_TEMPLATE = "/landedex/projects/{0}";
		public const string DEFAULT_LANDEDEX_BUILD_BIN_PATH = "/landedex/bin";
		public const string DEFAULT_LANDEDEX_TEMP_PATH = "/landedex/temp";
		
		/// <summary>
		/// Attached to networks, volumes and containers; the delete and cleanup methods query by
		/// these same templates.
		/// </summary>
		public const string CLOUD_LABEL_TEMPLATE = "av-cloud-{0}";
		public const string BUILD_LABEL_TEMPLATE = "av-build-{0}";
		public const string WORKER_LABEL_TEMPLATE = "av-worker-{0}";
		
		/// <summary>
		/// Each is formatted with a worker id, except the network template, which takes a build id.
		/// </summary>
		public const string CONTAINER_VARS_FILE_TEMPLATE = "av-env-{0}";
		public const string CONTAINER_NAME_TEMPLATE = "av-{0}";
		public const string BUILD_NETWORK_NAME_TEMPLATE = "av-{0}";
		public const string BUILD_CLONE_VOLUME_NAME_TEMPLATE = "av-clone-{0}";
		public const string CONTAINER_CLONE_VOLUME_NAME_TEMPLATE = "av-clone-{0}";
		public const string CONTAINER_TEMP_VOLUME_NAME_TEMPLATE = "av-temp-{0}";

		#region Helper Functions

		/// <summary>
		/// For worker id 42 this is av-env-42 inside the temp directory.
		/// </summary>
		private static string GetWorkerEnvironmentVariablesFilename(string workerId)
		{
			return Path.Combine(EnvironmentUtility.GetTempDirectory(), string.Format(CONTAINER_VARS_FILE_TEMPLATE, workerId));
		}
		
		private static string GetContainerName(string workerId)
		{
			return string.Format(CONTAINER_NAME_TEMPLATE, workerId);
		}

		private static string GetContainerCloneVolumeName(string workerId)
		{
			return string.Format(CONTAINER_CLONE_VOLUME_NAME_TEMPLATE, workerId);
		}
		
		/// <summary>
		/// A host folder rather than a Docker volume, mounted into the containers and removed from
		/// the host by DeleteContainer.
		/// </summary>
		private static string GetContainerTempVolumePath(string workerId)
		{
			return Path.Combine(EnvironmentUtility.GetTempDirectory(), string.Format(CONTAINER_TEMP_VOLUME_NAME_TEMPLATE, workerId));
		}

		private static string GetBuildNetworkName(int buildId)
		{
			return string.Format(BUILD_NETWORK_NAME_TEMPLATE, buildId);
		}
		
		private static string CloudLabel(int buildCloudId)
		{
			return string.Format(CLOUD_LABEL_TEMPLATE, buildCloudId);
		}
		
		private static string BuildLabel(int buildId)
		{
			return string.Format(BUILD_LABEL_TEMPLATE, buildId);
		}
		
		private static string WorkerLabel(string workerId)
		{
			return string.Format(WORKER_LABEL_TEMPLATE, workerId);
		}

		#endregion
	}
}
