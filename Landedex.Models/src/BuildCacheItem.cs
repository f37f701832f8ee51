/*
 * Describes one cached file or directory by JobNameHash and PathHash, its size, original path,
 * platform and the URLs to get or delete it.
 */
namespace Landedex.Models
{
    public class BuildCacheItem
    {
        public string JobNameHash { get; set; }

        public string PathHash { get; set; }

        public long Size { get; set; }

        /// <summary>
        /// Crc32 is held as a string, not a numeric value.
        /// </summary>
        public string Crc32 { get; set; }

        public string OriginalPath { get; set; }

        public bool IsDirectory { get; set; }

        public string GetUrl { get; set; }

        public string DeleteUrl { get; set; }

        public string Platform { get; set; }
    }
}
