/*
 * Stores layout JSON for each screen in two scopes, one for the whole shop and one per terminal,
 * in the ScreenLayouts table. GetAsync loads both scopes for a screen in one query and returns the
 * newest row of each. The save paths update the matching row or insert one, keyed by screen, scope
 * and terminal id. The delete paths remove every matching row. Every change is committed by its
 * own SaveChangesAsync call.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public class ScreenLayoutService : IScreenLayoutService
{
    /// <summary>
    /// Counted in UTF-16 chars through string.Length, so the cap is 524,288 characters, not bytes.
    /// </summary>
    public const int MaxLayoutLength = 512 * 1024;

    private readonly RetailPosDbContext _db;

    public ScreenLayoutService(RetailPosDbContext db)
    {
        _db = db;
    }

    public async Task<ScreenLayoutSetDto> GetAsync(string screen, int terminalId, CancellationToken ct = default)
    {
        // Shop rows are matched without a terminal filter, so every terminal gets the same shop
        // layout. No tracking is needed because the rows are only read.
        var rows = await _db.ScreenLayouts.AsNoTracking()
            .Where(l => l.Screen == screen &&
                        (l.Scope == "Shop" ||
                         (l.Scope == "Terminal" && l.TerminalId == terminalId)))
            .ToListAsync(ct);

        // If a scope has several rows, the one with the latest ModifiedAt wins, falling back to
        // CreatedAt for rows never modified. A scope with no row yields nulls in the result.
        var shop = rows.Where(r => r.Scope == "Shop")
                       .OrderByDescending(r => r.ModifiedAt ?? r.CreatedAt)
                       .FirstOrDefault();
        var terminal = rows.Where(r => r.Scope == "Terminal")
                           .OrderByDescending(r => r.ModifiedAt ?? r.CreatedAt)
                           .FirstOrDefault();

        return new ScreenLayoutSetDto(
            ShopJson: shop?.LayoutJson,
            TerminalJson: terminal?.LayoutJson,
            ShopSavedAt: shop?.ModifiedAt ?? shop?.CreatedAt,
            TerminalSavedAt: terminal?.ModifiedAt ?? terminal?.CreatedAt);
    }

    public Task SaveShopAsync(string screen, string layoutJson, CancellationToken ct = default)
        => SaveAsync(screen, "Shop", null, layoutJson, ct);

    public Task SaveTerminalAsync(string screen, int terminalId, string layoutJson, CancellationToken ct = default)
        => SaveAsync(screen, "Terminal", terminalId, layoutJson, ct);

    private async Task SaveAsync(string screen, string scope, int? terminalId, string layoutJson, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(screen))
            throw new InvalidOperationException("Which screen is this layout for?");
        if (string.IsNullOrWhiteSpace(layoutJson))
            throw new InvalidOperationException("The layout is empty.");
        if (layoutJson.Length > MaxLayoutLength)
            throw new InvalidOperationException("The layout is too large to save.");

        // For shop scope terminalId is null, and EF Core turns this comparison into an IS NULL
        // check.
        var existing = await _db.ScreenLayouts.FirstOrDefaultAsync(
            l => l.Screen == screen && l.Scope == scope && l.TerminalId == terminalId, ct);

        if (existing is null)
        {
            existing = new ScreenLayout { Screen = screen, Scope = scope, TerminalId = terminalId };
            _db.ScreenLayouts.Add(existing);
        }
        existing.LayoutJson = layoutJson;

        await _db.SaveChangesAsync(ct);
    }

    public Task DeleteTerminalAsync(string screen, int terminalId, CancellationToken ct = default)
        => DeleteAsync(l => l.Screen == screen && l.Scope == "Terminal" && l.TerminalId == terminalId, ct);

    public Task DeleteShopAsync(string screen, CancellationToken ct = default)
        => DeleteAsync(l => l.Screen == screen && l.Scope == "Shop", ct);

    private async Task DeleteAsync(System.Linq.Expressions.Expression<Func<ScreenLayout, bool>> match, CancellationToken ct)
    {
        var rows = await _db.ScreenLayouts.Where(match).ToListAsync(ct);
        // Deleting a layout that does not exist is a silent no-op.
        if (rows.Count == 0) return;
        _db.ScreenLayouts.RemoveRange(rows);
        await _db.SaveChangesAsync(ct);
    }
}
