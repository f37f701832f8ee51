/*
 * Declares asynchronous import of test results, read from a stream, into a build job.
 */
using Landedex.Entities;
using System.IO;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public interface ITestResultsParser
    {
        Task ImportResults(BuildJob job, Stream resultsStream);
    }
}
