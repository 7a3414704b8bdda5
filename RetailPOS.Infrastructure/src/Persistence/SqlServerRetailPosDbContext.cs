/*
 * A SQL Server-specific context type that inherits the shared RetailPosDbContext model unchanged.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.Interfaces;

namespace RetailPOS.Infrastructure.Persistence;

public sealed class SqlServerRetailPosDbContext(DbContextOptions<SqlServerRetailPosDbContext> options) : RetailPosDbContext(options);
