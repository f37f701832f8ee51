/*
 * Adapts the shared Landedex model to SQLite by running the base model setup first, then
 * overriding column types and adding indexes. Many text columns are declared with SQLite's NOCASE
 * collation, so equality, ordering and indexes on them ignore ASCII letter case. Unique indexes on
 * optional identifiers are partial, filtered to non-null rows, so any number of rows may leave the
 * value empty while every value that is set stays unique.
 */
using Microsoft.EntityFrameworkCore;
using Landedex.Entities;

namespace Landedex.DataAccess.SQLite;

public class SQLiteLandedexDatabaseContext : LandedexDatabaseContext
{
    /// <summary>
    /// Takes options typed for the base context and hands them to the base constructor unchanged,
    /// so whatever builds this context must supply DbContextOptions&lt;LandedexDatabaseContext&gt;,
    /// not options typed for this subclass.
    /// </summary>
    public SQLiteLandedexDatabaseContext(DbContextOptions<LandedexDatabaseContext> options) : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
	{
		// The base configuration runs first so the settings below are applied last and replace any
		// column type or index the base sets for the same property; moving this call to the end
		// would let the base overwrite them.
		base.OnModelCreating(modelBuilder);

		// NOCASE folds only ASCII A to Z: "Alice" and "alice" compare equal, but "É" and "é" do
		// not. Because the collation is part of the column type, it applies to every SQL
		// comparison on the column, not just to queries built by this context.
		modelBuilder.Entity<Account>().Property(p => p.Name).HasColumnType("TEXT COLLATE NOCASE");
        modelBuilder.Entity<Account>().Property(p => p.CompanyName).HasColumnType("TEXT COLLATE NOCASE");
        modelBuilder.Entity<Account>().Property(p => p.BillingEmail).HasColumnType("TEXT COLLATE NOCASE");
        
        // The filter string is raw SQL, so it must name the database column exactly; renaming the
        // property or its column without editing the string leaves the index filter pointing at a
        // name that no longer exists.
        modelBuilder.Entity<Account>().HasIndex(e => e.CustomerId).IsUnique().HasFilter("CustomerId IS NOT NULL");
        modelBuilder.Entity<Account>().HasIndex(e => e.EnterpriseLicenseId).IsUnique().HasFilter("EnterpriseLicenseId IS NOT NULL");
        modelBuilder.Entity<Account>().HasIndex(e => e.WebhookId).IsUnique().HasFilter("WebhookId IS NOT NULL");
        modelBuilder.Entity<AccountUser>().HasIndex(e => e.ApiToken).IsUnique().HasFilter("ApiToken IS NOT NULL");

        modelBuilder.Entity<ArtifactStorage>().Property(p => p.Name).HasColumnType("TEXT COLLATE NOCASE");

        modelBuilder.Entity<Artifact>().Property(p => p.FileName).HasColumnType("TEXT COLLATE NOCASE");
        modelBuilder.Entity<Artifact>().Property(p => p.Name).HasColumnType("TEXT COLLATE NOCASE");

        modelBuilder.Entity<BuildBranch>().Property(p => p.Name).HasColumnType("TEXT COLLATE NOCASE");
        
        modelBuilder.Entity<BuildCache>().Property(p => p.Name).HasColumnType("TEXT COLLATE NOCASE");

        modelBuilder.Entity<BuildCloudGroup>().Property(p => p.Name).HasColumnType("TEXT COLLATE NOCASE");
        modelBuilder.Entity<BuildCloudJob>().Property(p => p.GroupName).HasColumnType("TEXT COLLATE NOCASE");
        modelBuilder.Entity<BuildCloudJob>().Property(p => p.CloudOrGroupName).HasColumnType("TEXT COLLATE NOCASE");
        modelBuilder.Entity<BuildCloud>().Property(p => p.Name).HasColumnType("TEXT COLLATE NOCASE");
        
        // Here the pull request Id is a text column with NOCASE, so lookups by Id, and any key or
        // uniqueness on it, treat values that differ only in letter case as the same.
        modelBuilder.Entity<BuildPullRequest>().Property(p => p.Id).HasColumnType("TEXT COLLATE NOCASE");
        modelBuilder.Entity<BuildPullRequest>().Property(p => p.Title).HasColumnType("TEXT COLLATE NOCASE");
        
        modelBuilder.Entity<BuildTag>().Property(p => p.Name).HasColumnType("TEXT COLLATE NOCASE");
        
        modelBuilder.Entity<BuildWorkerImage>().Property(p => p.Name).HasColumnType("TEXT COLLATE NOCASE");

        modelBuilder.Entity<DeploymentEnvironmentTag>().Property(p => p.Name).HasColumnType("TEXT COLLATE NOCASE");

        modelBuilder.Entity<DeploymentEnvironment>().Property(p => p.Name).HasColumnType("TEXT COLLATE NOCASE");

        modelBuilder.Entity<GitHubAppInstallation>().Property(p => p.TargetName).HasColumnType("TEXT COLLATE NOCASE");

        modelBuilder.Entity<GitHubTeam>().Property(p => p.TeamName).HasColumnType("TEXT COLLATE NOCASE");

        modelBuilder.Entity<Job>().Property(p => p.Name).HasColumnType("TEXT COLLATE NOCASE");
        modelBuilder.Entity<Job>().Property(p => p.GroupName).HasColumnType("TEXT COLLATE NOCASE");
        // The collation applies to the whole stored text, so comparisons on this column match
        // regardless of letter case, not only equality on single names.
        modelBuilder.Entity<Job>().Property(p => p.DependsOnGroupNames).HasColumnType("TEXT COLLATE NOCASE");
        
        modelBuilder.Entity<NuGetFeed>().Property(p => p.FeedId).HasColumnType("TEXT COLLATE NOCASE");
        modelBuilder.Entity<NuGetFeed>().Property(p => p.Name).HasColumnType("TEXT COLLATE NOCASE");

        modelBuilder.Entity<NuGetPackage>().Property(p => p.Id).HasColumnType("TEXT COLLATE NOCASE");
        // With NOCASE on Version, "1.0.0-Beta" and "1.0.0-beta" compare equal, so a query for one
        // version also finds the other.
        modelBuilder.Entity<NuGetPackage>().Property(p => p.Version).HasColumnType("TEXT COLLATE NOCASE");
        modelBuilder.Entity<NuGetPackage>().Property(p => p.Tags).HasColumnType("TEXT COLLATE NOCASE");

        modelBuilder.Entity<Plan>().Property(p => p.Name).HasColumnType("TEXT COLLATE NOCASE");

        modelBuilder.Entity<ProjectTag>().Property(p => p.Name).HasColumnType("TEXT COLLATE NOCASE");
        modelBuilder.Entity<Project>().Property(p => p.Name).HasColumnType("TEXT COLLATE NOCASE");
        modelBuilder.Entity<Project>().Property(p => p.Slug).HasColumnType("TEXT COLLATE NOCASE");
        modelBuilder.Entity<Project>().Property(p => p.RepositoryName).HasColumnType("TEXT COLLATE NOCASE");
        modelBuilder.Entity<Project>().Property(p => p.RepositoryType).HasColumnType("TEXT COLLATE NOCASE");
        modelBuilder.Entity<Project>().Property(p => p.RepositoryScm).HasColumnType("TEXT COLLATE NOCASE");

        modelBuilder.Entity<Role>().Property(p => p.Name).HasColumnType("TEXT COLLATE NOCASE");

        modelBuilder.Entity<Schedule>().Property(p => p.Name).HasColumnType("TEXT COLLATE NOCASE");

        modelBuilder.Entity<SystemSetting>().Property(p => p.Name).HasColumnType("TEXT COLLATE NOCASE");
        modelBuilder.Entity<SystemSetting>().Property(p => p.Type).HasColumnType("TEXT COLLATE NOCASE");

        modelBuilder.Entity<UserInvitation>().Property(p => p.Email).HasColumnType("TEXT COLLATE NOCASE");

        modelBuilder.Entity<User>().Property(p => p.FullName).HasColumnType("TEXT COLLATE NOCASE");
        modelBuilder.Entity<User>().Property(p => p.Email).HasColumnType("TEXT COLLATE NOCASE");
        modelBuilder.Entity<User>().Property(p => p.GitHubUsername).HasColumnType("TEXT COLLATE NOCASE");
        modelBuilder.Entity<User>().Property(p => p.BitBucketUsername).HasColumnType("TEXT COLLATE NOCASE");
        modelBuilder.Entity<User>().Property(p => p.VsoUsername).HasColumnType("TEXT COLLATE NOCASE");
        modelBuilder.Entity<User>().Property(p => p.GitHubEnterpriseUsername).HasColumnType("TEXT COLLATE NOCASE");
        modelBuilder.Entity<User>().Property(p => p.StashUsername).HasColumnType("TEXT COLLATE NOCASE");
        modelBuilder.Entity<User>().Property(p => p.GitLabUserId).HasColumnType("TEXT COLLATE NOCASE");

        // These unique indexes use each column's declared collation: the username columns above
        // are NOCASE, so "Octocat" and "octocat" cannot both be stored. ApiToken and
        // EmailVerificationToken get no NOCASE in this method, so tokens that differ only in case
        // count as distinct here.
        modelBuilder.Entity<User>().HasIndex(e => e.ApiToken).IsUnique().HasFilter("ApiToken IS NOT NULL");
        modelBuilder.Entity<User>().HasIndex(e => e.BitBucketUsername).IsUnique().HasFilter("BitBucketUsername IS NOT NULL");
        modelBuilder.Entity<User>().HasIndex(e => e.EmailVerificationToken).IsUnique().HasFilter("EmailVerificationToken IS NOT NULL");
        modelBuilder.Entity<User>().HasIndex(e => e.GitHubEnterpriseUsername).IsUnique().HasFilter("GitHubEnterpriseUsername IS NOT NULL");
        modelBuilder.Entity<User>().HasIndex(e => e.GitHubUsername).IsUnique().HasFilter("GitHubUsername IS NOT NULL");
        modelBuilder.Entity<User>().HasIndex(e => e.GitLabUserId).IsUnique().HasFilter("GitLabUserId IS NOT NULL");
        modelBuilder.Entity<User>().HasIndex(e => e.StashUsername).IsUnique().HasFilter("StashUsername IS NOT NULL");
        modelBuilder.Entity<User>().HasIndex(e => e.VsoUsername).IsUnique().HasFilter("VsoUsername IS NOT NULL");
	}
}
