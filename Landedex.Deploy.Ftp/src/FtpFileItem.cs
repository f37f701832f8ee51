namespace Landedex.Deploy.Ftp
{
    /// <summary>
    /// One entry of a Unix-style directory listing.
    /// </summary>
    public class FtpFileItem
    {
        public bool IsDirectory { get; set; }
        public string[] Permissions { get; set; }
        public long FileSize { get; set; }
        public string LastModifiedDate { get; set; }
        public string LastModifiedTime { get; set; }
        public string FileName { get; set; }
    }
}
