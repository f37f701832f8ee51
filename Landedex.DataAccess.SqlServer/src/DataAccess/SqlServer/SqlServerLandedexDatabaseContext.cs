/*
 * Extends the shared Landedex model with SQL Server-specific unique indexes on optional columns of
 * accounts, account users and users. Each index is filtered to non-null rows, so many rows may
 * leave the column empty while any value that is set must be distinct.
 */
using Landedex.Entities;
using Microsoft.EntityFrameworkCore;

namespace Landedex.DataAccess.SqlServer;

public class SqlServerLandedexDatabaseContext : LandedexDatabaseContext
{
    /// <summary>
    /// Takes options typed for the base context, so it can be registered in place of
    /// LandedexDatabaseContext.
    /// </summary>
    public SqlServerLandedexDatabaseContext(DbContextOptions<LandedexDatabaseContext> options): base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Runs the base configuration first, so the index definitions below are layered on top of
        // the model it builds.
        base.OnModelCreating(modelBuilder);

        // HasFilter takes raw SQL Server syntax with bracketed column names; without the filter,
        // SQL Server treats NULL as a value in a unique index, so a second account with no
        // CustomerId would fail to insert.
        modelBuilder.Entity<Account>()
            .HasIndex(e => e.CustomerId)
            .IsUnique()
            .HasFilter("[CustomerId] IS NOT NULL");

        modelBuilder.Entity<Account>()
            .HasIndex(e => e.EnterpriseLicenseId)
            .IsUnique()
            .HasFilter("[EnterpriseLicenseId] IS NOT NULL");

        modelBuilder.Entity<Account>()
            .HasIndex(e => e.WebhookId)
            .IsUnique()
            .HasFilter("[WebhookId] IS NOT NULL");

        // Uniqueness holds per table only: an AccountUser and a User may hold the same ApiToken,
        // since these two indexes are separate.
        modelBuilder.Entity<AccountUser>()
            .HasIndex(e => e.ApiToken)
            .IsUnique()
            .HasFilter("[ApiToken] IS NOT NULL");

        modelBuilder.Entity<User>()
            .HasIndex(e => e.ApiToken)
            .IsUnique()
            .HasFilter("[ApiToken] IS NOT NULL");

        modelBuilder.Entity<User>()
            .HasIndex(e => e.BitBucketUsername)
            .IsUnique()
            .HasFilter("[BitBucketUsername] IS NOT NULL");

        modelBuilder.Entity<User>()
            .HasIndex(e => e.EmailVerificationToken)
            .IsUnique()
            .HasFilter("[EmailVerificationToken] IS NOT NULL");

        modelBuilder.Entity<User>()
            .HasIndex(e => e.GitHubEnterpriseUsername)
            .IsUnique()
            .HasFilter("[GitHubEnterpriseUsername] IS NOT NULL");

        modelBuilder.Entity<User>()
            .HasIndex(e => e.GitHubUsername)
            .IsUnique()
            .HasFilter("[GitHubUsername] IS NOT NULL");

        modelBuilder.Entity<User>()
            .HasIndex(e => e.GitLabUserId)
            .IsUnique()
            .HasFilter("[GitLabUserId] IS NOT NULL");

        modelBuilder.Entity<User>()
            .HasIndex(e => e.StashUsername)
            .IsUnique()
            .HasFilter("[StashUsername] IS NOT NULL");

        modelBuilder.Entity<User>()
            .HasIndex(e => e.VsoUsername)
            .IsUnique()
            .HasFilter("[VsoUsername] IS NOT NULL");
    }
}
