using System;
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    /// <summary>
    /// Update newsletter request.
    /// </summary>
    public class UpdateNewsletterRequest
    {
        /// <summary>
        /// Gets or sets the newsletter identifier.
        /// </summary>
        /// <value>
        /// The newsletter identifier.
        /// </value>
        [Required]
        public int NewsletterId { get; set; }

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

        /// <summary>
        /// Gets or sets the date and time of the newsletter creation.
        /// </summary>
        /// <value>
        /// The date and time of the newsletter creation.
        /// </value>
        [Required]
        public DateTime CreatedDate { get; set; }
    }
}
