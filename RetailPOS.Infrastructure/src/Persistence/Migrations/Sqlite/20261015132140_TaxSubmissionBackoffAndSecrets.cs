#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    using RetailPOS.Infrastructure.Persistence;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

    /// <inheritdoc />
    [DbContext(typeof(SqliteRetailPosDbContext))]
    [Migration("20261015132140_TaxSubmissionBackoffAndSecrets")]
    public partial class TaxSubmissionBackoffAndSecrets : Migration
    {
    }
}
