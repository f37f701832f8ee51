/*
 * Request carrying only a RenamedFeedId string for the account's NuGet feed.
 */
namespace Landedex.Models
{
    public class UpdateAccountNuGetFeedRequest
    {
        public string RenamedFeedId { get; set; }
    }
}
