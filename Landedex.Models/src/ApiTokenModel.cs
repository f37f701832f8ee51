/*
 * Pairs an API token string with the time it was generated.
 */
using System;

namespace Landedex.Models
{
    public class ApiTokenModel
    {
        public string Token { get; set; }
        public DateTimeOffset Generated { get; set; }
    }
}
