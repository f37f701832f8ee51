using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Landedex.DataAccess.Migrator
{
    public class SQLiteDatabaseMigrator : DatabaseMigratorBase
    {
        public SQLiteDatabaseMigrator(LandedexDatabaseContext sourceContext, LandedexDatabaseContext destinationContext) : base(sourceContext, destinationContext)
        {
        }

        protected override string GenerateInsertSql<T>(
            string tableName, IEnumerable<string> props, bool hasIdentityColumns)
        {
            // SQLite takes explicit values for AUTOINCREMENT keys and moves its sequence past
            // them, so identity columns need no extra step here.
            var insertSql = new StringBuilder();
            insertSql.AppendFormat("INSERT INTO \"{0}\" ({1}) VALUES ({2})",
                tableName, string.Join(", ", props.Select(p => "\"" + p + "\"")),
                string.Join(", ", props.Select(p => "@" + p)));
            return insertSql.ToString();
        }
    }
}
