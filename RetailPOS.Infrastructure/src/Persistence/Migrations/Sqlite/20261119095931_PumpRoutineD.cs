using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    /// <inheritdoc />
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::RetailPOS.Infrastructure.Persistence.Sqlite.SqliteRetailPosDbContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.Migration("20261119095931_PumpRoutineD")]
    public partial class PumpRoutineD : Migration
    {
    }
}
