/*
 * Job data flattened for notification templates: Started, Finished and Duration arrive as
 * preformatted strings, and Passed and Failed are separate flags, so a template can print them
 * without formatting.
 */
using System.Collections.Generic;

namespace Landedex.Models
{
    public class BuildJobNotificationTemplateData
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool Passed { get; set; }
        public bool Failed { get; set; }
        public string Status { get; set; }
        public string Started { get; set; }
        public string Finished { get; set; }
        public string Duration { get; set; }
        public IList<JobMessageModel> Messages { get; set; }
        /// <summary>
        /// Stored apart from the Messages list, so these totals need not match its length.
        /// </summary>
        public int MessagesTotal { get; set; }
        public int MessagesError { get; set; }
        public IList<BuildJobCompilationMessageModel> CompilationMessages { get; set; }
        public IList<NotificationArtifactModel> Artifacts { get; set; }
    }
}
