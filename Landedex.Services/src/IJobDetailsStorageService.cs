/*
 * Stores details for a job, keyed by job id, in three kinds: messages, compilation messages and
 * tests. Each kind has its own add, get and delete call. The add calls take batches as
 * enumerables, and the get calls return lists.
 */
using Landedex.Models;
using System.Collections.Generic;

namespace Landedex.Services;

public interface IJobDetailsStorageService
{
    void AddMessages(string jobId, IEnumerable<JobMessageModel> messages);
    IList<JobMessageModel> GetMessages(string jobId);
    void DeleteMessages(string jobId);

    void AddCompilationMessages(string jobId, IEnumerable<BuildJobCompilationMessageModel> messages);
    IList<BuildJobCompilationMessageModel> GetCompilationMessages(string jobId);
    void DeleteCompilationMessages(string jobId);

    void AddTests(string jobId, IEnumerable<BuildJobTestModel> tests);
    IList<BuildJobTestModel> GetTests(string jobId);
    void DeleteTests(string jobId);
}
