using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    /// <inheritdoc />
    [DbContext(typeof(SqlServerRetailPosDbContext))]
    [Migration("20260922072126_InitialCreate")]
    public partial class InitialCreate : Migration
    {
    }
}
