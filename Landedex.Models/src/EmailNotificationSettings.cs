using System.Collections.Generic;

namespace Landedex.Models
{
    /// <summary>
    /// Email notification settings
    /// </summary>
    public partial class EmailNotificationSettings : NotificationSettings
    {
        /// <summary>
        /// Email subject template
        /// </summary>
        public string SubjectTemplate { get; set; }
    
        /// <summary>
        /// Email body template
        /// </summary>
        public string BodyTemplate { get; set; }
    
        /// <summary>
        /// List of email recipients
        /// </summary>
        public IList<StringValue> Recipients { get; set; }
    
        /// <summary>
        /// Comma delimited recipients
        /// </summary>
        public string RecipientsValue { get; set; }

        /// <summary>
        /// Recipients starts empty while RecipientsValue stays null. Nothing here keeps the list
        /// and the comma-delimited string in sync.
        /// </summary>
        public EmailNotificationSettings()
        {
            Recipients = new List<StringValue>();
        }
    }
}
