using System.Collections.Generic;

namespace Landedex.Models
{
    /// <summary>
    /// Job messages container.
    /// </summary>
    public class JobMessagesModel
    {
        /// <summary>
        /// Gets or sets the messages from job's log. Sorted by created date and time in descending order.
        /// </summary>
        /// <value>
        /// The messages.
        /// </value>
        public IList<JobMessageModel> List { get; set; }

        /// <summary>
        /// Gets or sets a total number of messages.
        /// </summary>
        /// <value>
        /// The total number of messages.
        /// </value>
        public int Total { get; set; }

        /// <summary>
        /// Gets or sets a number of messages with category <c>error</c>.
        /// </summary>
        /// <value>
        /// The errors number of messages with category <c>error</c>.
        /// </value>
        public int Errors { get; set; }
    }
}
