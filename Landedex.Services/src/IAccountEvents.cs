/*
 * Declares asynchronous notifications raised for one account when the account, its authorization,
 * projects, builds, environments or schedules change. Every member takes the account id first,
 * then an argument object for that event, and returns a Task with no result.
 */
using Landedex.Models;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public interface IAccountEvents
    {
        /// <summary>
        /// Unlike the other members, this one takes a session account model rather than an
        /// event-args type.
        /// </summary>
        Task AccountUpdated(int accountId, SessionAccountModel args);
        Task AuthorizationUpdated(int accountId, AuthorizationUpdatedEventArgs args);
        Task ProjectAdded(int accountId, ProjectAddedEventArgs args);
        Task ProjectUpdated(int accountId, ProjectUpdatedEventArgs args);
        Task ProjectDeleted(int accountId, ProjectDeletedEventArgs args);
        Task BuildAdded(int accountId, BuildAddedEventArgs args);
        Task BuildDetailsChanged(int accountId, BuildDetailsChangedEventArgs args);
        Task EnvironmentAdded(int accountId, EnvironmentAddedEventArgs args);
        Task EnvironmentUpdated(int accountId, EnvironmentUpdatedEventArgs args);
        Task EnvironmentDeleted(int accountId, EnvironmentDeletedEventArgs args);
        Task ScheduleUpdated(int accountId, ScheduleUpdatedEventArgs args);
    }
}
