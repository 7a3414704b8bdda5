/*
 * Reads restaurant tables together with a summary of each table's open order, and creates, updates
 * and deletes table records through the EF Core context. Both list methods go through
 * GetTablesAsync, which loads the tables and, in a second query, every order that is Open or
 * KitchenSent with its lines, then pairs them in memory by TableId. Order totals include tax
 * through CalculateLineTotal. Writes save immediately, and update and delete throw
 * KeyNotFoundException for an unknown id.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services
{
    public class RestaurantTableService : IRestaurantTableService
    {
        private readonly RetailPosDbContext _db;

        public RestaurantTableService(RetailPosDbContext db)
        {
            _db = db;
        }

        public async Task<IReadOnlyList<RestaurantTableDto>> GetAllTablesAsync(CancellationToken ct = default)
            => await GetTablesAsync(activeOnly: true, ct);

        public async Task<IReadOnlyList<RestaurantTableDto>> GetAllTablesForManagementAsync(CancellationToken ct = default)
            => await GetTablesAsync(activeOnly: false, ct);

        private async Task<IReadOnlyList<RestaurantTableDto>> GetTablesAsync(bool activeOnly, CancellationToken ct)
        {
            // Tracking is off because the entities are only projected into DTOs and never saved
            // here.
            var query = _db.RestaurantTables.AsNoTracking().AsQueryable();
            
            if (activeOnly)
                query = query.Where(t => t.IsActive);

            var tables = await query
                .OrderBy(t => t.SectionName)
                .ThenBy(t => t.Name)
                .ToListAsync(ct);

            // Every open or kitchen-sent order is loaded in a single query, whatever the table
            // filter, so there are two queries in all rather than one per table.
            var openOrders = await _db.RestaurantOrders
                .AsNoTracking()
                .Where(o => o.Status == RestaurantOrderStatus.Open || o.Status == RestaurantOrderStatus.KitchenSent)
                .Include(o => o.Lines)
                .ToListAsync(ct);

            return tables.Select(t =>
            {
                // If several open orders share a table, the first one returned is used. With no
                // match, the order id, total and opened time all become null and no sum is
                // computed.
                var order = openOrders.FirstOrDefault(o => o.TableId == t.Id);
                // The status is passed as the enum member's name, not its numeric value.
                return new RestaurantTableDto(
                    t.Id,
                    t.Name,
                    t.SectionName,
                    t.Capacity,
                    t.Status.ToString(),
                    order?.Id,
                    order?.Lines.Sum(l => CalculateLineTotal(l.Qty, l.UnitPrice, l.TaxPct)),
                    order?.OpenedAt,
                    t.IsActive);
            }).ToList();
        }

        public async Task<int> CreateTableAsync(UpsertRestaurantTableDto dto, CancellationToken ct = default)
        {
            var entity = new RestaurantTable
            {
                Name = dto.Name,
                SectionName = dto.SectionName,
                Capacity = dto.Capacity,
                IsActive = dto.IsActive
            };

            _db.RestaurantTables.Add(entity);
            await _db.SaveChangesAsync(ct);
            // EF Core fills in the generated key during SaveChangesAsync, so the id can only be
            // read after the save.
            return entity.Id;
        }

        public async Task UpdateTableAsync(int id, UpsertRestaurantTableDto dto, CancellationToken ct = default)
        {
            // The entity is loaded with tracking so that the property assignments below are
            // written out by SaveChangesAsync.
            var entity = await _db.RestaurantTables.FirstOrDefaultAsync(t => t.Id == id, ct);
            if (entity == null)
                throw new KeyNotFoundException($"Table {id} not found.");

            entity.Name = dto.Name;
            entity.SectionName = dto.SectionName;
            entity.Capacity = dto.Capacity;
            entity.IsActive = dto.IsActive;

            await _db.SaveChangesAsync(ct);
        }

        public async Task DeleteTableAsync(int id, CancellationToken ct = default)
        {
            var entity = await _db.RestaurantTables.FirstOrDefaultAsync(t => t.Id == id, ct)
                         ?? throw new KeyNotFoundException($"Table {id} not found.");

            _db.RestaurantTables.Remove(entity);
            await _db.SaveChangesAsync(ct);
        }

        /// <summary>
        /// Tax is added on top of the net amount, with no rounding. For example, qty 2, unitPrice
        /// 5.00 and taxPct 10 give a net of 10.00, plus 1.00 tax, for a result of 11.00.
        /// </summary>
        internal static decimal CalculateLineTotal(decimal qty, decimal unitPrice, decimal taxPct)
        {
            var net = qty * unitPrice;
            return net + (net * (taxPct / 100m));
        }
    }
}
