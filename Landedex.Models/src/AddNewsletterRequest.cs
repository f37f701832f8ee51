using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    /// <summary>
    /// Add newsletter request.
    /// </summary>
    public class AddNewsletterRequest
    {
        /// <summary>
        /// Gets or sets the newsletter subject.
        /// </summary>
        /// <value>
        /// The subject.
        /// </value>
        [Required]
        public string Subject { get; set; }

        /// <summary>
        /// Gets or sets the newsletter body.
        /// </summary>
        /// <value>
        /// The newsletter body.
        /// </value>
        [Required]
        public string Body { get; set; }
    }
}
