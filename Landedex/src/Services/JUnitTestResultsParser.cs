/*
 * Turns a JUnit XML report into test models, one per testcase element, wherever it sits in the
 * document. Each case's outcome, message and stack trace come from its failure, error or skipped
 * child, and its time goes through the base class helper.
 */
using System.Linq;
using System.Xml.Linq;

namespace Landedex.Services
{
    /// <summary>
    /// JUnit XML (testsuites/testsuite/testcase): a testcase fails with a failure or error child
    /// and is skipped with a skipped child; times in seconds.
    /// </summary>
    public class JUnitTestResultsParser : TestResultsParserBase
    {
        public JUnitTestResultsParser(IBuildJobService buildJobService, IBuildJobEvents buildJobEvents)
            : base(buildJobService, buildJobEvents)
        {
        }

        public override BuildJobTestModel[] ParseTestResultsXml(XDocument document)
        {
            return document.Descendants("testcase").Select(test =>
            {
                string className = (string)test.Attribute("classname");
                // When both are present, failure is used rather than error.
                var failure = test.Element("failure") ?? test.Element("error");
                var skipped = test.Element("skipped");

                return new BuildJobTestModel
                {
                    Name = string.IsNullOrEmpty(className) ? (string)test.Attribute("name") : className + "." + (string)test.Attribute("name"),
                    FileName = (string)test.Attribute("file"),
                    Framework = "JUnit",
                    Created = DateTimeOffset.UtcNow,
                    Outcome = failure != null ? TestOutcome.Failed : skipped != null ? TestOutcome.Skipped : TestOutcome.Passed,
                    Duration = SecondsToMilliseconds((string)test.Attribute("time")),
                    ErrorMessage = (string)(failure ?? skipped)?.Attribute("message"),
                    ErrorStackTrace = failure?.Value,
                    StdOut = (string)test.Element("system-out"),
                    StdErr = (string)test.Element("system-err")
                };
            }).ToArray();
        }
    }
}
