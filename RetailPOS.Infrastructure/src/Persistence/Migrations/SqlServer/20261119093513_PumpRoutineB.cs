using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    public partial class PumpRoutineB : Migration { public PumpRoutineB() { } }
}
