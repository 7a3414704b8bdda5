/*
 * Registers an Entity Framework Core migration for the SQL Server retail POS context; its
 * migration id sets where it runs among that context's migrations.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    [DbContext(typeof(SqlServerRetailPosDbContext))]
    [Migration("20261119101808_PumpRoutineE")]
    public partial class PumpRoutineE : Migration {
        /// <summary>
        /// Parameterless constructor that does nothing; Entity Framework Core creates the migration
        /// through it when applying migrations.
        /// </summary>
        public PumpRoutineE()
        {
        }
    }
}
