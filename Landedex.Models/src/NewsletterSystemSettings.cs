/*
 * Names a test mailing list and three topic mailing lists, plus the sender address and template
 * for newsletters.
 */
namespace Landedex.Models
{
    public class NewsletterSystemSettings
    {
        public string TestMailingList { get; set; }
        public string CompanyNewsMailingList { get; set; }
        public string TechnicalUpdatesMailingList { get; set; }
        public string ServerUpdatesMailingList { get; set; }
        public string SenderEmail { get; set; }
        public string Template { get; set; }
    }
}
