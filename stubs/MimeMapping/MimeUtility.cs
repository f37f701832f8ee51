// Stand-in for the MimeMapping package (MimeMapping.MimeUtility), which is not served here.
// The lookup is handed on to the MimeTypes package's map, which is built from the same mime-db list.
namespace MimeMapping
{
    public static class MimeUtility
    {
        /// <summary>
        /// Content type for the file name's extension; "application/octet-stream" when it is not known.
        /// </summary>
        public static string GetMimeMapping(string file)
        {
            return MimeTypes.GetMimeType(file);
        }
    }
}
