/*
 * Gives the partial Initial migration an explicit public parameterless constructor that performs
 * no setup of its own.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Landedex.DataAccess.PostgreSQL.Migrations
{
    public partial class Initial : Migration
    {
        /// <summary>
        /// The body is empty, so only the base Migration constructor runs when an instance is
        /// created.
        /// </summary>
        public Initial()
        {
        }
    }
}
