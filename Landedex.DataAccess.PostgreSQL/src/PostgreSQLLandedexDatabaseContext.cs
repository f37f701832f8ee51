/*
 * Adapts the shared entity model to PostgreSQL: after the base context builds the model, it
 * switches many text columns of accounts, projects, builds, jobs, packages and users to the CITEXT
 * type and adds unique indexes that only cover rows where the indexed column is not null. These
 * calls only shape the model EF Core uses for migrations and queries, and no data is touched here.
 * A later Fluent API setting on a property replaces an earlier one, so each call here overrides
 * whatever column type the base model gave that property.
 */
using Microsoft.EntityFrameworkCore;
using Landedex.Entities;

namespace Landedex.DataAccess.PostgreSQL
{
    /// <summary>
    /// Only OnModelCreating is overridden; all other behaviour comes from the base context.
    /// </summary>
    public class PostgreSQLLandedexDatabaseContext : LandedexDatabaseContext
    {
        /// <summary>
        /// Takes options typed for the base context, so options built for LandedexDatabaseContext
        /// can be passed in unchanged and go straight to the base constructor.
        /// </summary>
        public PostgreSQLLandedexDatabaseContext(DbContextOptions<LandedexDatabaseContext> options) : base(options)
        {
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Must run first, because base settings applied after the overrides below would
            // replace them for the same properties.
            base.OnModelCreating(modelBuilder);

            // some columns should be case insensitive and unlimited length

            modelBuilder.Entity<Account>().Property(p => p.Name).HasColumnType("CITEXT");
            // CITEXT comes from the PostgreSQL citext extension, which must exist in the database
            // before a migration that creates these columns can run.
            modelBuilder.Entity<Account>().Property(p => p.CompanyName).HasColumnType("CITEXT");
            modelBuilder.Entity<Account>().Property(p => p.BillingEmail).HasColumnType("CITEXT");

            // The raw SQL filter quotes the column name because PostgreSQL folds unquoted
            // identifiers to lower case, and rows with a null CustomerId are left out of the
            // index, so any number of accounts can have no value while two accounts with the same
            // non-null value are rejected.
            modelBuilder.Entity<Account>().HasIndex(e => e.CustomerId).IsUnique().HasFilter("\"CustomerId\" IS NOT NULL");
            modelBuilder.Entity<Account>().HasIndex(e => e.EnterpriseLicenseId).IsUnique().HasFilter("\"EnterpriseLicenseId\" IS NOT NULL");
            modelBuilder.Entity<Account>().HasIndex(e => e.WebhookId).IsUnique().HasFilter("\"WebhookId\" IS NOT NULL");
            modelBuilder.Entity<AccountUser>().HasIndex(e => e.ApiToken).IsUnique().HasFilter("\"ApiToken\" IS NOT NULL");

            modelBuilder.Entity<ArtifactStorage>().Property(p => p.Name).HasColumnType("CITEXT");
            modelBuilder.Entity<Artifact>().Property(p => p.FileName).HasColumnType("CITEXT");
            modelBuilder.Entity<Artifact>().Property(p => p.Name).HasColumnType("CITEXT");

            modelBuilder.Entity<BuildBranch>().Property(p => p.Name).HasColumnType("CITEXT");

            modelBuilder.Entity<BuildCache>().Property(p => p.Name).HasColumnType("CITEXT");

            modelBuilder.Entity<BuildCloudGroup>().Property(p => p.Name).HasColumnType("CITEXT");

            modelBuilder.Entity<BuildCloudJob>().Property(p => p.GroupName).HasColumnType("CITEXT");
            modelBuilder.Entity<BuildCloudJob>().Property(p => p.CloudOrGroupName).HasColumnType("CITEXT");

            modelBuilder.Entity<BuildCloud>().Property(p => p.Name).HasColumnType("CITEXT");

            // Equality on a CITEXT column ignores case, so Id values that differ only in letter
            // case, such as "ab" and "AB", compare as equal in database queries.
            modelBuilder.Entity<BuildPullRequest>().Property(p => p.Id).HasColumnType("CITEXT");
            modelBuilder.Entity<BuildPullRequest>().Property(p => p.Title).HasColumnType("CITEXT");

            modelBuilder.Entity<BuildTag>().Property(p => p.Name).HasColumnType("CITEXT");

            modelBuilder.Entity<BuildWorkerImage>().Property(p => p.Name).HasColumnType("CITEXT");

            modelBuilder.Entity<DeploymentEnvironmentTag>().Property(p => p.Name).HasColumnType("CITEXT");

            modelBuilder.Entity<DeploymentEnvironment>().Property(p => p.Name).HasColumnType("CITEXT");

            modelBuilder.Entity<GitHubAppInstallation>().Property(p => p.TargetName).HasColumnType("CITEXT");

            modelBuilder.Entity<GitHubTeam>().Property(p => p.TeamName).HasColumnType("CITEXT");

            modelBuilder.Entity<Job>().Property(p => p.Name).HasColumnType("CITEXT");
            modelBuilder.Entity<Job>().Property(p => p.GroupName).HasColumnType("CITEXT");
            // This group-name list column is stored case-insensitively too, so database
            // comparisons on it ignore case just as they do for Name and GroupName.
            modelBuilder.Entity<Job>().Property(p => p.DependsOnGroupNames).HasColumnType("CITEXT");

            modelBuilder.Entity<NuGetFeed>().Property(p => p.FeedId).HasColumnType("CITEXT");
            modelBuilder.Entity<NuGetFeed>().Property(p => p.Name).HasColumnType("CITEXT");

            modelBuilder.Entity<NuGetPackage>().Property(p => p.Id).HasColumnType("CITEXT");
            modelBuilder.Entity<NuGetPackage>().Property(p => p.Version).HasColumnType("CITEXT");
            modelBuilder.Entity<NuGetPackage>().Property(p => p.Tags).HasColumnType("CITEXT");

            modelBuilder.Entity<Plan>().Property(p => p.Name).HasColumnType("CITEXT");

            modelBuilder.Entity<ProjectTag>().Property(p => p.Name).HasColumnType("CITEXT");

            modelBuilder.Entity<Project>().Property(p => p.Name).HasColumnType("CITEXT");
            modelBuilder.Entity<Project>().Property(p => p.Slug).HasColumnType("CITEXT");
            modelBuilder.Entity<Project>().Property(p => p.RepositoryName).HasColumnType("CITEXT");
            modelBuilder.Entity<Project>().Property(p => p.RepositoryType).HasColumnType("CITEXT");
            modelBuilder.Entity<Project>().Property(p => p.RepositoryScm).HasColumnType("CITEXT");

            modelBuilder.Entity<Role>().Property(p => p.Name).HasColumnType("CITEXT");

            modelBuilder.Entity<Schedule>().Property(p => p.Name).HasColumnType("CITEXT");

            modelBuilder.Entity<SystemSetting>().Property(p => p.Name).HasColumnType("CITEXT");
            modelBuilder.Entity<SystemSetting>().Property(p => p.Type).HasColumnType("CITEXT");

            modelBuilder.Entity<UserInvitation>().Property(p => p.Email).HasColumnType("CITEXT");

            modelBuilder.Entity<User>().Property(p => p.FullName).HasColumnType("CITEXT");
            modelBuilder.Entity<User>().Property(p => p.Email).HasColumnType("CITEXT");
            modelBuilder.Entity<User>().Property(p => p.GitHubUsername).HasColumnType("CITEXT");
            modelBuilder.Entity<User>().Property(p => p.BitBucketUsername).HasColumnType("CITEXT");
            modelBuilder.Entity<User>().Property(p => p.VsoUsername).HasColumnType("CITEXT");
            modelBuilder.Entity<User>().Property(p => p.GitHubEnterpriseUsername).HasColumnType("CITEXT");
            modelBuilder.Entity<User>().Property(p => p.StashUsername).HasColumnType("CITEXT");
            // GitLabUserId is stored as CITEXT like the usernames, so its unique index below also
            // compares values without regard to case.
            modelBuilder.Entity<User>().Property(p => p.GitLabUserId).HasColumnType("CITEXT");

            modelBuilder.Entity<User>().HasIndex(e => e.ApiToken).IsUnique().HasFilter("\"ApiToken\" IS NOT NULL");
            // Because BitBucketUsername is CITEXT, this unique index uses case-insensitive
            // equality: a second user named "Alice" is rejected when "alice" already exists, while
            // users whose value is null are not indexed at all.
            modelBuilder.Entity<User>().HasIndex(e => e.BitBucketUsername).IsUnique().HasFilter("\"BitBucketUsername\" IS NOT NULL");
            modelBuilder.Entity<User>().HasIndex(e => e.EmailVerificationToken).IsUnique().HasFilter("\"EmailVerificationToken\" IS NOT NULL");
            modelBuilder.Entity<User>().HasIndex(e => e.GitHubEnterpriseUsername).IsUnique().HasFilter("\"GitHubEnterpriseUsername\" IS NOT NULL");
            modelBuilder.Entity<User>().HasIndex(e => e.GitHubUsername).IsUnique().HasFilter("\"GitHubUsername\" IS NOT NULL");
            modelBuilder.Entity<User>().HasIndex(e => e.GitLabUserId).IsUnique().HasFilter("\"GitLabUserId\" IS NOT NULL");
            modelBuilder.Entity<User>().HasIndex(e => e.StashUsername).IsUnique().HasFilter("\"StashUsername\" IS NOT NULL");
            modelBuilder.Entity<User>().HasIndex(e => e.VsoUsername).IsUnique().HasFilter("\"VsoUsername\" IS NOT NULL");
        }
    }
}
