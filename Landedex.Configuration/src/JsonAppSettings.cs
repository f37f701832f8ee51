/*
 * Adds JSON settings files to a configuration builder: a base and an environment-specific file
 * beside the executing assembly, then, when both app names are given, the same pair from a per-OS
 * machine directory. Sources added later override earlier ones, so machine-directory values win.
 * Each file is optional and reloads on change.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Configuration;

namespace Landedex.Configuration;

public static class JsonAppSettings
{
    public static IConfigurationBuilder ConfigureJsonSettings(
        this IConfigurationBuilder configurationBuilder,
        string environmentName,
        string? windowsAppName,
        string? linuxAppName)
    {
        var appDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;

        configurationBuilder
            .AddJsonFile(Path.Combine(appDirectory, "appsettings.json"), optional: true, reloadOnChange: true)
            .AddJsonFile(Path.Combine(appDirectory, $"appsettings.{environmentName?.ToLowerInvariant()}.json"), optional: true, reloadOnChange: true);

        // Both names are required even though each OS uses only one of them.
        if (windowsAppName != null && linuxAppName != null)
        {
            string? appDataDirectory = null;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                appDataDirectory = Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA")!, "LandeDex", windowsAppName);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                appDataDirectory = Path.Combine("/etc/opt/landedex", linuxAppName);
            }
            else
            {
                // Any OS other than Windows or Linux, such as macOS, lands here and uses the Linux
                // name.
                appDataDirectory = Path.Combine("/usr/local/etc/opt/landedex", linuxAppName);
            }

            configurationBuilder
                .AddJsonFile(Path.Combine(appDataDirectory, "appsettings.json"), optional: true, reloadOnChange: true)
                .AddJsonFile(Path.Combine(appDataDirectory, $"appsettings.{environmentName?.ToLowerInvariant()}.json"), optional: true, reloadOnChange: true);
        }

        return configurationBuilder;
    }
}
