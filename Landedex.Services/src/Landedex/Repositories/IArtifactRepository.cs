/*
 * Adds artifact cleanup to the base repository. It deletes artifacts by age in months and purges
 * deleted ones capped by maxRows, with a dry-run option.
 */
using System.Collections.Generic;
using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Repositories
{
    public interface IArtifactRepository : IRepositoryBase<Artifact>
    {
        int DeleteOldArtifacts(int maxAgeMonths);
        IList<DeletedArtifactModel> PurgeDeletedArtifacts(int maxAgeMonths, int maxRows, bool dryRun);
    }
}
