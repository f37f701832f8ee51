using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Landedex
{
    public static class FileSystemUtility
    {
        public static long GetFileSize(string path)
        {
            return new FileInfo(path).Length;
        }

        public static bool IsRelativePath(string path)
        {
            return !Path.IsPathRooted(path);
        }

        /// <summary>
        /// Path of <paramref name="path"/> as seen from the folder <paramref name="basePath"/>.
        /// </summary>
        public static string GetRelativePath(string basePath, string path)
        {
            var baseUri = new Uri(Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
            var relative = Uri.UnescapeDataString(baseUri.MakeRelativeUri(new Uri(Path.GetFullPath(path))).ToString());
            return relative.Replace('/', Path.DirectorySeparatorChar);
        }

        public static string GetAbsolutePath(string basePath, string relativePath)
        {
            return Path.GetFullPath(Path.Combine(basePath, relativePath));
        }

        /// <summary>
        /// Deletes a folder tree, clearing read-only attributes first; on Windows long paths go through the \\?\ prefix.
        /// </summary>
        public static void LongPathDeleteDirectory(string path)
        {
            var root = new DirectoryInfo(Path.DirectorySeparatorChar == '\\' && !path.StartsWith(@"\\?\") ? @"\\?\" + Path.GetFullPath(path) : path);
            foreach (var info in root.GetFileSystemInfos("*", SearchOption.AllDirectories))
                info.Attributes = FileAttributes.Normal;
            root.Delete(true);
        }

        /// <summary>
        /// Deletes a folder tree, trying again up to five times half a second apart while files are
        /// still held open (e.g. by a process that is ending).
        /// </summary>
        public static void DeleteDirectoryReliable(string path)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    if (Directory.Exists(path))
                    {
                        LongPathDeleteDirectory(path);
                    }
                    return;
                }
                catch (Exception ex) when (attempt < 5 && (ex is IOException || ex is UnauthorizedAccessException))
                {
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// Removes a file or folder tree with "rm -rf". Cancelling kills rm and throws
        /// OperationCanceledException; a failing rm throws IOException with its error output.
        /// </summary>
        public static async Task Rm(string path, CancellationToken cancellationToken)
        {
            var startInfo = new ProcessStartInfo("rm", "-rf -- \"" + path.Replace("\"", "\\\"") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            using (var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true })
            {
                var exited = new TaskCompletionSource<bool>();
                process.Exited += (s, e) => exited.TrySetResult(true);
                process.Start();
                var error = process.StandardError.ReadToEndAsync();

                using (cancellationToken.Register(() => exited.TrySetCanceled()))
                {
                    try
                    {
                        await exited.Task.ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        try { process.Kill(); } catch (InvalidOperationException) { }
                        throw;
                    }
                }

                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new IOException(string.Format("rm -rf {0} failed ({1}): {2}", path, process.ExitCode, (await error.ConfigureAwait(false)).Trim()));
                }
            }
        }
    }
}
