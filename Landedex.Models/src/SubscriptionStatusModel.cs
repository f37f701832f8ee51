/*
 * Whether the user is subscribed to the named list.
 */
namespace Landedex.Models
{
    public class SubscriptionStatusModel
    {
        public string ListName { get; set; }
        public bool Subscribed { get; set; }
    }
}
