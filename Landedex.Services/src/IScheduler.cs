/*
 * Declares the scheduler runtime: starting it, reading when a schedule started, which may be null,
 * and cancelling a schedule by ID.
 */
using System;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public interface IScheduler
    {
        Task Start();
        Task<DateTime?> GetScheduleStartedTime(int scheduleId);
        Task CancelSchedule(int scheduleId);
    }
}
