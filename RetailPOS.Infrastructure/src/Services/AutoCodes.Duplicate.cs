using Microsoft.EntityFrameworkCore;

namespace RetailPOS.Infrastructure.Services;

/// <summary>Auto-generated codes. Finds the max existing numeric suffix under the prefix
/// and returns prefix + (max + 1), zero-padded.</summary>
public static class AutoCodes
{
    public static async Task<string> NextAsync(IQueryable<string> existingCodes, string prefix, int digits, CancellationToken ct)
    {
        var codes = await existingCodes.Where(c => c.StartsWith(prefix)).ToListAsync(ct);
        // Suffixes that fail to parse count as 0. With no matching codes, prefix "P" and 4 digits
        // give "P0001".
        var max = codes.Select(c => int.TryParse(c[prefix.Length..], out var n) ? n : 0).DefaultIfEmpty(0).Max();
        return prefix + (max + 1).ToString("D" + digits);
    }
}
