using System;

namespace Landedex.Models
{
    /// <summary>
    /// Newsletter
    /// </summary>
    public class NewsletterModel
    {
        /// <summary>
        /// Gets or sets the newsletter identifier.
        /// </summary>
        /// <value>
        /// The newsletter identifier.
        /// </value>
        public int NewsletterId { get; set; }

        /// <summary>
        /// Gets or sets the newsletter subject.
        /// </summary>
        /// <value>
        /// The subject.
        /// </value>
        public string Subject { get; set; }

        /// <summary>
        /// Gets or sets the newsletter body.
        /// </summary>
        /// <value>
        /// The newsletter body.
        /// </value>
        public string Body { get; set; }

        /// <summary>
        /// Gets or sets the HTML preview.
        /// </summary>
        /// <value>
        /// The HTML preview.
        /// </value>
        public string HtmlPreview { get; set; }

        /// <summary>
        /// Gets or sets the date and time of the newsletter creation.
        /// </summary>
        /// <value>
        /// The date and time of the newsletter creation.
        /// </value>
        public DateTime CreatedDate { get; set; }

        /// <summary>
        /// Gets or sets the author.
        /// </summary>
        /// <value>
        /// The author.
        /// </value>
        public UserModel Author { get; set; }
    }
}
