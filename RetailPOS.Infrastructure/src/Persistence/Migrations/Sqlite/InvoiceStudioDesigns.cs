#pragma warning disable IDE0130
namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite;
#pragma warning restore IDE0130

using Microsoft.EntityFrameworkCore.Migrations;

public partial class InvoiceStudioDesigns : Migration { }
