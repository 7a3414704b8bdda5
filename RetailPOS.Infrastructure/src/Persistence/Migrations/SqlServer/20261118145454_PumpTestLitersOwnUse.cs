using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    /// <inheritdoc />
    [DbContext(typeof(SqlServerRetailPosDbContext))]
    [Migration("20261118145454_PumpTestLitersOwnUse")]
    public partial class PumpTestLitersOwnUse : Migration
    {
    }
}
