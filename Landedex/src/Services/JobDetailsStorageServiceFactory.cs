/*
 * Picks where a job's details are stored by resolving a keyed service from the Autofac scope:
 * "cloud" when DetailsInCloudStorage is set, otherwise "sql".
 */
using Landedex.Entities;
using Autofac;

namespace Landedex.Services
{
    public class JobDetailsStorageServiceFactory: IJobDetailsStorageServiceFactory
    {
        private ILifetimeScope scope;

        public JobDetailsStorageServiceFactory(ILifetimeScope scope)
        {
            this.scope = scope;
        }

        public IJobDetailsStorageService GetService(Job job)
        {
            return scope.ResolveKeyed<IJobDetailsStorageService>(job.DetailsInCloudStorage ? "cloud" : "sql");
        }
    }
}
