/*
 * Turns an NUnit 3 result document into one BuildJobTestModel per test-case element, at whatever
 * depth the element sits. Each case's name, assembly, outcome, duration, failure details and
 * captured output are read from the case's own attributes and child elements, plus its enclosing
 * suites.
 */
using System.Linq;
using System.Xml.Linq;

namespace Landedex.Services
{
    /// <summary>
    /// NUnit 3 XML (test-run): test-case elements with result and label, the assembly being the
    /// test-suite of type "Assembly".
    /// </summary>
    public class NUnit3TestResultsParser : TestResultsParserBase
    {
        public NUnit3TestResultsParser(IBuildJobService buildJobService, IBuildJobEvents buildJobEvents)
            : base(buildJobService, buildJobEvents)
        {
        }

        public override BuildJobTestModel[] ParseTestResultsXml(XDocument document)
        {
            // Descendants collects test-case elements at any depth, so cases nested inside
            // fixtures and namespaces are all included. Ancestors walks upward from the case with
            // the nearest first, so the innermost test-suite of type "Assembly" supplies the file
            // name. When no such suite exists, null is passed to FileNameOf.
            return document.Descendants("test-case").Select(test =>
            {
                // The failure element supplies both the message and the stack trace. Without one,
                // the message falls back to the reason element, as a skipped case carries it, and
                // the stack trace stays null.
                var failure = test.Element("failure");

                return new BuildJobTestModel
                {
                    Name = (string)test.Attribute("fullname") ?? (string)test.Attribute("name"),
                    FileName = FileNameOf((string)test.Ancestors("test-suite").FirstOrDefault(s => (string)s.Attribute("type") == "Assembly")?.Attribute("name")),
                    Framework = "NUnit3",
                    Created = DateTimeOffset.UtcNow,
                    Outcome = GetOutcome((string)test.Attribute("result"), (string)test.Attribute("label")),
                    Duration = SecondsToMilliseconds((string)test.Attribute("duration")),
                    ErrorMessage = (string)(failure ?? test.Element("reason"))?.Element("message"),
                    ErrorStackTrace = (string)failure?.Element("stack-trace"),
                    StdOut = (string)test.Element("output")
                };
            }).ToArray();
        }

        /// <summary>
        /// A Skipped case whose label is Ignored or Explicit counts as Ignored, and any other
        /// Skipped label stays Skipped. A result that is not listed, including null when the
        /// attribute is missing, maps to None.
        /// </summary>
        private static string GetOutcome(string result, string label)
        {
            switch (result)
            {
                case "Passed": return TestOutcome.Passed;
                case "Failed": return TestOutcome.Failed;
                case "Skipped": return label == "Ignored" || label == "Explicit" ? TestOutcome.Ignored : TestOutcome.Skipped;
                case "Inconclusive": return TestOutcome.Inconclusive;
                default: return TestOutcome.None;
            }
        }
    }
}
