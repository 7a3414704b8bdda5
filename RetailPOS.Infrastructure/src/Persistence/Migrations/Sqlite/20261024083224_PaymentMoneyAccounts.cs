#nullable disable
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    /// <inheritdoc />
    [DbContext(typeof(SqliteRetailPosDbContext))]
    [Migration("20261024083224_PaymentMoneyAccounts")]
    public partial class PaymentMoneyAccounts : Migration
    {
    }
}
