/*
 * Reads and writes key/value system settings through the EF Core context, treating each key as one
 * row. Reads use untracked queries, and a write either adds or updates the row for its key and
 * saves at once.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services
{
    public class SystemSettingsService : ISystemSettingsService
    {
        private readonly RetailPosDbContext _db;

        public SystemSettingsService(RetailPosDbContext db)
        {
            _db = db;
        }

        public async Task<string?> GetValueAsync(string key, CancellationToken ct = default)
        {
            // Returns null both when the key has no row and when its stored value is null, so
            // callers can't tell the two apart.
            var setting = await _db.SystemSettings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == key, ct);
            return setting?.Value;
        }

        public async Task SetValueAsync(string key, string? value, CancellationToken ct = default)
        {
            // A tracked query, so that changing Value marks the row modified for SaveChangesAsync.
            var setting = await _db.SystemSettings.FirstOrDefaultAsync(s => s.Key == key, ct);
            if (setting == null)
            {
                _db.SystemSettings.Add(new SystemSetting { Key = key, Value = value });
            }
            else
            {
                setting.Value = value;
            }
            await _db.SaveChangesAsync(ct);
        }

        public async Task<Dictionary<string, string?>> GetAllAsync(CancellationToken ct = default)
        {
            // ToDictionaryAsync throws if two rows share a key.
            return await _db.SystemSettings.AsNoTracking()
                .ToDictionaryAsync(s => s.Key, s => s.Value, ct);
        }
    }
}
