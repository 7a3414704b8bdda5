using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite;

/// <summary>
/// Phase 3 Clinical Core — ClinicTokens (the queue), ClinicVitals,
/// ClinicPrescriptions + the PrescriptionLines child. SQLite mirror.
/// </summary>
public partial class ClinicPhase3Clinical : Migration
{
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Prescription lines are the child of ClinicPrescriptions, so they are dropped first,
        // before their parent table goes.
        migrationBuilder.DropTable(name: "ClinicPrescriptionLines");
        migrationBuilder.DropTable(name: "ClinicVitals");
        migrationBuilder.DropTable(name: "ClinicPrescriptions");
        migrationBuilder.DropTable(name: "ClinicTokens");
    }
}
