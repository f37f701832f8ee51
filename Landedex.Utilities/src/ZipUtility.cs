using System.IO.Compression;

namespace Landedex
{
    public static class ZipUtility
    {
        /// <summary>
        /// Extracts the whole archive into <paramref name="targetDirectory"/>, creating it if needed.
        /// </summary>
        public static void UnzipDirectory(string zipPath, string targetDirectory)
        {
            ZipFile.ExtractToDirectory(zipPath, targetDirectory);
        }
    }
}
