/*
 * Supplies PostgreSQL SQL for the migrator: quoted INSERT statements and, after a table with an
 * identity column, a sequence reset so later inserts continue past the copied keys.
 */
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace Landedex.DataAccess.Migrator
{
    public class PostgreSQLDatabaseMigrator : DatabaseMigratorBase
    {
        public PostgreSQLDatabaseMigrator(LandedexDatabaseContext sourceContext, LandedexDatabaseContext destinationContext) : base(sourceContext, destinationContext)
        {
        }

        protected override string GenerateInsertSql<T>(
            string tableName, IEnumerable<string> props, bool hasIdentityColumns)
        {
            var insertSql = new StringBuilder();
            insertSql.AppendFormat("INSERT INTO \"{0}\" ({1}) VALUES ({2})",
                tableName, string.Join(", ", props.Select(p => "\"" + p + "\"")),
                string.Join(", ", props.Select(p => "@" + p)));
            return insertSql.ToString();
        }

        protected internal override void OnAfterTableMigration<T>(string tableName, string identityColumnName)
        {
            if (identityColumnName != null)
            {
                Trace.TraceInformation("Updating seed value of identity column in {0} table", tableName);

                // Sets the column's serial sequence to the largest copied value, so the next
                // generated key does not collide with a migrated row.
                DestinationContext.Database.ExecuteSqlRaw(string.Format("SELECT setval(pg_get_serial_sequence('\"{0}\"', '{1}'), max(\"{1}\")) FROM \"{0}\"", tableName, identityColumnName));
            }
        }
    }
}
