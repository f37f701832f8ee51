using Landedex.Models;
using Landedex.RemoteConsole;

namespace Landedex.Services;

/// <summary>
/// Signals sent to the build job actor; each call is addressed by a job id or a worker name.
/// </summary>
public interface IBuildJobEvents
{
    /// <summary> Send "start build job" signal to BuildJobActor.
    /// Actor will check if it is connected to the required build worker
    /// and if so then will send StartBuild message,
    /// otherwise the ClusterException will be thrown.
    /// </summary>
    /// <returns>Task</returns>
    Task StartBuild(string workerName, BuildJobContextModel buildContext);

    /// Send "ping" signal to BuildJobActor.
    /// Actor will check if it is connected to the required build worker
    /// and if so then will send PingBuild message,
    /// otherwise the ClusterException will be thrown.
    /// <returns>Task</returns>
    Task PingWorker(string workerName);

    /// <summary>Send MessageAdded signal to BuildJobActor</summary>
    /// <returns>Task</returns>
    Task MessageAdded(string jobId, BuildJobMessageAddedEventArgs args);

    /// <summary>Send CompilationMessageAdded signal to BuildJobActor</summary>
    /// <returns>Task</returns>
    Task CompilationMessageAdded(string jobId, BuildJobCompilationMessageAddedEventArgs args);

    /// <summary>Send TestsAdded signal to BuildJobActor</summary>
    /// <returns>Task</returns>
    Task TestsAdded(string jobId, BuildJobTestEventArgs args);

    /// <summary>Send TestsUpdated signal to BuildJobActor</summary>
    /// <returns>Task</returns>
    Task TestsUpdated(string jobId, BuildJobTestEventArgs args);

    /// <summary>Send ArtifactAdded signal to BuildJobActor</summary>
    /// <returns>Task</returns>
    Task ArtifactAdded(string jobId, BuildJobArtifactAddedEventArgs args);
    /// <summary>
    /// Log events arrive as an untyped batch; the job service receives them as serialized strings
    /// through PushLogEventsBatch.
    /// </summary>
    Task LogEventsBatch(string jobId, object[] logEvents);
    /// <summary>
    /// Preferred console output signal; the deployment job events keep ConsoleWrite and
    /// ConsoleWriteLine only as obsolete members.
    /// </summary>
    Task BuildJobConsoleWrite(string jobId, JobWriteConsoleEventArgs args);
}
