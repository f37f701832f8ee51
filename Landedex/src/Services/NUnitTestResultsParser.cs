/*
 * Turns an NUnit 2.x result document into one BuildJobTestModel per test-case element, wherever
 * the element is nested. The name, assembly, outcome, time and failure details come from the
 * case's attributes and child elements; no output text is read.
 */
using System.Linq;
using System.Xml.Linq;

namespace Landedex.Services
{
    /// <summary>
    /// NUnit 2.x XML (test-results): test-case elements nested in test-suites, the assembly being
    /// the test-suite of type "Assembly".
    /// </summary>
    public class NUnitTestResultsParser : TestResultsParserBase
    {
        public NUnitTestResultsParser(IBuildJobService buildJobService, IBuildJobEvents buildJobEvents)
            : base(buildJobService, buildJobEvents)
        {
        }

        public override BuildJobTestModel[] ParseTestResultsXml(XDocument document)
        {
            // Unlike the NUnit 3 format, the name comes only from the name attribute and the
            // duration from "time". The assembly is still the nearest enclosing test-suite of type
            // "Assembly".
            return document.Descendants("test-case").Select(test =>
            {
                // The message is taken from failure, or from reason when there is no failure. The
                // stack trace is read only from failure.
                var failure = test.Element("failure");

                return new BuildJobTestModel
                {
                    Name = (string)test.Attribute("name"),
                    FileName = FileNameOf((string)test.Ancestors("test-suite").FirstOrDefault(s => (string)s.Attribute("type") == "Assembly")?.Attribute("name")),
                    Framework = "NUnit",
                    Created = DateTimeOffset.UtcNow,
                    Outcome = GetOutcome((string)test.Attribute("result")),
                    Duration = SecondsToMilliseconds((string)test.Attribute("time")),
                    ErrorMessage = (string)(failure ?? test.Element("reason"))?.Element("message"),
                    ErrorStackTrace = (string)failure?.Element("stack-trace")
                };
            }).ToArray();
        }

        /// <summary>
        /// Four result values map to Failed, not only Failure, so an Error or a Cancelled run shows
        /// as a failure. Null or unknown values give None.
        /// </summary>
        private static string GetOutcome(string result)
        {
            switch (result)
            {
                case "Success": return TestOutcome.Passed;
                case "Failure":
                case "Error":
                case "NotRunnable":
                case "Cancelled": return TestOutcome.Failed;
                case "Ignored": return TestOutcome.Ignored;
                case "Skipped": return TestOutcome.Skipped;
                case "Inconclusive": return TestOutcome.Inconclusive;
                default: return TestOutcome.None;
            }
        }
    }
}
