/*
 * Copies rows of one table at a time from a source LandedexDatabaseContext into a destination
 * context, with subclasses supplying the INSERT statement for their database. MigrateTable reads
 * the source DbSet untracked, splits it into batches, and passes each batch to SaveEntities, which
 * inserts it with Dapper inside one destination transaction. Hooks run before and after each table
 * so a subclass can prepare or repair the destination, for example by resetting identity seeds. A
 * per-table counter is kept across batches for progress tracing.
 */
using Landedex.Utilities;
using Dapper;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Landedex.DataAccess.Migrator
{
    /// <summary>
    /// Subclasses must implement GenerateInsertSql; the hooks are optional and empty by default.
    /// </summary>
    public abstract class DatabaseMigratorBase
    {
        public const int BATCH_SIZE = 100;
        private LandedexDatabaseContext _sourceContext;
        private LandedexDatabaseContext _destinationContext;

        protected LandedexDatabaseContext SourceContext
        {
            get { return _sourceContext; }
        }
        protected LandedexDatabaseContext DestinationContext
        {
            get { return _destinationContext; }
        }

        protected abstract string GenerateInsertSql<T>(
            string tableName, IEnumerable<string> props, bool hasIdentityColumns);

        /// <summary>
        /// Running insert totals keyed by table name, kept for the life of the migrator, so the
        /// trace after each batch shows the cumulative count, not just that batch's size.
        /// </summary>
        private Dictionary<string, int> recordCounters = new Dictionary<string, int>();

        public DatabaseMigratorBase(LandedexDatabaseContext sourceContext, LandedexDatabaseContext destinationContext)
        {
            _sourceContext = sourceContext;
            _destinationContext = destinationContext;
        }

        public virtual void OnBeforeMigration()
        {
        }

        public virtual void OnAfterMigration()
        {
        }

        protected virtual void OnBeforeTableMigration<T>(string tableName, string identityColumnName)
        {
        }

        protected internal virtual void OnAfterTableMigration<T>(string tableName, string identityColumnName)
        {
        }

        /// <summary>
        /// Both expressions must be plain property accesses, such as c =&gt; c.Orders and o =&gt;
        /// o.Id, because the member name is read directly as the table or column name; any other
        /// shape makes the cast yield null and throw. Passing an identity column only sets
        /// hasIdentityColumns and the name given to the hooks.
        /// </summary>
        public virtual void MigrateTable<T>(
            Expression<Func<LandedexDatabaseContext, DbSet<T>>> tableExpr,
            Expression<Func<T, int>> identityColumn = null, Action<T> transformAction = null) where T : class
        {
            var tableName = (tableExpr.Body as MemberExpression).Member.Name;
            string identityColumnName = null;
            if (identityColumn != null)
            {
                identityColumnName = (identityColumn.Body as MemberExpression).Member.Name;
            }

            OnBeforeTableMigration<T>(tableName, identityColumnName);

            // Each batch is committed in its own transaction, so a failure rolls back only the
            // current batch while earlier batches stay inserted.
            foreach (var entityBatch in GetEntities(tableExpr).Batch(BATCH_SIZE))
            {
                SaveEntities(tableExpr, entityBatch, identityColumnName != null, transformAction);
            }

            OnAfterTableMigration<T>(tableName, identityColumnName);
        }

        protected IEnumerable<T> GetEntities<T>(Expression<Func<LandedexDatabaseContext, DbSet<T>>> tableExpr) where T : class
        {
            var memberExpr = tableExpr.Body as MemberExpression;
            var propInfo = memberExpr.Member as PropertyInfo;
            // AsNoTracking keeps the source context from tracking the entities, which
            // transformAction may then change before insert.
            return (propInfo.GetValue(_sourceContext) as DbSet<T>).AsNoTracking();
        }

        public void SaveEntities<T>(
            Expression<Func<LandedexDatabaseContext, DbSet<T>>> tableExpr,
            IEnumerable<T> entities, bool hasIdentityColumns, Action<T> transformAction = null) where T : class
        {
            var entityType = typeof(T);
            var tableName = (tableExpr.Body as MemberExpression).Member.Name;
            // Only value-type and string properties become columns, which leaves navigation and
            // collection properties out of the INSERT.
            var props = entityType.GetProperties()
                .Where(p => p.PropertyType.IsValueType || p.PropertyType == typeof(string))
                .Select(p => p.Name);

            var insertSql = GenerateInsertSql<T>(tableName, props, hasIdentityColumns);
            DbTransaction dbTransaction = null;
            try
            {
                // Opening here and closing in finally means each call gets and releases the
                // connection for just this batch.
                _destinationContext.Database.OpenConnection();
                var connection = _destinationContext.Database.GetDbConnection();
                dbTransaction = connection.BeginTransaction();
                if (!recordCounters.ContainsKey(tableName))
                {
                    recordCounters[tableName] = 0;
                }
                foreach (var entity in entities)
                {
                    transformAction?.Invoke(entity);
                    // Dapper binds each @Name parameter in insertSql to the entity property of the
                    // same name.
                    connection.Execute(insertSql, entity, dbTransaction);
                    recordCounters[tableName]++;
                }
                dbTransaction.Commit();

                Trace.TraceInformation("{0}: {1}", tableName, recordCounters[tableName]);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error inserting a record into " + tableName, ex);
                // The transaction is null if opening the connection or beginning it failed, so
                // rollback is skipped in that case.
                dbTransaction?.Rollback();
                throw;
            }
            finally
            {
                _destinationContext.Database.CloseConnection();
            }
        }
    }
}
