/*
 * EF Core migration for SQLite that puts a purchase-header table between fuel trips and their
 * loads, so one trip's loads can be grouped under several purchase records, each with its own
 * supplier, invoice and request key. Up adds a nullable link column on the loads, creates the
 * header table with its keys and indexes, and joins the two with a foreign key. It then back-fills
 * one header per existing trip from the trip's own columns and points that trip's loads at it.
 * Down removes the link and the table in the reverse order.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RetailPOS.Infrastructure.Persistence;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    [DbContext(typeof(SqliteRetailPosDbContext))]
    [Migration("20261106173908_MultiDepotTrips")]
    public partial class MultiDepotTrips : Migration
    {
        /// <summary>
        /// The steps run in a fixed order: the header table must exist before the loads' foreign
        /// key and the back-fill. The load update must follow the insert, because it looks up the
        /// Sequence 1 headers that the insert creates.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A trip can now hold several different-depot purchased loads.
            // The FuelTrips columns are kept; their values are copied into the new purchase headers.

            migrationBuilder.AddColumn<int>(
                name: "FuelTripPurchaseId",
                table: "FuelTripLoads",
                type: "INTEGER",
                nullable: true);

            // These columns mirror the FuelTrips fields that the back-fill copies, apart from
            // Sequence and the update audit fields, which the insert leaves at their defaults.
            migrationBuilder.CreateTable(
                name: "FuelTripPurchases",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    FuelTripId = table.Column<int>(type: "INTEGER", nullable: false),
                    Sequence = table.Column<int>(type: "INTEGER", nullable: false),
                    SupplierId = table.Column<int>(type: "INTEGER", nullable: false),
                    PurchaseInvoiceId = table.Column<int>(type: "INTEGER", nullable: false),
                    SupplierInvoiceNo = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    DepotOrderNo = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    LoadedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    RequestKey = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedByUserId = table.Column<int>(type: "INTEGER", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    UpdatedByUserId = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FuelTripPurchases", x => x.Id);
                    // Deleting a trip also deletes its purchase headers.
                    table.ForeignKey(
                        name: "FK_FuelTripPurchases_FuelTrips_FuelTripId",
                        column: x => x.FuelTripId,
                        principalTable: "FuelTrips",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // A purchase invoice cannot be deleted while a header still refers to it.
                    table.ForeignKey(
                        name: "FK_FuelTripPurchases_PurchaseInvoices_PurchaseInvoiceId",
                        column: x => x.PurchaseInvoiceId,
                        principalTable: "PurchaseInvoices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Likewise, a supplier cannot be deleted while any header names it.
                    table.ForeignKey(
                        name: "FK_FuelTripPurchases_Suppliers_SupplierId",
                        column: x => x.SupplierId,
                        principalTable: "Suppliers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateIndex(
                name: "IX_FuelTripLoads_FuelTripPurchaseId",
                table: "FuelTripLoads",
                column: "FuelTripPurchaseId");

            // Each trip may use a sequence number only once, so the back-filled header is the only
            // Sequence 1 row for its trip, and the load update's subquery finds at most one row.
            migrationBuilder.CreateIndex(
                name: "IX_FuelTripPurchases_FuelTripId_Sequence",
                table: "FuelTripPurchases",
                columns: new[] { "FuelTripId", "Sequence" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_FuelTripPurchases_PurchaseInvoiceId",
                table: "FuelTripPurchases",
                column: "PurchaseInvoiceId");

            // Request keys must be distinct across all headers, so the back-fill fails if two
            // existing trips share a RequestKey.
            migrationBuilder.CreateIndex(
                name: "IX_FuelTripPurchases_RequestKey",
                table: "FuelTripPurchases",
                column: "RequestKey",
                unique: true);

            // This index is not unique, so the same supplier invoice number may appear on several
            // headers; it serves lookups by supplier and invoice number.
            migrationBuilder.CreateIndex(
                name: "IX_FuelTripPurchases_SupplierId_SupplierInvoiceNo",
                table: "FuelTripPurchases",
                columns: new[] { "SupplierId", "SupplierInvoiceNo" });

            // A header cannot be deleted while loads still point at it. The column stays nullable,
            // so loads are valid before the back-fill links them.
            migrationBuilder.AddForeignKey(
                name: "FK_FuelTripLoads_FuelTripPurchases_FuelTripPurchaseId",
                table: "FuelTripLoads",
                column: "FuelTripPurchaseId",
                principalTable: "FuelTripPurchases",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // Back-fill: one purchase header (Sequence 1) per existing trip, then
            // attach its loads to it. No-op on a fresh database (no trips yet).
            migrationBuilder.Sql(@"INSERT INTO ""FuelTripPurchases"" (""FuelTripId"", ""Sequence"", ""SupplierId"", ""PurchaseInvoiceId"", ""SupplierInvoiceNo"", ""DepotOrderNo"", ""LoadedAt"", ""RequestKey"", ""CreatedAt"", ""CreatedByUserId"", ""IsDeleted"")
SELECT t.""Id"", 1, t.""SupplierId"", t.""PurchaseInvoiceId"", t.""SupplierInvoiceNo"", t.""DepotOrderNo"", t.""LoadedAt"", t.""RequestKey"", t.""CreatedAt"", t.""CreatedByUserId"", t.""IsDeleted""
FROM ""FuelTrips"" t
WHERE NOT EXISTS (SELECT 1 FROM ""FuelTripPurchases"" p WHERE p.""FuelTripId"" = t.""Id"");" );

            // Only unlinked loads are touched, so a re-run leaves existing links alone. A load
            // whose trip has no header gets NULL from the scalar subquery.
            migrationBuilder.Sql(@"UPDATE ""FuelTripLoads"" SET ""FuelTripPurchaseId"" =
(SELECT p.""Id"" FROM ""FuelTripPurchases"" p WHERE p.""FuelTripId"" = ""FuelTripLoads"".""FuelTripId"" AND p.""Sequence"" = 1)
WHERE ""FuelTripPurchaseId"" IS NULL;" );
        }

        /// <summary>
        /// Down discards every header row, including any beyond Sequence 1. The FuelTrips columns
        /// were never removed, so the trip-level values remain.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The loads' reference to the header table is removed before that table is dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_FuelTripLoads_FuelTripPurchases_FuelTripPurchaseId",
                table: "FuelTripLoads");

            migrationBuilder.DropTable(
                name: "FuelTripPurchases");

            // The index on the link column is dropped before the column itself.
            migrationBuilder.DropIndex(
                name: "IX_FuelTripLoads_FuelTripPurchaseId",
                table: "FuelTripLoads");

            migrationBuilder.DropColumn(
                name: "FuelTripPurchaseId",
                table: "FuelTripLoads");
        }
    }
}
