namespace RetailPOS.Application.Services;

/// <summary>
/// Extracts structured medicine data from a GS1 DataMatrix / DataBar string.
/// 
/// GS1 barcodes encode data in Application Identifiers (AIs):
///   (01) GTIN-14   — global trade item number
///   (17) Expiry    — YYMMDD
///   (10) Batch/Lot — variable length
///   (21) Serial    — variable length
/// </summary>
public static class Gs1BarcodeParser
{
    /// <summary>
    /// Group separator (ASCII 29) that ends a variable-length field.
    /// </summary>
    private const char Fnc1 = '\x1D';

    public static Gs1ParsedData Parse(string rawScan)
    {
        if (string.IsNullOrWhiteSpace(rawScan))
            return new Gs1ParsedData(null, null, null, null);

        // Normalise: trim surrounding whitespace
        var s = rawScan.Trim();

        // Some scanners prefix with modifier sequences like "]d2" or similar.
        // Strip anything before the GTIN AI anchor if we see a known prefix issue.
        var ai01Index = s.IndexOf("01", StringComparison.Ordinal);
        // Only a short prefix of 1–4 characters before the first "01" is dropped; "01" at index 0
        // or far along is left alone.
        if (ai01Index > 0 && ai01Index < 5)
            s = s[ai01Index..];

        string? gtin = null, batch = null, serial = null;
        DateTime? expiry = null;

        int i = 0;
        // Needs at least two characters left to read an AI; a lone trailing character is ignored.
        while (i < s.Length - 1)
        {
            var ai = s[i..(i + 2)];
            i += 2;

            switch (ai)
            {
                case "01": // GTIN-14
                    if (i + 14 <= s.Length)
                    {
                        gtin = s[i..(i + 14)];
                        i += 14;
                    }
                    else { i = s.Length; }
                    break;

                case "17": // Use-by / Expiry: YYMMDD
                    if (i + 6 <= s.Length)
                    {
                        var dateStr = s[i..(i + 6)];
                        i += 6;
                        expiry = ParseGs1Date(dateStr);
                    }
                    else { i = s.Length; }
                    break;

                case "10": // Batch / Lot — variable, stop at FNC1 or end
                    (batch, i) = ReadVariable(s, i);
                    break;

                case "21": // Serial — variable
                    (serial, i) = ReadVariable(s, i);
                    break;

                default:
                    // Unknown AI — skip rest
                    i = s.Length;
                    break;
            }
        }

        return new Gs1ParsedData(gtin, batch, expiry, serial);
    }

    /// <summary>
    /// Returns the text up to the separator and the index just past it, or the rest of the string
    /// when there is none.
    /// </summary>
    private static (string? value, int nextIndex) ReadVariable(string s, int start)
    {
        var fncIndex = s.IndexOf(Fnc1, start);
        if (fncIndex >= 0)
            return (s[start..fncIndex], fncIndex + 1);

        return (s[start..], s.Length);
    }

    /// <summary>
    /// GS1 date format YYMMDD → DateTime.
    /// A day of "00" means the end of the month.
    /// </summary>
    private static DateTime? ParseGs1Date(string yymmdd)
    {
        if (yymmdd.Length != 6) return null;
        // Rejects non-digit input so the three int.Parse calls below cannot throw.
        if (!int.TryParse(yymmdd, out _)) return null;

        var yy = int.Parse(yymmdd[..2]);
        var mm = int.Parse(yymmdd[2..4]);
        var dd = int.Parse(yymmdd[4..6]);

        // Century inference: 00–50 → 2000s, 51–99 → 1900s
        var year = yy <= 50 ? 2000 + yy : 1900 + yy;

        try
        {
            if (dd == 0)
            {
                // End-of-month convention
                return new DateTime(year, mm, 1).AddMonths(1).AddDays(-1);
            }

            return new DateTime(year, mm, dd);
        }
        catch
        {
            return null;
        }
    }
}

public record Gs1ParsedData(
    string? Gtin,
    string? BatchNo,
    DateTime? ExpiryDate,
    string? SerialNumber);
