/*
 * Tracks a job through its lifecycle by string id or by the Job entity. It covers running and
 * finished checks, stored messages and their counters, console writes, console and log contents,
 * and the job's configuration JSON. FinishJob accepts an optional callback that receives the log
 * as a StringBuilder before the job finishes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;
using Landedex.RemoteConsole;

namespace Landedex.Services;

public interface IJobService
{
    Task<bool> IsJobRunning(string jobId);
    Task SetJobAsFinished(string jobId);
    Task<bool> IsJobFinished(string jobId);
    JobMessagesModel GetMessages(Job job);
    JobMessagesModel GetMessageCounters(Job job);
    Task AddMessage(string jobId, JobMessageModel message, bool checkQuotas = false);
    void AddFinishedJobMessage(Job job, JobMessageModel message);
    JobMessageModel ToModel(JobMessage message);
    void SetupJob(Job job);

    Task StartJob(Job job);
    Task FinishJob(Job job, Action<StringBuilder> preprocessLog = null);
    Task<bool> WriteConsole(string jobId, IList<JobWriteConsoleCommand> commands);
    Task<string> GetConsoleContents(Job job);
    Task<string> GetLogContents(Job job);

    Task<string> GetJobConfigurationJson(Job job);
    Task SaveJobConfigurationJson(Job job, string configJson);
    Task DeleteJobConfiguration(Job job);
}
