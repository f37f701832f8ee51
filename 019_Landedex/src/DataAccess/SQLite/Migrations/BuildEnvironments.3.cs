using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Landedex.DataAccess.SQLite.Migrations
{
    [DbContext(typeof(SQLiteLandedexDatabaseContext))]
    [Migration("20200331182715_BuildEnvironments")]
    public partial class BuildEnvironments : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
