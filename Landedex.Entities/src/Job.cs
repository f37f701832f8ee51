/*
 * Persists a build or deployment job under a string id. It records the job's name, group and the
 * group names it depends on, and the file names of its console, log and config output. It also
 * holds the status, message counts, timeout, and the start, finish, creation and update times. Log
 * messages are child JobMessage rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    /// <summary>
    /// Build or deployment job
    /// </summary>
    public class Job
    {
        /// <summary>
        /// Messages starts empty, so messages can be added to a new job before it is saved.
        /// </summary>
        public Job()
        {
            Messages = new HashSet<JobMessage>();
        }

        [Key]
        [StringLength(128)]
        public string JobId { get; set; }

        #region Properties

        public string Name { get; set; }

        #region Grouping

        /// <summary>
        /// GroupName is capped at 128 characters, while DependsOnGroupNames below has no length
        /// limit.
        /// </summary>
        [StringLength(128)]
        public string GroupName { get; set; }
        
        public string DependsOnGroupNames { get; set; }

        #endregion
        
        public bool AllowCancellation { get; set; }

        #endregion

        #region Data

        #region Log messages

        public virtual ICollection<JobMessage> Messages { get; set; }

        #endregion

        #region Logs

        public string ConsoleFileName { get; set; }
        public string LogFileName { get; set; }

        #endregion

        #region Config

        public string ConfigFileName { get; set; }

        #endregion
        
        #endregion

        #region Execution information

        [StringLength(20)]
        public string Status { get; set; }

        #region Data storage

        public bool DetailsInCloudStorage { get; set; }

        /// <summary>
        /// Nullable counters, so null stays distinct from a count of zero.
        /// </summary>
        public int? MessagesTotal { get; set; }
        public int? MessagesError { get; set; }

        #endregion

        #region Execution properties

        public int Timeout { get; set; }
        public DateTimeOffset? Started { get; set; }
        public DateTimeOffset? Finished { get; set; }
        #endregion

        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? Updated { get; set; }
        #endregion
    }
}
