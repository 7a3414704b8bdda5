using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RetailPOS.Infrastructure.Persistence;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    /// <inheritdoc />
    [DbContext(typeof(SqliteRetailPosDbContext))]
    [Migration("20261112122412_ManualJournalFlag")]
    public partial class ManualJournalFlag : Migration
    {
    }
}
