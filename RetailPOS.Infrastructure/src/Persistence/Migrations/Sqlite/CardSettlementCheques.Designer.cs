using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RetailPOS.Application.Enums;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence.DbContexts;
using RetailPOS.Infrastructure.Persistence.Seed;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    /// <inheritdoc />
    public partial class CardSettlementCheques : Migration
    {
    }
}
