/*
 * Declares an Entity Framework Core migration class with an explicit, empty public parameterless
 * constructor.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    /// <inheritdoc />
    public partial class Quotations : Migration
    {
        public Quotations()
        {
        }
    }
}
