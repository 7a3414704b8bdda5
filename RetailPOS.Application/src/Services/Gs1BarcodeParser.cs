/*
 * Reads the GTIN, batch, expiry date and serial number out of a scanned GS1 element string by
 * walking its two-digit application identifiers. 01 and 17 have fixed lengths of 14 and 6
 * characters. 10 and 21 run until the group separator or the end of the text. Any other
 * identifier, or a fixed field that is cut short, ends the walk, and the fields found before it
 * are still returned. Blank input gives all nulls.
 */
namespace RetailPOS.Application.Services;

public record Gs1ParsedData(string? Gtin, string? BatchNo, DateTime? ExpiryDate, string? SerialNumber);

public static class Gs1BarcodeParser
{
    private const char GroupSeparator = '\x1D';

    public static Gs1ParsedData Parse(string rawScan)
    {
        if (string.IsNullOrWhiteSpace(rawScan))
            return new Gs1ParsedData(null, null, null, null);

        var trimmedScan = rawScan.Trim();
        // A short prefix before the first "01" is dropped only when "01" starts at offset 1 to 4.
        // For example, "AB0101234..." is read from offset 2.
        int prefixOffset = trimmedScan.IndexOf("01", StringComparison.Ordinal);
        if (prefixOffset > 0 && prefixOffset < 5)
            trimmedScan = trimmedScan.Substring(prefixOffset);

        string? gtin = null;
        string? batchNo = null;
        string? serialNumber = null;
        DateTime? expiryDate = null;

        int i = 0;
        // The loop needs two characters for an identifier, so a single trailing character is
        // ignored.
        while (i < trimmedScan.Length - 1)
        {
            string aiPrefix = trimmedScan.Substring(i, 2);
            i += 2;

            switch (aiPrefix)
            {
                case "01":
                    if (i + 14 <= trimmedScan.Length)
                    {
                        gtin = trimmedScan.Substring(i, 14);
                        i += 14;
                    }
                    else i = trimmedScan.Length;
                    break;

                case "17":
                    if (i + 6 <= trimmedScan.Length)
                    {
                        var rawDate = trimmedScan.Substring(i, 6);
                        i += 6;
                        expiryDate = ParseGs1Date(rawDate);
                    }
                    else i = trimmedScan.Length;
                    break;

                case "10":
                    var batchResult = ExtractVariableLength(trimmedScan, i);
                    batchNo = batchResult.Value;
                    i = batchResult.NextIndex;
                    break;

                case "21":
                    var serialResult = ExtractVariableLength(trimmedScan, i);
                    serialNumber = serialResult.Value;
                    i = serialResult.NextIndex;
                    break;

                // No length is known for other identifiers, so parsing stops there.
                default:
                    i = trimmedScan.Length;
                    break;
            }
        }

        return new Gs1ParsedData(gtin, batchNo, expiryDate, serialNumber);
    }

    private static (string Value, int NextIndex) ExtractVariableLength(string scan, int startIndex)
    {
        // The separator itself is consumed, so the next identifier starts right after it.
        int gsIndex = scan.IndexOf(GroupSeparator, startIndex);
        if (gsIndex >= 0)
            return (scan.Substring(startIndex, gsIndex - startIndex), gsIndex + 1);
        return (scan.Substring(startIndex), scan.Length);
    }

    private static DateTime? ParseGs1Date(string yyMMdd)
    {
        if (yyMMdd.Length != 6 || !int.TryParse(yyMMdd, out _))
            return null;

        int year = int.Parse(yyMMdd.Substring(0, 2));
        int month = int.Parse(yyMMdd.Substring(2, 2));
        int day = int.Parse(yyMMdd.Substring(4, 2));

        // Years 00 to 50 map to the 2000s and 51 to 99 map to the 1900s. For example, "251231"
        // gives 31 Dec 2025.
        int fullYear = year <= 50 ? 2000 + year : 1900 + year;

        if (month < 1 || month > 12)
            return null;

        // Day 00 stands for the last day of the month. For example, "240200" gives 1 Feb 2024,
        // plus one month, minus one day, which is 29 Feb 2024.
        if (day == 0)
        {
            return new DateTime(fullYear, month, 1).AddMonths(1).AddDays(-1);
        }

        // An impossible day, such as 31 April, makes DateTime throw, and that gives null.
        try { return new DateTime(fullYear, month, day); }
        catch { return null; }
    }
}
