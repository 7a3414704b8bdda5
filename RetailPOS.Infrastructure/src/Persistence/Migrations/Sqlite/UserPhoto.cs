using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    /// <inheritdoc />
    [DbContext(typeof(SqliteRetailPosDbContext))]
    [Migration("20261020131045_UserPhoto")]
    public partial class UserPhoto : Migration
    {
    }
}
