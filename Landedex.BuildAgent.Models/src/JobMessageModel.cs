/*
 * One job message with its category, text, details and creation time.
 */
using System;
using Newtonsoft.Json;

namespace Landedex.BuildAgent.Models
{
    public class JobMessageModel
    {
        public string Category { get; set; }
        public string Message { get; set; }
        public string Details { get; set; }
        public DateTimeOffset Created { get; set; }
    }
}
