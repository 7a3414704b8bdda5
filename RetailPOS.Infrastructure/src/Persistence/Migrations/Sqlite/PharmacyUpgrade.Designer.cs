#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    /// <inheritdoc />
    public partial class PharmacyUpgrade : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
