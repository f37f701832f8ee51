/*
 * One deployment message: category, text, details and creation time.
 */
using System;

namespace Landedex.Models
{
    public class DeploymentMessageModel
    {
        public string Category { get; set; }
        public string Message { get; set; }
        public string Details { get; set; }
        public DateTimeOffset Created { get; set; }
    }
}
