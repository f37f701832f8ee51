/*
 * Holds one compiler message from a build job, with its category, text, details, source file,
 * optional position and project.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class BuildJobCompilationMessage
    {
        public int BuildJobCompilationMessageId { get; set; }

        /// <summary>
        /// The 128-character limit matches BuildJob.JobId.
        /// </summary>
        [ForeignKey("BuildJob"), StringLength(128)]
        public string BuildJobId { get; set; }

        public virtual BuildJob BuildJob { get; set; }

        public string Category { get; set; }

        public string Message { get; set; }

        public string Details { get; set; }
        
        public string FileName { get; set; }

        /// <summary>
        /// Line and Column are nullable for messages that carry no source position.
        /// </summary>
        public int? Line { get; set; }

        public int? Column { get; set; }

        public string ProjectName { get; set; }

        public string ProjectFileName { get; set; }

        public DateTimeOffset Created { get; set; }
    }
}
