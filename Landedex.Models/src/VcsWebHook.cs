/*
 * Base webhook record holding a string id and URL, extended by VsoWebHook.
 */
namespace Landedex.Models
{
    public class VcsWebHook
    {
        public string Id { get; set; }
        public string Url { get; set; }
    }
}
