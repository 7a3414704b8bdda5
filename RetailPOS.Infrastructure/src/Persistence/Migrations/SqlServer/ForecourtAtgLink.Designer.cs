#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    public partial class ForecourtAtgLink : Migration
    {
        /// <summary>
        /// EF Core creates migrations through a public parameterless constructor, so keep it.
        /// </summary>
        public ForecourtAtgLink()
        {
        }
    }
}
