namespace Landedex.Services;

/// <summary>
/// Entry point of the build subsystem.
/// </summary>
public interface IBuildManager
{
    /// <summary> Starts Build Manager.
    /// Starts build maintenance jobs
    /// and loads build engines
    /// </summary>
    Task Start();
}
