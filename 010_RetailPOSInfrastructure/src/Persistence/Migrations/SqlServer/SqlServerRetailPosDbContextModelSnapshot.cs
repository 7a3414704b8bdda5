namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer;

using Microsoft.EntityFrameworkCore.Infrastructure;

internal partial class SqlServerRetailPosDbContextModelSnapshot : ModelSnapshot
{
}
