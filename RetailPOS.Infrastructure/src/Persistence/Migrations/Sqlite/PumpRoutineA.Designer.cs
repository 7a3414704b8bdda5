#pragma warning disable CS1591

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    public partial class PumpRoutineA : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}

#pragma warning restore CS1591
