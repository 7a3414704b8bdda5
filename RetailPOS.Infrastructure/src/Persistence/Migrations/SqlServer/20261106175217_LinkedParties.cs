using Microsoft.EntityFrameworkCore.Migrations;
using RetailPOS.Infrastructure.Persistence;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    public partial class LinkedParties : Migration
    {
    }
}
