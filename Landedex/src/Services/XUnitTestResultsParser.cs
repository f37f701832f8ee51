/*
 * Turns an xUnit.net v2 result document into an array of BuildJobTestModel, one per test element,
 * reading each test's assembly name, outcome, duration, failure details and output; the
 * constructor only hands its services to TestResultsParserBase.
 */
using System.Linq;
using System.Xml.Linq;

namespace Landedex.Services
{
    /// <summary>
    /// xUnit.net v2 XML (assemblies/assembly/collection/test), times in seconds.
    /// </summary>
    public class XUnitTestResultsParser : TestResultsParserBase
    {
        public XUnitTestResultsParser(IBuildJobService buildJobService, IBuildJobEvents buildJobEvents)
            : base(buildJobService, buildJobEvents)
        {
        }

        public override BuildJobTestModel[] ParseTestResultsXml(XDocument document)
        {
            // Descendants finds test elements at any depth, so the exact nesting is not required;
            // a document without tests gives an empty array.
            return document.Descendants("test").Select(test =>
            {
                var failure = test.Element("failure");
                // The match is case-sensitive: "Pass", "Fail" and "Skip" map to outcomes, and any
                // other value or a missing attribute gives TestOutcome.None.
                string result = (string)test.Attribute("result");

                // Created is the parse time, not the run time; ErrorMessage falls back to the
                // reason element, which skipped tests carry instead of a failure element.
                return new BuildJobTestModel
                {
                    Name = (string)test.Attribute("name"),
                    FileName = FileNameOf((string)test.Ancestors("assembly").FirstOrDefault()?.Attribute("name")),
                    Framework = "xUnit",
                    Created = DateTimeOffset.UtcNow,
                    Outcome = result == "Pass" ? TestOutcome.Passed : result == "Fail" ? TestOutcome.Failed : result == "Skip" ? TestOutcome.Skipped : TestOutcome.None,
                    Duration = SecondsToMilliseconds((string)test.Attribute("time")),
                    ErrorMessage = (string)failure?.Element("message") ?? (string)test.Element("reason"),
                    ErrorStackTrace = (string)failure?.Element("stack-trace"),
                    StdOut = (string)test.Element("output")
                };
            }).ToArray();
        }
    }
}
