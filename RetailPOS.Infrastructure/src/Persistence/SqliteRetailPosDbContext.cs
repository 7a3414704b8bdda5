/*
 * A SQLite-specific context type that inherits the shared RetailPosDbContext model without
 * changes.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.Interfaces;

namespace RetailPOS.Infrastructure.Persistence;

public sealed class SqliteRetailPosDbContext(DbContextOptions<SqliteRetailPosDbContext> options) : RetailPosDbContext(options);
