/*
 * Checks that each test-result parser maps one small file of its format onto BuildJobTestModel
 * rows: outcome words, durations in milliseconds, the assembly file name, output and error text.
 * Four formats are parsed directly into arrays through ParseTestResultsFile. The JUnit case
 * instead goes through the full import onto a running job of a build made in a container scope,
 * and reads the stored tests back. The assertions show how each format's words and units fold into
 * the same lowercase outcomes and millisecond values.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Autofac;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Server.Tests.Builds;
using Landedex.Services;
using Xunit;

namespace Landedex.Server.Tests.TestResults
{
    /// <summary>
    /// One small result file a format, as each test framework writes it.
    /// </summary>
    public class TestResultsParserTests : IClassFixture<ServerContainer>
    {
        /// <summary>
        /// Only the JUnit import uses the container; the other tests build their parsers with null
        /// for both constructor arguments.
        /// </summary>
        readonly ServerContainer services;

        public TestResultsParserTests(ServerContainer services)
        {
            this.services = services;
        }

        /// <summary>
        /// The asserts expect the rows in the order the file lists them.
        /// </summary>
        static BuildJobTestModel[] Parse(TestResultsParserBase parser, string xml)
        {
            return parser.ParseTestResultsFile(xml);
        }

        [Fact]
        public void MSTestTrx()
        {
            // TRX links results to definitions by testId and id; a3 has no definition and no
            // duration.
            var tests = Parse(new MSTestTestResultsParser(null, null), @"<?xml version=""1.0"" encoding=""UTF-8""?>
<TestRun id=""1"" xmlns=""http://microsoft.com/schemas/VisualStudio/TeamTest/2010"">
  <Results>
    <UnitTestResult testId=""a1"" testName=""Adds"" duration=""00:00:00.0120000"" outcome=""Passed""><Output><StdOut>hello</StdOut></Output></UnitTestResult>
    <UnitTestResult testId=""a2"" testName=""Divides"" duration=""00:00:01.5000000"" outcome=""Failed"">
      <Output><ErrorInfo><Message>Assert.AreEqual failed.</Message><StackTrace>at Calc.Divides()</StackTrace></ErrorInfo></Output>
    </UnitTestResult>
    <UnitTestResult testId=""a3"" testName=""Later"" outcome=""NotExecuted"" />
  </Results>
  <TestDefinitions>
    <UnitTest name=""Adds"" id=""a1"" storage=""c:\projects\calc\bin\calc.tests.dll"" />
    <UnitTest name=""Divides"" id=""a2"" storage=""c:\projects\calc\bin\calc.tests.dll"" />
  </TestDefinitions>
</TestRun>");

            // Passed, Failed and NotExecuted become passed, failed and ignored.
            Assert.Equal(new[] { "passed", "failed", "ignored" }, tests.Select(t => t.Outcome));
            // TimeSpan text becomes milliseconds: 00:00:00.0120000 gives 12 and 00:00:01.5000000
            // gives 1500, while the missing duration stays null.
            Assert.Equal(new long?[] { 12, 1500, null }, tests.Select(t => t.Duration));
            // The file name is the last segment of the definition's storage path, keeping its
            // lower case.
            Assert.Equal("calc.tests.dll", tests[1].FileName);
            Assert.Equal("hello", tests[0].StdOut);
            // The error message and stack trace come from ErrorInfo under Output.
            Assert.Equal(("Assert.AreEqual failed.", "at Calc.Divides()"), (tests[1].ErrorMessage, tests[1].ErrorStackTrace));
        }

        [Fact]
        public void XUnitV2()
        {
            // xUnit v2 gives times in seconds and the assembly name as a full path that is shared
            // by every test in it.
            var tests = Parse(new XUnitTestResultsParser(null, null), @"<assemblies>
  <assembly name=""/src/Calc.Tests/bin/Calc.Tests.dll"" total=""3"">
    <collection name=""Calc"">
      <test name=""Calc.Tests.Adds"" type=""Calc.Tests"" method=""Adds"" time=""0.012"" result=""Pass""><output>hello</output></test>
      <test name=""Calc.Tests.Divides"" time=""0.5"" result=""Fail"">
        <failure exception-type=""Xunit.Sdk.EqualException""><message>Assert.Equal() Failure</message><stack-trace>at Calc.Tests.Divides()</stack-trace></failure>
      </test>
      <test name=""Calc.Tests.Later"" time=""0"" result=""Skip""><reason>not yet</reason></test>
    </collection>
  </assembly>
</assemblies>");

            // Skip maps to skipped here, not to ignored as NotExecuted did in TRX.
            Assert.Equal(new[] { "passed", "failed", "skipped" }, tests.Select(t => t.Outcome));
            // Seconds times 1000: 0.012 gives 12 and 0.5 gives 500, and time 0 gives 0 rather than
            // null.
            Assert.Equal(new long?[] { 12, 500, 0 }, tests.Select(t => t.Duration));
            Assert.All(tests, t => Assert.Equal("Calc.Tests.dll", t.FileName));
            Assert.Equal(("Assert.Equal() Failure", "at Calc.Tests.Divides()"), (tests[1].ErrorMessage, tests[1].ErrorStackTrace));
            // A skip's reason is reported as its ErrorMessage.
            Assert.Equal("not yet", tests[2].ErrorMessage);
        }

        [Fact]
        public void NUnit2()
        {
            // NUnit 2 nests test cases inside suites, and the assembly suite's name is a Windows
            // path.
            var tests = Parse(new NUnitTestResultsParser(null, null), @"<test-results name=""C:\calc\Calc.Tests.dll"" total=""3"">
  <test-suite type=""Assembly"" name=""C:\calc\Calc.Tests.dll"" executed=""True"" result=""Failure"">
    <results><test-suite type=""TestFixture"" name=""CalcTests""><results>
      <test-case name=""Calc.CalcTests.Adds"" executed=""True"" result=""Success"" success=""True"" time=""0.020"" />
      <test-case name=""Calc.CalcTests.Divides"" executed=""True"" result=""Failure"" success=""False"" time=""0.101"">
        <failure><message><![CDATA[Expected: 2]]></message><stack-trace><![CDATA[at Calc.CalcTests.Divides()]]></stack-trace></failure>
      </test-case>
      <test-case name=""Calc.CalcTests.Later"" executed=""False"" result=""Ignored""><reason><message><![CDATA[not yet]]></message></reason></test-case>
    </results></test-suite></results>
  </test-suite>
</test-results>");

            // Success, Failure and Ignored become passed, failed and ignored.
            Assert.Equal(new[] { "passed", "failed", "ignored" }, tests.Select(t => t.Outcome));
            // 0.020 seconds gives 20 and 0.101 gives 101; the ignored case has no time attribute
            // and gets null.
            Assert.Equal(new long?[] { 20, 101, null }, tests.Select(t => t.Duration));
            // Only Calc.Tests.dll is kept from the path C:\calc\Calc.Tests.dll, and it applies to
            // every test.
            Assert.All(tests, t => Assert.Equal("Calc.Tests.dll", t.FileName));
            Assert.Equal(("Expected: 2", "at Calc.CalcTests.Divides()"), (tests[1].ErrorMessage, tests[1].ErrorStackTrace));
            // The reason message, read out of its CDATA section, becomes the ignored case's
            // ErrorMessage.
            Assert.Equal("not yet", tests[2].ErrorMessage);
        }

        [Fact]
        public void NUnit3()
        {
            // NUnit 3 has two skipped cases here that differ only by label Ignored.
            var tests = Parse(new NUnit3TestResultsParser(null, null), @"<test-run id=""2"" testcasecount=""3"" result=""Failed"">
  <test-suite type=""Assembly"" name=""Calc.Tests.dll"" fullname=""/src/bin/Calc.Tests.dll"">
    <test-suite type=""TestFixture"" name=""CalcTests"" fullname=""Calc.CalcTests"">
      <test-case name=""Adds"" fullname=""Calc.CalcTests.Adds"" result=""Passed"" duration=""0.004"" />
      <test-case name=""Divides"" fullname=""Calc.CalcTests.Divides"" result=""Failed"" duration=""0.25"">
        <failure><message><![CDATA[Expected: 2]]></message><stack-trace><![CDATA[at Calc.CalcTests.Divides()]]></stack-trace></failure>
        <output><![CDATA[dividing]]></output>
      </test-case>
      <test-case name=""Later"" fullname=""Calc.CalcTests.Later"" result=""Skipped"" label=""Ignored"" duration=""0""><reason><message><![CDATA[not yet]]></message></reason></test-case>
      <test-case name=""Windows"" fullname=""Calc.CalcTests.Windows"" result=""Skipped"" duration=""0"" />
    </test-suite>
  </test-suite>
</test-run>");

            // Names come from fullname, not from the short name attribute.
            Assert.Equal(new[] { "Calc.CalcTests.Adds", "Calc.CalcTests.Divides", "Calc.CalcTests.Later", "Calc.CalcTests.Windows" }, tests.Select(t => t.Name));
            // Skipped with label Ignored gives ignored, while Skipped with no label gives skipped.
            Assert.Equal(new[] { "passed", "failed", "ignored", "skipped" }, tests.Select(t => t.Outcome));
            // duration is in seconds: 0.004 gives 4, 0.25 gives 250 and 0 gives 0.
            Assert.Equal(new long?[] { 4, 250, 0, 0 }, tests.Select(t => t.Duration));
            Assert.All(tests, t => Assert.Equal("Calc.Tests.dll", t.FileName));
            // The failed case keeps its output element, which lands in StdOut beside the failure
            // text.
            Assert.Equal(("Expected: 2", "at Calc.CalcTests.Divides()", "dividing"), (tests[1].ErrorMessage, tests[1].ErrorStackTrace, tests[1].StdOut));
        }

        // As a build's running job gets it, imported through the parser the upload names.
        [Fact]
        public async Task JUnitFileIsImportedIntoTheJob()
        {
            // Unlike the parser tests, this one needs a job stored in the database, so it works in
            // a container scope.
            using var scope = services.Container.BeginLifetimeScope();
            var project = BuildServiceTests.NewProject(scope);
            var build = await BuildServiceTests.CreateBuild(scope, project);
            var builds = scope.Resolve<IBuildService>();
            // Dequeuing for the account creates the cloud job row the next line finds by BuildId;
            // RunWorkerJob then runs that job as an agent would, so the import has a running job
            // to attach to.
            await builds.DequeueBuildJob(project.AccountId);
            var job = scope.Resolve<IBuildCloudJobRepository>().Get(j => j.BuildId == build.BuildId).BuildJob;
            await builds.RunWorkerJob(job.JobId);
            // Taken before the import so that every stored test's Created time can be checked to
            // lie between it and the end of the test.
            var imported = DateTimeOffset.UtcNow;

            // The junit key selects the parser the same way an upload naming that format would,
            // and the file goes in as a UTF-8 stream.
            await scope.ResolveKeyed<ITestResultsParser>("junit").ImportResults(job, new MemoryStream(Encoding.UTF8.GetBytes(@"<testsuites>
  <testsuite name=""calc.CalcTest"" tests=""4"" failures=""1"" errors=""1"" skipped=""1"">
    <testcase name=""adds"" classname=""calc.CalcTest"" time=""0.007""><system-out>hello</system-out></testcase>
    <testcase name=""divides"" classname=""calc.CalcTest"" time=""0.1""><failure message=""expected:&lt;2&gt; but was:&lt;3&gt;"" type=""AssertionError"">at calc.CalcTest.divides(CalcTest.java:12)</failure></testcase>
    <testcase name=""reads"" classname=""calc.CalcTest"" time=""0.2""><error message=""file missing"" type=""IOException"">at calc.CalcTest.reads(CalcTest.java:20)</error></testcase>
    <testcase name=""later"" classname=""calc.CalcTest"" time=""0""><skipped /></testcase>
  </testsuite>
</testsuites>")));

            // Stored order is not relied on; sorting by name puts later before reads, so reads
            // ends up at index 3.
            var tests = (await scope.Resolve<IBuildJobService>().GetTests(job)).List.OrderBy(t => t.Name).ToList();
            // Each name is classname and name joined by a dot.
            Assert.Equal(new[] { "calc.CalcTest.adds", "calc.CalcTest.divides", "calc.CalcTest.later", "calc.CalcTest.reads" }, tests.Select(t => t.Name));
            // Both failure and error elements become failed, and an empty skipped element gives
            // skipped.
            Assert.Equal(new[] { "passed", "failed", "skipped", "failed" }, tests.Select(t => t.Outcome));
            // 0.007 seconds gives 7, 0.1 gives 100, 0.2 gives 200 and 0 gives 0.
            Assert.Equal(new long?[] { 7, 100, 0, 200 }, tests.Select(t => t.Duration));
            Assert.Equal("hello", tests[0].StdOut);
            // The message attribute is XML-decoded, so &lt;2&gt; reads <2>, and the element's text
            // becomes the stack trace.
            Assert.Equal(("expected:<2> but was:<3>", "at calc.CalcTest.divides(CalcTest.java:12)"), (tests[1].ErrorMessage, tests[1].ErrorStackTrace));
            // An error element's message attribute is taken the same way as a failure's.
            Assert.Equal("file missing", tests[3].ErrorMessage);
            Assert.All(tests, t => Assert.InRange(t.Created, imported, DateTimeOffset.UtcNow));
        }
    }
}
