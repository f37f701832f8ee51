/*
 * Samples the current number of build cloud job rows on each run. It stores that count in a cache
 * hash under JOBS_COUNTER_CACHE_KEY, with one field per minute of the week.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Services;
using Newtonsoft.Json;

namespace Landedex.ScheduleJobs
{
    public class CountRunningBuildJobs : IScheduleJob
    {
        public const string JOBS_COUNTER_CACHE_KEY = "TOTAL_JOBS_BY_WEEK_MINUTE";

        private ICacheService cache;
        private IBuildCloudJobRepository buildCloudJobRepository;

        public CountRunningBuildJobs(ICacheService cache, IBuildCloudJobRepository buildCloudJobRepository)
        {
            this.cache = cache;
            this.buildCloudJobRepository = buildCloudJobRepository;
        }

        public async Task Run(int scheduleId, int runId, IDictionary<string, object> parameters, CancellationToken cancellationToken)
        {
            var now = DateTime.UtcNow;

            // Monday-based minute of the week, in the range 0 to 10079. Sunday (DayOfWeek 0) maps
            // to day 6 and Monday to day 0. For example, Tuesday 13:05 UTC gives 1*1440 + 13*60 +
            // 5 = 2225.
            var minutesOfTheWeek = (((int)now.DayOfWeek - 1) != -1 ? (int)now.DayOfWeek - 1 : 6) * 1440
                + now.Hour * 60
                + now.Minute;
            var totalJobs = buildCloudJobRepository.GetAll().Count();

            await cache.HashAddAsync(JOBS_COUNTER_CACHE_KEY, minutesOfTheWeek.ToString(), totalJobs);
        }
    }
}
