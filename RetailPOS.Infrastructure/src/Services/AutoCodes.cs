using Microsoft.EntityFrameworkCore;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Auto-generated codes.
/// Shape: <prefix><zero-padded sequence>, e.g. "OP0001", "TOP0003", "CFG0002",
/// "EXP0001". The next code follows the highest existing one; gaps from deleted rows are not filled.
/// </summary>
public static class AutoCodes
{
    /// <summary>
    /// Reads the existing codes that begin with <paramref name="prefix"/>, takes the highest
    /// number after the prefix and returns the next one, padded to <paramref name="digits"/> digits.
    /// </summary>
    public static async Task<string> NextAsync(
        IQueryable<string> existingCodes,
        string prefix,
        int digits,
        CancellationToken ct)
    {
        // A code whose tail after the prefix does not parse as an int counts as 0.
        var codes = await existingCodes.Where(c => c.StartsWith(prefix)).ToListAsync(ct);
        int max = codes
            .Select(c => int.TryParse(c.Substring(prefix.Length), out var n) ? n : 0)
            .DefaultIfEmpty(0)
            .Max();
        // With OP0001 and OP0007 present, digits 4 gives OP0008. Past the padding width the number
        // just grows, so 9999 is followed by OP10000.
        return prefix + (max + 1).ToString("D" + digits);
    }
}
