/*
 * A user as a source control provider lists it; Id is text, not a number.
 */
using System;
using System.Collections.Generic;

namespace Landedex.Models
{
    public class VcsUser
    {
        public string Id { get; set; }
        public string Username { get; set; }
        public string FullName { get; set; }
        public string Email { get; set; }
        public DateTime Created { get; set; }
    }
}
