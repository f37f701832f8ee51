using Microsoft.EntityFrameworkCore.Migrations;

namespace Landedex.DataAccess.SQLite.Migrations {
    public partial class Initial : Migration {
        /// <summary>
        /// Parameterless constructor lets the migration tooling create this migration.
        /// </summary>
        public Initial() {
        }
    }
}
