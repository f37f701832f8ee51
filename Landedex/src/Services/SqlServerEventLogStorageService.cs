/*
 * Stores and reads event log records through the event log repository, copying fields one by one
 * between EventLogRecord models and EventLog entities. GetRecords returns one page of a partition,
 * and Write adds a set of records and commits them together. Both run synchronously and return
 * already-completed tasks.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Utilities;

namespace Landedex.Services
{
    public class SqlServerEventLogStorageService : IEventLogStorageService
    {
        private IUnitOfWork unitOfWork;
        private IEventLogRepository eventLogRepository;

        public SqlServerEventLogStorageService(
            IUnitOfWork unitOfWork,
            IEventLogRepository eventLogRepository)
        {
            this.unitOfWork = unitOfWork;
            this.eventLogRepository = eventLogRepository;
        }

        /// <summary>
        /// For paging, pass null startRowKey for the first page, then the last RowKey of the
        /// previous page. The comparison is strictly greater, so that key is not returned again.
        /// For example, with keys "a", "b", "c" and recordsCount 2, the first page is a, b, and
        /// starting from "b" returns c.
        /// </summary>
        public Task<IList<EventLogRecord>> GetRecords(string partitionKey, string startRowKey, int recordsCount)
        {
            var query = eventLogRepository.GetAll()
                .Where(r => r.PartitionKey == partitionKey);

            if (startRowKey != null)
            {
                query = query.Where(r => string.Compare(r.RowKey, startRowKey) > 0);
            }

            // Records are ordered by row key before Take, so pages follow row key order.
            var results = query.OrderBy(r => r.RowKey)
                .Take(recordsCount)
                .Select(r => new EventLogRecord
                {
                    PartitionKey = r.PartitionKey,
                    RowKey = r.RowKey,
                    Category = r.Category,
                    Message = r.Message,
                    Details = r.Details
                })
                .ToList();

            // ToList has already run the query, so the returned task is complete.
            return Task.FromResult<IList<EventLogRecord>>(results);
        }

        public Task Write(IEnumerable<EventLogRecord> records)
        {
            foreach (var record in records)
            {
                eventLogRepository.Add(new EventLog
                {
                    PartitionKey = record.PartitionKey,
                    RowKey = record.RowKey,
                    Category = record.Category,
                    Message = record.Message,
                    Details = record.Details
                });
            }

            // A single commit follows all the Adds, and it runs even when records is empty.
            unitOfWork.Commit();

            return Task.FromResult(true);
        }
    }
}
