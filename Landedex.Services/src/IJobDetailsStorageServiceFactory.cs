/*
 * Chooses the job details storage service to use for a given job.
 */
using Landedex.Entities;

namespace Landedex.Services;

public interface IJobDetailsStorageServiceFactory
{
    IJobDetailsStorageService GetService(Job job);
}
