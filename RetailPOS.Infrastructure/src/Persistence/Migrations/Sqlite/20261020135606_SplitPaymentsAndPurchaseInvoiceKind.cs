using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RetailPOS.Infrastructure.Persistence.Data;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    /// <inheritdoc />
    [DbContext(typeof(SqliteRetailPosDbContext))]
    [Migration("20261020135606_SplitPaymentsAndPurchaseInvoiceKind")]
    public partial class SplitPaymentsAndPurchaseInvoiceKind : Migration
    {
    }
}
