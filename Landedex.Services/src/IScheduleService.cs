/*
 * Declares schedule storage and lifecycle for an account: listing, fetching, adding, updating and
 * cancelling schedules, plus model conversion. Delete is synchronous, while add, update, cancel
 * and ToModel return tasks.
 */
using Landedex.Entities;
using Landedex.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public interface IScheduleService
    {
        IList<Schedule> GetSchedules(Account account);
        Schedule GetSchedule(int scheduleId);
        Task<Schedule> AddSchedule(Schedule schedule);
        /// <summary>
        /// The start date is passed separately from the schedule entity.
        /// </summary>
        Task<Schedule> UpdateSchedule(Schedule schedule, DateTime startDate);
        Task CancelSchedule(Schedule schedule);
        void DeleteSchedule(Schedule schedule);
        Task<ScheduleModel> ToModel(Schedule schedule);       
    }
}
