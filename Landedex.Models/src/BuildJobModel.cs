/*
 * Full record of one build job: identity, OS type, matrix values, configuration, message, test and
 * artifact counters, status and timestamps.
 */
using System;
using System.Collections.Generic;

namespace Landedex.Models
{
    public class BuildJobModel
    {
        public string JobId { get; set; }
        public string Name { get; set; }

        public string OsType { get; set; }

        public IList<BuildMatrixColumnModel> MatrixColumns { get; set; }

        /// <summary>
        /// Defaults to false when not set.
        /// </summary>
        public bool AllowFailure { get; set; }

        public BuildConfigurationModel Configuration { get; set; }

        /// <summary>
        /// Every counter is nullable, so a count that was never filled in stays distinct from a
        /// real zero.
        /// </summary>
        public int? MessagesCount { get; set; }

        public int? CompilationMessagesCount { get; set; }
        public int? CompilationErrorsCount { get; set; }
        public int? CompilationWarningsCount { get; set; }

        public int? TestsCount { get; set; }
        public int? PassedTestsCount { get; set; }
        public int? FailedTestsCount { get; set; }

        public int? ArtifactsCount { get; set; }

        /// <summary>
        /// A free string; BuildStatus holds the known values and compares them ignoring case.
        /// </summary>
        public string Status { get; set; }

        public DateTimeOffset? Started { get; set; }
        public DateTimeOffset? Finished { get; set; }
        public DateTimeOffset? Created { get; set; }
        public DateTimeOffset? Updated { get; set; }
    }
}
