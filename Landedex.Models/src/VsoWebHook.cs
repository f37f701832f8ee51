/*
 * Adds a WebhookId string beside the id and URL inherited from VcsWebHook.
 */
namespace Landedex.Models
{
    public class VsoWebHook : VcsWebHook
    {
        public string WebhookId { get; set; }
    }
}
