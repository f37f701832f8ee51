/*
 * Input for starting a build; data annotation checks reject it if AccountName or ProjectSlug is
 * null, empty or only whitespace.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class StartBuildRequest
    {
        [Required]
        public string AccountName { get; set; }

        [Required]
        public string ProjectSlug { get; set; }

        public string Branch { get; set; }

		public string PullRequestId { get; set; }

		public string CommitId { get; set; }

		/// <summary>
		/// A public field, not a property, and it starts as an empty dictionary, so it is never
		/// null unless reassigned.
		/// </summary>
		public Dictionary<string, string> EnvironmentVariables = new Dictionary<string, string>();
    }
}
