/*
 * Persists job output — general messages, compilation messages and test results — keyed by a job
 * id string, through three repositories that share one unit of work. Each Add method copies model
 * fields into entities and commits once per batch from Batch(10). Each Get method filters by job
 * id and projects the rows back to models. Each Delete hands off to a repository method without
 * committing here.
 */
using System.Collections.Generic;
using System.Linq;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Utilities;

namespace Landedex.Services
{
    public class SqlServerJobDetailsStorageService : IJobDetailsStorageService
    {
        private readonly IJobMessageRepository messageRepository;
        private readonly IBuildJobTestRepository testRepository;
        private readonly IBuildJobCompilationMessageRepository compilationMessageRepository;
        private readonly IUnitOfWork unitOfWork;

        public SqlServerJobDetailsStorageService(
            IJobMessageRepository messageRepository,
            IBuildJobTestRepository testRepository,
            IBuildJobCompilationMessageRepository compilationMessageRepository,
            IUnitOfWork unitOfWork)
        {
            this.messageRepository = messageRepository;
            this.testRepository = testRepository;
            this.compilationMessageRepository = compilationMessageRepository;
            this.unitOfWork = unitOfWork;
        }

        /// <summary>
        /// Save runs after each batch that Batch(10) yields, so batches already saved stay
        /// committed if a later one fails. JobId on every row comes from the parameter, not from
        /// the model.
        /// </summary>
        public void AddMessages(string jobId, IEnumerable<JobMessageModel> messages)
        {
            foreach (var batch in messages.Batch(10))
            {
                foreach (var message in batch)
                {
                    messageRepository.Add(new JobMessage
                    {
                        JobId = jobId,
                        Category = message.Category,
                        Message = message.Message,
                        Details = message.Details,
                        Created = message.Created
                    });
                }

                this.Save();
            }
        }

        /// <summary>
        /// There is no OrderBy, so messages come back in whatever order GetMany yields them,
        /// materialised into a list.
        /// </summary>
        public IList<JobMessageModel> GetMessages(string jobId)
        {
            return messageRepository
                .GetMany(m => m.JobId == jobId)
                .Select(message => new JobMessageModel
                {
                    Category = message.Category,
                    Created = message.Created,
                    Details = message.Details,
                    Message = message.Message
                })
                .ToList();
        }

        public void DeleteMessages(string jobId)
        {
            // No Save is called here, unlike the Add methods; whether the delete is persisted
            // depends on DeleteJobMessages.
            this.messageRepository.DeleteJobMessages(jobId);
        }

        /// <summary>
        /// Uses the same batching as AddMessages, with jobId stored as BuildJobId plus the file,
        /// line, column and project fields.
        /// </summary>
        public void AddCompilationMessages(string jobId, IEnumerable<BuildJobCompilationMessageModel> messages)
        {
            foreach (var batch in messages.Batch(10))
            {
                foreach (var message in batch)
                {
                    compilationMessageRepository.Add(new BuildJobCompilationMessage
                    {
                        BuildJobId = jobId,
                        Category = message.Category,
                        Message = message.Message,
                        Details = message.Details,
                        Created = message.Created,
                        Line = message.Line,
                        Column = message.Column,
                        FileName = message.FileName,
                        ProjectFileName = message.ProjectFileName,
                        ProjectName = message.ProjectName
                    });
                }

                this.Save();
            }
        }

        /// <summary>
        /// Returns every compilation message whose BuildJobId matches, in no defined order.
        /// </summary>
        public IList<BuildJobCompilationMessageModel> GetCompilationMessages(string jobId)
        {
            return compilationMessageRepository
                .GetMany(m => m.BuildJobId == jobId)
                .Select(message => new BuildJobCompilationMessageModel
                {
                    Category = message.Category,
                    Message = message.Message,
                    Details = message.Details,
                    FileName = message.FileName,
                    Line = message.Line,
                    Column = message.Column,
                    ProjectName = message.ProjectName,
                    ProjectFileName = message.ProjectFileName,
                    Created = message.Created
                })
                .ToList();
        }

        public void DeleteCompilationMessages(string jobId)
        {
            this.compilationMessageRepository.DeleteJobCompilationMessages(jobId);
        }

        /// <summary>
        /// Uses the same per-batch commits. BuildJobTestId is not copied from the model here, while
        /// GetTests reads it back from the stored entity.
        /// </summary>
        public void AddTests(string jobId, IEnumerable<BuildJobTestModel> tests)
        {
            foreach (var batch in tests.Batch(10))
            {
                foreach (var test in batch)
                {
                    testRepository.Add(new BuildJobTest
                    {
                        BuildJobId = jobId,
                        Created = test.Created,
                        Duration = test.Duration,
                        ErrorMessage = test.ErrorMessage,
                        ErrorStackTrace = test.ErrorStackTrace,
                        FileName = test.FileName,
                        Framework = test.Framework,
                        Name = test.Name,
                        Outcome = test.Outcome,
                        StdErr = test.StdErr,
                        StdOut = test.StdOut,
                        Updated = test.Updated
                    });
                }

                this.Save();
            }
        }

        public IList<BuildJobTestModel> GetTests(string jobId)
        {
            // This is the only Get method that returns the entity's id, through BuildJobTestId.
            return testRepository
                .GetMany(t => t.BuildJobId == jobId)
                .Select(test => new BuildJobTestModel
                {
                    BuildJobTestId = test.BuildJobTestId,
                    Created = test.Created,
                    Duration = test.Duration,
                    ErrorMessage = test.ErrorMessage,
                    ErrorStackTrace = test.ErrorStackTrace,
                    FileName = test.FileName,
                    Framework = test.Framework,
                    Name = test.Name,
                    Outcome = test.Outcome,
                    StdOut = test.StdOut,
                    StdErr = test.StdErr,
                    Updated = test.Updated
                })
                .ToList();
        }

        public void DeleteTests(string jobId)
        {
            // Like the other deletes, this does not commit through the unit of work.
            this.testRepository.DeleteJobTests(jobId);
        }

        /// <summary>
        /// Shared commit step for all three Add methods, called once per batch.
        /// </summary>
        private void Save()
        {
            unitOfWork.Commit();
        }
    }
}
