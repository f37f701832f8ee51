using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Landedex.DataAccess.Migrator
{
    public class SqlServerDatabaseMigrator : DatabaseMigratorBase
    {
        public SqlServerDatabaseMigrator(LandedexDatabaseContext sourceContext, LandedexDatabaseContext destinationContext) : base(sourceContext, destinationContext)
        {
        }

        protected override string GenerateInsertSql<T>(
            string tableName, IEnumerable<string> props, bool hasIdentityColumns)
        {
            var insertSql = new StringBuilder();
            // SQL Server rejects explicit values for an identity column unless IDENTITY_INSERT is
            // on for the table; explicit values also move the identity seed past the copied ids.
            if (hasIdentityColumns)
            {
                insertSql.AppendFormat("SET IDENTITY_INSERT [{0}] ON; ", tableName);
            }
            insertSql.AppendFormat("INSERT INTO [{0}] ({1}) VALUES ({2})",
                tableName, string.Join(", ", props.Select(p => "[" + p + "]")),
                string.Join(", ", props.Select(p => "@" + p)));
            if (hasIdentityColumns)
            {
                insertSql.AppendFormat("; SET IDENTITY_INSERT [{0}] OFF", tableName);
            }
            return insertSql.ToString();
        }
    }
}
