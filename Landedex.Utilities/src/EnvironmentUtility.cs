using System;
using System.IO;
using System.Linq;

namespace Landedex
{
    /// <summary>
    /// Settings that an environment variable may tune; a missing or unparsable value gives the default.
    /// Also the machine's own folders and Linux release.
    /// </summary>
    public static class EnvironmentUtility
    {
        public static string GetTempDirectory()
        {
            return Path.GetTempPath();
        }

        public static string GetUserHomeDirectory()
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return string.IsNullOrEmpty(home) ? Environment.GetEnvironmentVariable("HOME") : home;
        }

        /// <summary>
        /// The folder the running program was started from.
        /// </summary>
        public static string GetApplicationDirectory()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// The release read from /etc/os-release (or /usr/lib/os-release); null when neither exists.
        /// </summary>
        public static LinuxRelease GetLinuxRelease()
        {
            var path = new[] { "/etc/os-release", "/usr/lib/os-release" }.FirstOrDefault(File.Exists);
            if (path == null)
            {
                return null;
            }

            var release = new LinuxRelease();
            foreach (var line in File.ReadAllLines(path))
            {
                var i = line.IndexOf('=');
                if (i > 0 && line.Substring(0, i).Trim() == "PRETTY_NAME")
                {
                    release.PrettyName = line.Substring(i + 1).Trim().Trim('"', '\'');
                }
            }
            return release;
        }

        public static int GetTweakEnvironmentVariable(string name, int defaultValue)
        {
            return int.TryParse(Environment.GetEnvironmentVariable(name), out int value) ? value : defaultValue;
        }

        public static string GetTweakEnvironmentVariable(string name, string defaultValue)
        {
            var value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }
    }

    public class LinuxRelease
    {
        /// <summary>
        /// The release's name for display, e.g. "Debian GNU/Linux 12 (bookworm)".
        /// </summary>
        public string PrettyName { get; set; }
    }
}
