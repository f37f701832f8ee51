/*
 * Holds a newsletter's subject and body; CreatedDate is a DateTime with no offset, unlike the
 * other timestamps.
 */
using System;

namespace Landedex.Entities
{
    public class Newsletter
    {
        public int NewsletterId { get; set; }

        public string Subject { get; set; }

        public string Body { get; set; }
        public DateTime CreatedDate { get; set; }
    }
}
