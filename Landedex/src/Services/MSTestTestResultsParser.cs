/*
 * Turns a .trx document into test models, one per UnitTestResult. It first maps each UnitTest id
 * to its storage attribute, then joins every result to that map through its testId to find the
 * file name. Outcomes are mapped from the trx outcome strings, and durations from TimeSpan text.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace Landedex.Services
{
    /// <summary>
    /// Visual Studio test results (.trx): UnitTestResult elements under Results, with the test's
    /// assembly in the matching TestDefinitions/UnitTest storage.
    /// </summary>
    public class MSTestTestResultsParser : TestResultsParserBase
    {
        public MSTestTestResultsParser(IBuildJobService buildJobService, IBuildJobEvents buildJobEvents)
            : base(buildJobService, buildJobEvents)
        {
        }

        public override BuildJobTestModel[] ParseTestResultsXml(XDocument document)
        {
            // Every element is looked up in the root's namespace, so unqualified names would not
            // match a namespaced trx file.
            XNamespace ns = document.Root.Name.Namespace;
            // Two UnitTest elements with the same id, or one with no id, make ToDictionary throw.
            var storages = document.Descendants(ns + "UnitTest").ToDictionary(t => (string)t.Attribute("id"), t => (string)t.Attribute("storage"));

            return document.Descendants(ns + "UnitTestResult").Select(result =>
            {
                var output = result.Element(ns + "Output");
                var error = output?.Element(ns + "ErrorInfo");
                // A missing testId is looked up as "", which finds nothing and leaves storage
                // null.
                storages.TryGetValue((string)result.Attribute("testId") ?? "", out string storage);
                TimeSpan duration;

                return new BuildJobTestModel
                {
                    Name = (string)result.Attribute("testName"),
                    FileName = FileNameOf(storage),
                    Framework = "MSTest",
                    Created = DateTimeOffset.UtcNow,
                    Outcome = GetOutcome((string)result.Attribute("outcome")),
                    Duration = TimeSpan.TryParse((string)result.Attribute("duration"), out duration) ? (long)duration.TotalMilliseconds : (long?)null,
                    ErrorMessage = (string)error?.Element(ns + "Message"),
                    ErrorStackTrace = (string)error?.Element(ns + "StackTrace"),
                    StdOut = (string)output?.Element(ns + "StdOut"),
                    StdErr = (string)output?.Element(ns + "StdErr")
                };
            }).ToArray();
        }

        /// <summary>
        /// Error, Timeout and Aborted count as failures; NotExecuted maps to Ignored, and any
        /// unknown or missing value maps to None.
        /// </summary>
        private static string GetOutcome(string outcome)
        {
            switch (outcome)
            {
                case "Passed": return TestOutcome.Passed;
                case "Failed":
                case "Error":
                case "Timeout":
                case "Aborted": return TestOutcome.Failed;
                case "NotExecuted": return TestOutcome.Ignored;
                case "Inconclusive": return TestOutcome.Inconclusive;
                default: return TestOutcome.None;
            }
        }
    }
}
