/*
 * Turns a stream of test results XML into test models and stores them against a build job.
 * ImportResults reads the whole stream into a string, ParseTestResultsFile parses it as XML, and
 * the subclass's ParseTestResultsXml maps the document to models. The static helpers let
 * subclasses convert durations and assembly paths.
 */
using Landedex.Entities;
using Landedex.Models;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Landedex.Services
{
    public abstract class TestResultsParserBase : ITestResultsParser
    {
        private IBuildJobService buildJobService;
        private IBuildJobEvents buildJobEvents;

        /// <summary>
        /// Subclasses map a parsed results document to test models. Both ImportResults and
        /// ParseTestResultsFile end up here.
        /// </summary>
        public abstract BuildJobTestModel[] ParseTestResultsXml(XDocument document);

        public TestResultsParserBase(IBuildJobService buildJobService, IBuildJobEvents buildJobEvents)
        {
            this.buildJobService = buildJobService;
            this.buildJobEvents = buildJobEvents;
        }

        public async Task ImportResults(BuildJob job, Stream resultsStream)
        {
            string resultsFileContent = null;
            using (StreamReader reader = new StreamReader(resultsStream))
            {
                resultsFileContent = await reader.ReadToEndAsync();
            }

            var tests = ParseTestResultsFile(resultsFileContent);

            //non-atomic import in batches
            var batchSize = 10;
            // Ceiling keeps a partial last batch: 25 tests give 3 batches of 10, 10 and 5, while
            // no tests give 0 batches and no calls.
            var batchesCount = (int)Math.Ceiling((double)tests.Length / batchSize);
            for (int i = 0; i < batchesCount; i++)
            {
                var batch = tests.Skip(i * batchSize).Take(batchSize).ToArray();
                // Each batch is saved by its own awaited call, so if one fails the batches before
                // it stay stored.
                await buildJobService.AddTests(job.JobId, batch);
            }
        }

        public BuildJobTestModel[] ParseTestResultsFile(string resultsFileContents)
        {
            XDocument document = XDocument.Parse(resultsFileContents);
            return ParseTestResultsXml(document);
        }

        /// <summary>
        /// Result files give times in seconds ("0.0123"); tests store milliseconds.
        /// </summary>
        protected static long? SecondsToMilliseconds(string seconds)
        {
            // Invariant culture keeps the decimal separator a dot whatever the server culture, and
            // text that does not parse gives null. For "0.0123", 12.3 rounds to 12.
            return double.TryParse(seconds, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value)
                ? (long)Math.Round(value * 1000) : (long?)null;
        }

        /// <summary>
        /// The file name of an assembly path written on either Windows or Unix.
        /// </summary>
        protected static string FileNameOf(string path)
        {
            // With no separator the index is -1, so adding 1 gives 0 and the whole string comes
            // back. A null path gives null.
            return path?.Substring(path.LastIndexOfAny(new[] { '/', '\\' }) + 1);
        }
    }
}
