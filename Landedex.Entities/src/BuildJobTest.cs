/*
 * Records one test result from a build job: its name, file, framework, outcome, duration, error
 * details and captured output.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class BuildJobTest
    {
        public int BuildJobTestId { get; set; }

        [ForeignKey("BuildJob"), StringLength(128)]
        public string BuildJobId { get; set; }

        public virtual BuildJob BuildJob { get; set; }

        public string Name { get; set; }

        public string FileName { get; set; }

        public string Framework { get; set; }

        /// <summary>
        /// Outcome is free text, and no set of values is enforced here.
        /// </summary>
        public string Outcome { get; set; }

        /// <summary>
        /// Nullable, so a result can be saved without a duration, and this class does not fix its
        /// unit.
        /// </summary>
        public long? Duration { get; set; }

        public string ErrorMessage { get; set; }

        public string ErrorStackTrace { get; set; }

        /// <summary>
        /// StdOut and StdErr have no length limit.
        /// </summary>
        public string StdOut { get; set; }

        public string StdErr { get; set; }

        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? Updated { get; set; }
    }
}
