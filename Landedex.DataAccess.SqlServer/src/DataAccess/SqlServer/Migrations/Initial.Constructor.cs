/*
 * Declares a public parameterless constructor for the Initial Entity Framework Core migration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Landedex.DataAccess.SqlServer.Migrations
{
    public partial class Initial : Migration
    {
        /// <summary>
        /// The body is empty, so only the base Migration constructor runs.
        /// </summary>
        public Initial()
        { }
    }
}
