/*
 * Runs a build agent as a local operating-system process, then later stops it, and manages a
 * per-build temporary "bin" folder. Provision picks an agent binary from a directory in a fixed
 * fallback order and passes it arguments and environment variables that suit its agent family. It
 * starts the process and returns its ID, which Decommission later takes to kill that process tree.
 * CreateBuildBinFolder and DeleteBuildBinFolder both get their path from GetBuildBinFolderPath, so
 * a given build ID always maps to the same folder.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Landedex.Utilities;

namespace Landedex.BuildWorkers.AgentProcess
{
    public class ProcessWorker
    {        
        public const string LANDEDEX_BUILD_AGENT_INTERACTIVE_EXEC = "Landedex.BuildAgent.Interactive.exe";
        public const string LANDEDEX_BUILD_AGENT_SERVICE_EXEC = "Landedex.BuildAgent.Service.exe";
        public const string LANDEDEX_BUILD_AGENT_CORE_EXEC_WIN = "landedex-build-agent.exe";
        public const string LANDEDEX_BUILD_AGENT_CORE_EXEC_LINUX = "landedex-build-agent";
        public const string LANDEDEX_BUILD_AGENT_CORE_LIB = "landedex-build-agent.dll";

        /// <summary>
        /// Filled with the build ID, so build 42 gives the folder name "av-build-42".
        /// </summary>
        public const string BUILD_BIN_VOLUME_NAME_TEMPLATE = "av-build-{0}";

        /// <summary>
        /// Looks for agents in this order: the interactive exe (only when startInteractiveProcess
        /// is true), the service exe, the platform's self-contained core binary, then the core dll
        /// run through dotnet. It throws if none of them exists. The returned task is already
        /// complete and holds the new process ID; the agent is not awaited.
        /// </summary>
        public static Task<int> Provision(string workerId, string landedexUrl, bool startInteractiveProcess, string buildAgentDirectory, 
            string projectBuildsDirectory, bool doNotDeleteBuildFolderOnFinish, string buildBinPath)
        {
            var agentFilePath = Path.Combine(buildAgentDirectory, LANDEDEX_BUILD_AGENT_INTERACTIVE_EXEC);
            var agentArgs = workerId;
            bool dotnetCore = false;

            // Falls through to the next candidate either when interactive mode was not asked for
            // or when its exe is missing.
            if (!startInteractiveProcess || !File.Exists(agentFilePath))
            {
                agentFilePath = Path.Combine(buildAgentDirectory, LANDEDEX_BUILD_AGENT_SERVICE_EXEC);

                if (!File.Exists(agentFilePath))
                {
                    agentFilePath = Path.Combine(buildAgentDirectory, RuntimeInfo.IsWindows ? LANDEDEX_BUILD_AGENT_CORE_EXEC_WIN : LANDEDEX_BUILD_AGENT_CORE_EXEC_LINUX);

                    if (!File.Exists(agentFilePath))
                    {
                        agentFilePath = Path.Combine(buildAgentDirectory, LANDEDEX_BUILD_AGENT_CORE_LIB);

                        if (!File.Exists(agentFilePath))
                        {
                            throw new Exception("Build agent executable was not found");
                        }

                        // The dll path is quoted so that a directory with spaces still reaches
                        // dotnet as one argument. The worker ID is not passed here because core
                        // agents read it from LANDEDEX_WORKER_ID.
                        agentArgs = '"' + agentFilePath + '"';
                        agentFilePath = "dotnet";
                        dotnetCore = true;
                    }
                    else
                    {
                        // A self-contained agent receives no command-line arguments; like the dll
                        // case it reads the worker ID and settings from LANDEDEX_* environment
                        // variables.
                        agentArgs = null;
                        dotnetCore = true;
                    }
                }
            }

            // Off Windows a .NET Framework agent runs under Mono, as "mono <exe> <workerId>".
            if (!dotnetCore && !RuntimeInfo.IsWindows)
            {
                // The exe path becomes Mono's first argument, quoted for spaces, and the worker ID
                // follows it, e.g. "mono \"/opt/agent/Landedex.BuildAgent.Service.exe\" w1".
                agentArgs = '"' + agentFilePath + "\" " + workerId;
                agentFilePath = "mono";
            }
            
            Trace.TraceInformation("Build agent executable: {0}", agentFilePath);
            Trace.TraceInformation("Build agent args: {0}", agentArgs);
            Trace.TraceInformation("Worker ID: {0}", workerId);

            // UseShellExecute must stay false for the EnvironmentVariables set below to be applied
            // to the child process. The agent starts in the user's home directory rather than in
            // this process's working directory.
            var buildAgentProcess = new Process()
            {
                StartInfo = new ProcessStartInfo(agentFilePath, agentArgs)
                {
                    UseShellExecute = false,
                    WorkingDirectory = EnvironmentUtility.GetUserHomeDirectory()
                }
            };

            // The two agent families read different variable names: core agents take LANDEDEX_*
            // keys including worker ID and bin folder, while the .exe agents take
            // LANDEDEX_BUILD_AGENT_WORKER_PROCESS_* keys and get the worker ID as their argument.
            if (dotnetCore)
            {
                buildAgentProcess.StartInfo.EnvironmentVariables["LANDEDEX_ENVIRONMENT"] = "build-agent";
                buildAgentProcess.StartInfo.EnvironmentVariables["LANDEDEX_URL"] = landedexUrl;
                buildAgentProcess.StartInfo.EnvironmentVariables["LANDEDEX_WORKER_ID"] = workerId;

                buildAgentProcess.StartInfo.EnvironmentVariables["LANDEDEX_BUILD_AGENT_MODE"] = "Process";
                buildAgentProcess.StartInfo.EnvironmentVariables["LANDEDEX_BUILD_AGENT_PROJECTS_BUILDS_PATH"] = projectBuildsDirectory;
                // bool.ToString yields "True" or "False", so the agent must parse those
                // capitalised forms.
                buildAgentProcess.StartInfo.EnvironmentVariables["LANDEDEX_BUILD_AGENT_DONT_DELETE_BUILD_FOLDER"] = doNotDeleteBuildFolderOnFinish.ToString();
                buildAgentProcess.StartInfo.EnvironmentVariables["LANDEDEX_BUILD_BIN_FOLDER"] = buildBinPath;
            }
            else
            {
                buildAgentProcess.StartInfo.EnvironmentVariables["LANDEDEX_BUILD_AGENT_WORKER_PROCESS_Mode"] = "Process";
                buildAgentProcess.StartInfo.EnvironmentVariables["LANDEDEX_BUILD_AGENT_WORKER_PROCESS_LandeDexUrl"] = landedexUrl;
                buildAgentProcess.StartInfo.EnvironmentVariables["LANDEDEX_BUILD_AGENT_WORKER_PROCESS_ProjectBuildsDirectory"] = projectBuildsDirectory;
                buildAgentProcess.StartInfo.EnvironmentVariables["LANDEDEX_BUILD_AGENT_WORKER_PROCESS_DoNotDeleteBuildFolderOnFinish"] = doNotDeleteBuildFolderOnFinish.ToString();
            }

            // Start throws if the chosen file cannot be launched. The Process object is not
            // disposed or waited on here, so the agent keeps running after Provision returns.
            buildAgentProcess.Start();
            return Task.FromResult(buildAgentProcess.Id);
        }

        /// <summary>
        /// Kills the whole tree so child build processes started by the agent end with it. Kill
        /// errors are only logged; a process that has already ended is left as it is.
        /// </summary>
        public static Task Decommission(ILogger logger, string workerId, int processId)
        {
            // Stays null when the ID no longer refers to a running process, which turns
            // decommissioning an already-gone worker into a no-op.
            Process workerProcess = null;
            try
            {
                workerProcess = Process.GetProcessById(processId);
            }
            catch (ArgumentException)
            {
                // no process with that ID is running any more
            }

            // A using block on a null reference is allowed and simply skips Dispose, so the handle
            // is released only when a process was found.
            using (workerProcess)
            {
                // HasExited guards against killing a process that ended between the lookup and
                // this check.
                if (workerProcess != null && !workerProcess.HasExited)
                {
                    try
                    {
                        logger.LogInformation("ProcessWorker.Decommission - Killing worker process {0} with process ID {1}", workerId, processId);
                        workerProcess.KillTree();
                    }
                    catch (Exception exception)
                    {
                        logger.LogWarning("ProcessWorker.KillWorkerProcess - Error killing worker process {0}: {1}", processId, exception.Message);
                    }
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Idempotent: an existing folder is reused and its path is returned unchanged. Any failure
        /// is logged and then rethrown, so callers still see the exception.
        /// </summary>
        public static string CreateBuildBinFolder(ILogger logger, int buildId)
        {
            var buildBinPath = GetBuildBinFolderPath(buildId);

            try
            {
                if (!Directory.Exists(buildBinPath))
                {
                    logger.LogInformation("Create build 'bin' directory: {0}", buildBinPath);

                    Directory.CreateDirectory(buildBinPath);
                }

                return buildBinPath;
            }
            catch (Exception exception)
            {
                logger.LogError("Error creating build folder {0}: {1}", buildBinPath, exception.Message);
                throw;
            }
        }

        /// <summary>
        /// Does nothing when the folder does not exist. Off Windows the removal goes through
        /// FileSystemUtility.Rm and is cancelled after 10 seconds; on Windows it uses
        /// DeleteDirectoryReliable instead. Errors are logged and rethrown.
        /// </summary>
        public static async Task DeleteBuildBinFolder(ILogger logger, int buildId)
        {
            var buildBinPath = GetBuildBinFolderPath(buildId);

            try
            {
                if (Directory.Exists(buildBinPath))
                {
                    logger.LogInformation("Deleting build 'bin' directory: {0}", buildBinPath);

                    if (!RuntimeInfo.IsWindows)
                    {
                        var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                        await FileSystemUtility.Rm(buildBinPath, cts.Token);
                    }
                    else
                    {
                        FileSystemUtility.DeleteDirectoryReliable(buildBinPath);
                    }
                }
            }
            catch (Exception exception)
            {
                logger.LogError("Error deleting build folder {0}: {1}", buildBinPath, exception.Message);
                throw;
            }
        }

        public static string GetBuildBinFolderPath(int buildId)
        {
            // Combines the temp directory with the template, so build ID 7 maps to
            // "<temp>/av-build-7" on every call.
            return Path.Combine(EnvironmentUtility.GetTempDirectory(), string.Format(BUILD_BIN_VOLUME_NAME_TEMPLATE, buildId));
        }
    }
}
