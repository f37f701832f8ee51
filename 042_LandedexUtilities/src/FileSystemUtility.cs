using System;
using System.IO;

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
    }
}
