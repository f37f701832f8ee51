/*
 * Forwards MSBuild warnings and errors to the Landedex build service through
 * RestBuildServices.AddCompilationMessage. When a project starts, its display name and file path
 * are recorded under its project context id. Each later warning or error looks up that record by
 * the same id and sends the name and path along with the message. Unknown ids send no project
 * information.
 */
using System;
using System.Collections.Generic;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using Landedex.BuildAgent.Api;
using System.IO;


namespace Landedex.MSBuildLogger
{
    /// <summary>
    /// A custom logger for msbuild that will logs errors and warnings to LandeDex UI
    /// </summary>
    public class LandedexLogger : Logger
    {
        /// <summary>
        /// Path to the actual log file that the logger will be
        /// writing to.
        /// </summary>
        string outputPath;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public LandedexLogger()
            : base()
        {
        }

        /// <summary>
        /// Guards the projects dictionary, which the project-start handler writes and
        /// SendCompilationMessage reads.
        /// </summary>
        object _lock = new object();

        /// <summary>
        /// Keyed by BuildEventContext.ProjectContextId, so messages can be matched to the project
        /// that raised them.
        /// </summary>
        Dictionary<int, ProjectDetails> projects = new Dictionary<int, ProjectDetails>();

        /// <summary>
        /// Initialize is guaranteed to be called by MSBuild at the start of the build
        /// before any events are raised.
        /// </summary>
        public override void Initialize(IEventSource eventSource)
        {
            // Get the output directory path to use.
            outputPath = Parameters;

            // These subscriptions have to be in place before events are raised, which is why they
            // are made in Initialize.
            eventSource.ProjectStarted += eventSource_ProjectStartedHandler;
            eventSource.ProjectFinished += eventSource_ProjectFinishedHandler;
            eventSource.ErrorRaised += eventSource_ErrorRaised;
            eventSource.WarningRaised += eventSource_WarningRaised;
        }

        private void eventSource_ProjectStartedHandler(object sender, ProjectStartedEventArgs e)
        {
            var details = new ProjectDetails
            {
                FileName = e.ProjectFile,
            };

            if (e.Properties != null)
            {
                foreach (System.Collections.DictionaryEntry property in e.Properties)
                {
                    // The key is compared without regard to case, and if more than one entry
                    // matches, the last one wins.
                    if (property.Key.ToString().Equals("ProjectName", StringComparison.InvariantCultureIgnoreCase))
                    {
                        details.Name = property.Value.ToString();
                    }
                }
            }

            if (details.Name == null)
            {
                details.Name = Path.GetFileNameWithoutExtension(details.FileName);
            }

            lock (_lock)
            {
                // The indexer overwrites an existing entry for the same id instead of throwing, as
                // Add would.
                projects[e.BuildEventContext.ProjectContextId] = details;
            }
        }

        private void eventSource_ProjectFinishedHandler(object sender, ProjectFinishedEventArgs e)
        {
        }

        private void eventSource_WarningRaised(object sender, Microsoft.Build.Framework.BuildWarningEventArgs e)
        {
            // Warnings and errors take the same path and differ only in their category.
            this.SendCompilationMessage(BuildMessageCategory.Warning, e.Message, e.Code, e.File, e.LineNumber, e.ColumnNumber, e.BuildEventContext.ProjectContextId);
        }

        private void eventSource_ErrorRaised(object sender, Microsoft.Build.Framework.BuildErrorEventArgs e)
        {
            this.SendCompilationMessage(BuildMessageCategory.Error, e.Message, e.Code, e.File, e.LineNumber, e.ColumnNumber, e.BuildEventContext.ProjectContextId);
        }

        private void SendCompilationMessage(BuildMessageCategory category, string message, string code, string file, int lineNumber, int columnNumber, int projectId)
        {
            ProjectDetails details = null;

            lock (_lock)
            {
                // Stays null when no project-start event was recorded for the id, and the service
                // then gets null name and file.
                if (projects.ContainsKey(projectId))
                {
                    details = projects[projectId];
                }
            }

            int? line = null;
            if (lineNumber > 0)
            {
                line = lineNumber;
            }

            int? column = null;
            if (columnNumber > 0)
            {
                column = columnNumber;
            }

            RestBuildServices.AddCompilationMessage(message,
            category,
            code,
            file,
            line,
            column,
            details?.Name,
            details?.FileName);
        }
    }

    /// <summary>
    /// Holds the name and file path of a project, recorded when the project starts and read when
    /// its messages are sent.
    /// </summary>
    class ProjectDetails
    {
        public string Name { get; set; }
        public string FileName { get; set; }
    }
}
