/*
 * Describes one stored object by file name, size and string metadata.
 */
using System.Collections.Generic;

namespace Landedex.Models
{
    public class CloudStorageObject
    {
        public string FileName { get; set; }
        public long Size { get; set; }
        public Dictionary<string, string> Metadata { get; set; }
    }
}
