using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using RetailPOS.Infrastructure.Persistence;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite;

/// <inheritdoc />
public partial class CateringPhase3 : Migration
{
}
