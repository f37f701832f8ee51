/*
 * Uploads deployment artifacts to a file server. It reads the connection settings, applies the
 * artifact filter, opens one client for the chosen protocol and streams each artifact into the
 * target folder under its bare file name. If no artifact matches, it warns and returns before any
 * connection is made. The folder is created before the first upload. The client is disposed once
 * all uploads finish or one of them throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Landedex.Deploy.Ftp
{
    /// <summary>
    /// Uploads the artifacts matching the optional "artifact" filter into "folder" on an FTP, FTPS or SFTP server.
    /// </summary>
    public class FtpDeploymentProvider : DeploymentProviderBase, IDeploymentProvider
    {
        public async Task Deploy(IDeploymentConsole console, IDeploymentContext context, IDictionary<string, string> providerSettings, CancellationToken cancellationToken)
        {
            var protocol = GetOptionalSetting(providerSettings, "protocol") ?? "ftp";
            var host = GetMandatorySetting(providerSettings, "host");
            var username = GetOptionalSetting(providerSettings, "username");
            var password = GetOptionalSetting(providerSettings, "password");
            // SanitizePath turns "/site//www/" into "site/www". An unset folder becomes "", so
            // uploads get no folder prefix.
            var folder = SanitizePath(GetOptionalSetting(providerSettings, "folder")) ?? "";
            // Passive mode stays on unless active_mode is "true" in any case; any other value, or
            // no value, keeps passive mode.
            var passiveMode = !"true".Equals(GetOptionalSetting(providerSettings, "active_mode"), StringComparison.OrdinalIgnoreCase);
            var debugMode = "true".Equals(GetOptionalSetting(providerSettings, "debug"), StringComparison.OrdinalIgnoreCase);

            var artifacts = FilterArtifacts(context.Artifacts, GetOptionalSetting(providerSettings, "artifact"));
            if (!artifacts.Any())
            {
                console.WriteLine("No artifacts were published. Make sure you have specified correct artifacts filter.", ConsoleColor.Black, ConsoleColor.Yellow);
                return;
            }

            using (var client = CreateClient(console, protocol, host, username, password, passiveMode, debugMode))
            {
                console.WriteLine($"Deploying to {client.ServerUri}/{folder}");
                await client.CreateDirectory(folder, cancellationToken);

                foreach (var artifact in artifacts)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Backslashes become slashes first, so "bin\app.zip" reduces to "app.zip" on
                    // any platform.
                    var fileName = Path.GetFileName(artifact.FileName.Replace('\\', '/'));
                    using (var stream = await GetArtifactSourceStream(artifact))
                    {
                        // With folder "site" the path is "site/app.zip". With an empty folder it
                        // is just "app.zip", with no leading slash.
                        await client.UploadFile(stream, folder == "" ? fileName : folder + "/" + fileName, cancellationToken);
                    }
                }
            }
        }

        private static IFtpClient CreateClient(IDeploymentConsole console, string protocol, string host, string username, string password, bool passiveMode, bool debugMode)
        {
            // Lower-casing lets "FTPS" or "Sftp" match. Only the ftps client receives the debug
            // flag.
            switch (protocol.ToLowerInvariant())
            {
                case "ftp":
                    return new FtpClient(console, host, username, password, passiveMode, false);
                case "ftps":
                    return new FtpClient2(console, host, username, password, passiveMode, true, debugMode);
                case "sftp":
                    return new SFtpClient(console, host, username, password);
                default:
                    throw new Exception($"Unknown protocol \"{protocol}\"; use ftp, ftps or sftp.");
            }
        }
    }
}
