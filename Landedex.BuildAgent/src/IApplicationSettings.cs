namespace Landedex.BuildAgent
{
    /// <summary>
    /// Read-only settings; IBuildContext carries its own settable LandeDexUrl and WorkerId.
    /// </summary>
    public interface IApplicationSettings
    {
        BuildAgentMode Mode { get; }
        string LandeDexUrl { get; }
        string WorkerId { get; }
        string ProjectBuildsDirectory { get; }
        bool DoNotDeleteBuildFolderOnFinish { get; }
    }
}
