using Landedex.DataAccess.PostgreSQL.Contexts;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Landedex.DataAccess.PostgreSQL.Migrations
{
    [DbContext(typeof(PostgreSQLLandedexDatabaseContext))]
    [Migration("20190428034027_Initial")]
    public partial class Initial : Migration
    {
    }
}
