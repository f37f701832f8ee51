using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Landedex.DataAccess.PostgreSQL.Migrations
{
    [DbContext(typeof(PostgreSQLLandedexDatabaseContext))]
    [Migration("20200331201115_BuildEnvironments")]
    public partial class BuildEnvironments : Migration
    {
    }
}
