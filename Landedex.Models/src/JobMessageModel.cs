using System;

namespace Landedex.Models
{
    /// <summary>
    /// Job message.
    /// </summary>
    public class JobMessageModel
    {
        /// <summary>
        /// Gets or sets the category.
        /// </summary>
        /// <value>
        /// The category.
        /// </value>
        public string Category { get; set; }

        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        /// <value>
        /// The message.
        /// </value>
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the details.
        /// </summary>
        /// <value>
        /// The details.
        /// </value>
        public string Details { get; set; }

        /// <summary>
        /// Gets the UTC date and time the message was created.
        /// </summary>
        /// <value>
        /// The created date and time.
        /// </value>
        public DateTimeOffset Created { get; set; }
    }
}
