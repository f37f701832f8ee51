/*
 * Manages stored schedules and queues their runs. Schedule rows are read, added, updated and
 * deleted through the repository, and each change is committed through the unit of work. Adding a
 * schedule, or updating an active one, computes the next crontab occurrence and stamps a new
 * correlation id. It then sends a queue message carrying the schedule id and that correlation id.
 * Scheduler later acts only on a message whose correlation id still matches the stored schedule,
 * and ToModel adds the current run's start time as Scheduler reports it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Microsoft.Extensions.Logging;

namespace Landedex.Services
{
    public class ScheduleService : IScheduleService
    {
        private IApplicationSettings settings;
        private IQueueingService queueService;
        private IScheduleRepository scheduleRepository;
        private IUnitOfWork unitOfWork;
        private IScheduler scheduler;

        public ScheduleService(IApplicationSettings settings, IQueueingService queueService, IScheduleRepository scheduleRepository, IUnitOfWork unitOfWork, IScheduler scheduler)
        {
            this.settings = settings;
            this.queueService = queueService;            
            this.scheduleRepository = scheduleRepository;
            this.unitOfWork = unitOfWork;
            this.scheduler = scheduler;
        }

        /// <summary>
        /// Matches on AccountId only, so an account with no schedules gives an empty list.
        /// </summary>
        public IList<Schedule> GetSchedules(Account account)
        {
            return scheduleRepository.GetMany(s => s.AccountId == account.AccountId).ToList();
        }

        public Schedule GetSchedule(int scheduleId)
        {
            return scheduleRepository.Get(s => s.ScheduleId == scheduleId);
        }

        public async Task<ScheduleModel> ToModel(Schedule schedule)
        {
            var model = new ScheduleModel
            {
                ScheduleId = schedule.ScheduleId,
                Created = schedule.Created,                
                CrontabExpression = schedule.CrontabExpression,
                IsActive = schedule.IsActive,
                LastRun = schedule.LastRun,                                
                Name = schedule.Name,
                NextRun = schedule.NextRun,
                ScheduleJobParametersJson = schedule.ScheduleJobParametersJson,
                ScheduleJobType = schedule.ScheduleJobType,                                
                Updated = schedule.Updated
            };

            // Started is filled only while Scheduler's start-time key for this schedule exists,
            // and is null otherwise.
            var startedTime = await scheduler.GetScheduleStartedTime(schedule.ScheduleId);

            model.Started = startedTime.HasValue ? new System.DateTimeOffset((DateTime)startedTime) : null;

            return model;
        }

        public async Task<Schedule> AddSchedule(Schedule schedule)
        {
            schedule.Created = DateTime.UtcNow;                        

            scheduleRepository.Add(schedule);

            // Commits the new row before queueing, and ScheduleNextRun commits again. A new
            // schedule is queued whatever its IsActive value.
            Save();

            return await ScheduleNextRun(schedule, DateTime.UtcNow);
        }        

        public async Task<Schedule> UpdateSchedule(Schedule schedule, DateTime startDate)
        {
            schedule.Updated = DateTime.UtcNow;
            // Clearing CorrelationId makes any message already queued for this schedule fail
            // Scheduler's correlation check. An active schedule gets a fresh id below, and an
            // inactive one keeps null.
            schedule.NextRun = null;
            schedule.CorrelationId = null;

            if (schedule.IsActive)
            {
                // Scheduler passes the current time here, so a late message queues the next
                // occurrence after now and not one already missed.
                return await ScheduleNextRun(schedule, startDate);
            }

            Save();

            return schedule;
        }

        public Task CancelSchedule(Schedule schedule)
        {
            // Only publishes a cancellation request; the stored schedule is left unchanged.
            return scheduler.CancelSchedule(schedule.ScheduleId);
        }

        public void DeleteSchedule(Schedule schedule)
        {
            scheduleRepository.Delete(schedule);

            Save();
        }

        private async Task<Schedule> ScheduleNextRun(Schedule schedule, DateTime startDate)
        {
            var scheduleQueueName = settings.GetSetting("Messaging.ScheduleJobsQueueName");

            // calculate schedule's next run
            var nextRun = CalculateNextRun(schedule, startDate);
            schedule.NextRun = nextRun;
            // A 32-digit hex GUID, a bar, then the run time in round-trip format. Each call yields
            // a new value that no earlier message carries.
            schedule.CorrelationId = $"{Guid.NewGuid().ToString("N")}|{nextRun.ToString("O")}";

            await queueService.SendMessageAsync(
                                    scheduleQueueName,
                                    false,
                                    null,
                                    new Dictionary<string, object>
                                    {
                                        { "ScheduleId", schedule.ScheduleId },
                                        { "CorrelationId", schedule.CorrelationId }
                                    },
                                    null,
                                    nextRun);                                    
                                    
            // Commits after the send, so if sending throws, the new NextRun and CorrelationId are
            // not saved.
            Save();

            return schedule;
        }

        private DateTime CalculateNextRun(Schedule schedule, DateTime startDate)
        {
            // NCrontab returns the first occurrence after startDate; for "0 * * * *" and a start
            // of 10:15 that is 11:00. Parse throws on an invalid expression. Without an
            // expression, the fallback is measured from the current time and ignores startDate.
            if (schedule.CrontabExpression != null)
            {
                var crontab = NCrontab.CrontabSchedule.Parse(schedule.CrontabExpression);

                return crontab.GetNextOccurrence(startDate);
            }            

            // without a crontab expression, return some point very far in the future
            return DateTime.UtcNow.AddYears(10);
        }
        
        private void Save()
        {
            // Every write in this class is committed through this one call.
            unitOfWork.Commit();
        }        
    }
}
