/*
 * Entity Framework entity for a package feed that one account owns and, when ProjectId is set, one
 * of its projects. The virtual navigation properties let lazy-loading proxies fetch the account,
 * the project and the packages.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    /// <summary>
    /// Package feed of an account, or of one project of it when ProjectId is set.
    /// </summary>
    public class NuGetFeed
    {
        public int NuGetFeedId { get; set; }

        #region Account

        [ForeignKey("Account")]
        public int AccountId { get; set; }
        public virtual Account Account { get; set; }

        #endregion

        #region Project

        /// <summary>
        /// The key is nullable, so a feed without a project keeps a null foreign key.
        /// </summary>
        [ForeignKey("Project")]
        public int? ProjectId { get; set; }
        public virtual Project Project { get; set; }

        #endregion

        /// <summary>
        /// Caps FeedId at 200 characters, a limit used both for validation and for the column size.
        /// </summary>
        [StringLength(200)]
        public string FeedId { get; set; }

        public string Name { get; set; }

        public string ApiKey { get; set; }

        public bool PublishingEnabled { get; set; }

        public virtual ICollection<NuGetFeedPackage> Packages { get; set; }

        public DateTimeOffset Created { get; set; }

        public DateTimeOffset? Updated { get; set; }
    }
}
