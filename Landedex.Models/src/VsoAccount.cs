/*
 * Pairs a string account id with an account name for one account.
 */
namespace Landedex.Models
{
    public class VsoAccount
    {
        public string AccountId { get; set; }
        public string AccountName { get; set; }
    }
}
