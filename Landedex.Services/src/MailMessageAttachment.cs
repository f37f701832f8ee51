/*
 * Pairs an attachment file name with its contents as a byte array.
 */
namespace Landedex.Services
{
    public class MailMessageAttachment
    {
        public string FileName { get; set; }
        public byte[] Contents { get; set; }
    }
}
