using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer;

public partial class SalesScreenLayouts : Migration { }
