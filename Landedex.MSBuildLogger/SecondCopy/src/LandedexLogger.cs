/*
 * Forwards MSBuild errors and warnings to RestBuildServices.AddCompilationMessage, tagged with the
 * name and file of the project that raised them. ProjectStarted events record each project's
 * details under its ProjectContextId in a shared dictionary. Later error and warning events look
 * that id up, so a message from an unrecorded project is sent with null project fields. Initialize
 * must run first to subscribe the handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using Landedex.BuildAgent.Api;

namespace Landedex.MSBuildLogger
{
	public class LandedexLogger : Logger
	{
		private string outputPath;
		/// <summary>
		/// Guards the projects dictionary, which the started handler writes and
		/// SendCompilationMessage reads.
		/// </summary>
		private object _lock = new object();
		private Dictionary<int, ProjectDetails> projects = new Dictionary<int, ProjectDetails>();

		public LandedexLogger()
			: base()
		{
		}

		public override void Initialize(IEventSource eventSource)
		{
			this.outputPath = this.Parameters;
			eventSource.ProjectStarted += new ProjectStartedEventHandler(this.eventSource_ProjectStartedHandler);
			eventSource.ProjectFinished += new ProjectFinishedEventHandler(this.eventSource_ProjectFinishedHandler);
			eventSource.ErrorRaised += new BuildErrorEventHandler(this.eventSource_ErrorRaised);
			eventSource.WarningRaised += new BuildWarningEventHandler(this.eventSource_WarningRaised);
		}

		private void eventSource_ProjectStartedHandler(object sender, ProjectStartedEventArgs e)
		{
			var project = new ProjectDetails
				              {
					              FileName = e.ProjectFile
				              };
			if (e.Properties != null)
			{
				foreach (System.Collections.DictionaryEntry entry in e.Properties)
				{
					// Only the ProjectName property is read, matched case-insensitively; if
					// several entries match, the last one wins.
					if (entry.Key.ToString().Equals("ProjectName", StringComparison.InvariantCultureIgnoreCase))
					{
						project.Name = entry.Value.ToString();
					}
				}
			}
			// Falls back to the file name without extension, so src\App.csproj gives App.
			if (project.Name == null)
			{
				project.Name = Path.GetFileNameWithoutExtension(project.FileName);
			}
			lock (_lock)
			{
				// The indexer overwrites any earlier entry with the same context id instead of
				// throwing.
				projects[e.BuildEventContext.ProjectContextId] = project;
			}
		}

		private void eventSource_ProjectFinishedHandler(object sender, ProjectFinishedEventArgs e)
		{
		}

		private void eventSource_WarningRaised(object sender, BuildWarningEventArgs e)
		{
			SendCompilationMessage(BuildMessageCategory.Warning, e.Message, e.Code, e.File, e.LineNumber, e.ColumnNumber,
				e.BuildEventContext.ProjectContextId);
		}

		private void eventSource_ErrorRaised(object sender, BuildErrorEventArgs e)
		{
			SendCompilationMessage(BuildMessageCategory.Error, e.Message, e.Code, e.File, e.LineNumber, e.ColumnNumber,
				e.BuildEventContext.ProjectContextId);
		}

		private void SendCompilationMessage(BuildMessageCategory category, string message, string code, string file,
			int lineNumber, int columnNumber, int projectId)
		{
			// Project stays null when no entry exists for the id; the lock covers only the lookup,
			// and the REST call runs outside it.
			ProjectDetails project = null;
			lock (_lock)
			{
				if (projects.ContainsKey(projectId))
				{
					project = projects[projectId];
				}
			}
			int? lineNumberNullable = null;
			if (lineNumber > 0)
			{
				lineNumberNullable = lineNumber;
			}
			int? columnNumberNullable = null;
			if (columnNumber > 0)
			{
				columnNumberNullable = columnNumber;
			}
			RestBuildServices.AddCompilationMessage(message, category, code, file, lineNumberNullable, columnNumberNullable,
				project?.Name, project?.FileName);
		}
	}
}
