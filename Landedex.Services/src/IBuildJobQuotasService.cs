/*
 * Contract for reporting that a job exceeded its quotas and for recording its performance
 * counters, keyed by account id and job id.
 */
using Landedex.Models;

namespace Landedex.Services;

public interface IBuildJobQuotasService
{
    Task QuotasExceeded(int accountId, string jobId, HostAgentJobQuotas quotas);
    void AddBuildJobPerformanceCounters(int accountId, string jobId, BuildJobPerformanceCounterModel pc);
}
