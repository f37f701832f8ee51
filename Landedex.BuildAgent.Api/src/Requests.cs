using System;

namespace Landedex.BuildAgent.Api
{
    public enum BuildMessageCategory
    {
        Information,
        Warning,
        Error
    }

    /// <summary>
    /// Sent camelized ("notFound"), the values of Landedex.Models.TestOutcome.
    /// </summary>
    public enum TestOutcome
    {
        Running,
        None,
        Passed,
        Failed,
        Ignored,
        Skipped,
        Inconclusive,
        NotFound
    }

    public enum UploadVerbosity
    {
        Normal,
        Minimal,
        Quiet,
        Verbose
    }

    /// <summary>
    /// POST api/build/messages
    /// </summary>
    public class AddBuildMessageRequest
    {
        public string Message { get; set; }
        public string Category { get; set; }
        public string Details { get; set; }
    }

    /// <summary>
    /// POST api/build/compilationmessages
    /// </summary>
    public class AddBuildCompilationMessageRequest : AddBuildMessageRequest
    {
        public string FileName { get; set; }
        public int? Line { get; set; }
        public int? Column { get; set; }
        public string ProjectName { get; set; }
        public string ProjectFileName { get; set; }
    }

    /// <summary>
    /// POST api/build/variables
    /// </summary>
    public class SetBuildVariableRequest
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// PUT api/build
    /// </summary>
    public class UpdateBuildDetailsRequest
    {
        public string Version { get; set; }
        public string Message { get; set; }
        public string CommitId { get; set; }
        public DateTimeOffset? Committed { get; set; }
        public string AuthorName { get; set; }
        public string AuthorEmail { get; set; }
        public string AuthorUsername { get; set; }
        public string CommitterName { get; set; }
        public string CommitterEmail { get; set; }
        public string CommitterUsername { get; set; }
    }

    /// <summary>
    /// POST api/tests (one) and api/tests/batch (an array).
    /// </summary>
    public class AddTestRequest
    {
        public string TestName { get; set; }
        public string TestFramework { get; set; }
        public string FileName { get; set; }
        public string Outcome { get; set; }
        public long? DurationMilliseconds { get; set; }
        public string ErrorMessage { get; set; }
        public string ErrorStackTrace { get; set; }
        public string StdOut { get; set; }
        public string StdErr { get; set; }
    }

    /// <summary>
    /// PUT api/tests (one) and api/tests/batch (an array).
    /// </summary>
    public class UpdateTestRequest : AddTestRequest
    {
    }

    /// <summary>
    /// POST api/artifacts; the agent answers with an AddArtifactResponse.
    /// </summary>
    public class AddArtifactRequest
    {
        public string Path { get; set; }
        public string FileName { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
    }

    public class AddArtifactResponse
    {
        public string UploadUrl { get; set; }
        public string StorageType { get; set; }
    }

    /// <summary>
    /// PUT api/artifacts, after a direct upload to cloud storage.
    /// </summary>
    public class UpdateArtifactRequest
    {
        public string FileName { get; set; }
        public long Size { get; set; }
    }
}
