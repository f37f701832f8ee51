/*
 * Defines one compilation diagnostic and the event payload that pairs it with a job ID. The
 * diagnostic holds a category, text, an optional source position and the project it came from.
 */
using System;

namespace Landedex.BuildAgent.Models
{
    public class BuildJobCompilationMessageAddedEventArgs
    {
        public string JobId { get; set; }
        public BuildJobCompilationMessageModel Message { get; set; }
    }

    public class BuildJobCompilationMessageModel
    {
        public string Category { get; set; }
        public string Message { get; set; }
        public string Details { get; set; }
        public string FileName { get; set; }
        /// <summary>
        /// Line and Column are nullable, so a message can carry no source position.
        /// </summary>
        public int? Line { get; set; }
        public int? Column { get; set; }
        public string ProjectName { get; set; }
        public string ProjectFileName { get; set; }
        public DateTimeOffset Created { get; set; }
    }
}
