namespace Landedex.Services
{
    /// <summary>
    /// The PowerShell a build worker VM of a cloud runs at its start: it sets the build agent's
    /// registry settings (the cloud's mode, the server URL, the worker id) and restarts the agent.
    /// </summary>
    public static class BuildAgentStartupScript
    {
        public static string Get(string mode, string landeDexUrl, string workerId)
        {
            return "$key = 'HKLM:\\SOFTWARE\\Landedex\\Build Agent'\r\n" +
                "if (-not (Test-Path $key)) { New-Item $key -Force | Out-Null }\r\n" +
                $"Set-ItemProperty $key Mode '{mode}'\r\n" +
                $"Set-ItemProperty $key LandeDexUrl '{landeDexUrl?.Replace("'", "''")}'\r\n" +
                $"Set-ItemProperty $key WorkerId '{workerId}'\r\n" +
                "Restart-Service Landedex.BuildAgent\r\n";
        }
    }
}
