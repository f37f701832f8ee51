/*
 * Sends deployment job messages and console output signals, keyed by job id.
 */
using Landedex.Models;
using Landedex.RemoteConsole;

namespace Landedex.Services;

public interface IDeploymentJobEvents
{
    /// <summary>Send MessageAdded signal to DeploymentJobActor</summary>
    Task MessageAdded(string jobId, DeploymentJobMessageAddedEventArgs args);

    /// <summary>
    /// The Obsolete attribute steers callers to DeploymentJobConsoleWrite, which takes a
    /// JobWriteConsoleEventArgs instead of text and integer colors.
    /// </summary>
    [Obsolete("Use DeploymentJobConsoleWrite")]
    Task ConsoleWriteLine(string jobId, string text, int? foregroundColor = null, int? backgroundColor = null);
    [Obsolete("Use DeploymentJobConsoleWrite")]
    Task ConsoleWrite(string jobId, string text, int? foregroundColor = null, int? backgroundColor = null);
    Task DeploymentJobConsoleWrite(string jobId, JobWriteConsoleEventArgs args);
}
