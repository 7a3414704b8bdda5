namespace RetailPOS.Client.Wpf.Barcoding;

/// <summary>
/// Code 128 (ISO/IEC 15417) encoder for sticker barcodes. A value made only of digits, of even
/// length, is written in code set C (two digits a symbol); anything else in code set B
/// (printable ASCII). The result is the run of module widths, bar first, from the start symbol
/// through the checksum to the stop pattern with its final bar.
/// </summary>
public static class Code128Encoder
{
    private const int StartB = 104;
    private const int StartC = 105;
    private const int Stop = 106;

    /// <summary>Bar/space widths of symbols 0 to 106 (106 is the stop pattern, 7 elements).</summary>
    private static readonly string[] Patterns =
    [
        "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
        "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
        "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
        "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
        "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
        "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
        "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
        "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
        "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
        "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
        "114131", "311141", "411131", "211412", "211214", "211232", "2331112",
    ];

    public static bool TryEncode(string value, out int[] widths, out string? error)
    {
        widths = [];
        error = null;
        if (string.IsNullOrEmpty(value))
        {
            error = "Nothing to encode.";
            return false;
        }

        var symbols = new List<int>();
        if (value.Length % 2 == 0 && value.All(char.IsAsciiDigit))
        {
            symbols.Add(StartC);
            for (var i = 0; i < value.Length; i += 2)
                symbols.Add((value[i] - '0') * 10 + (value[i + 1] - '0'));
        }
        else
        {
            symbols.Add(StartB);
            foreach (var c in value)
            {
                if (c < 32 || c > 127)
                {
                    error = $"'{c}' cannot be written in a Code 128 barcode.";
                    return false;
                }
                symbols.Add(c - 32);
            }
        }

        // Checksum: the start value plus each symbol times its position, modulo 103.
        var sum = symbols[0];
        for (var i = 1; i < symbols.Count; i++) sum += symbols[i] * i;
        symbols.Add(sum % 103);
        symbols.Add(Stop);

        widths = symbols.SelectMany(s => Patterns[s].Select(ch => ch - '0')).ToArray();
        return true;
    }

    /// <summary>
    /// Reads widths produced by <see cref="TryEncode"/> back into text, checking the start
    /// symbol, the checksum and the stop pattern; null when any of them is wrong.
    /// </summary>
    public static string? Decode(IReadOnlyList<int> widths)
    {
        if (widths.Count < 6 * 3 + 7 || (widths.Count - 7) % 6 != 0) return null;
        if (string.Concat(widths.Skip(widths.Count - 7)) != Patterns[Stop]) return null;

        var symbols = new List<int>();
        for (var i = 0; i < widths.Count - 7; i += 6)
        {
            var index = Array.IndexOf(Patterns, string.Concat(widths.Skip(i).Take(6)), 0, Stop);
            if (index < 0) return null;
            symbols.Add(index);
        }

        var sum = symbols[0];
        for (var i = 1; i < symbols.Count - 1; i++) sum += symbols[i] * i;
        if (sum % 103 != symbols[^1]) return null;

        var data = symbols.Skip(1).Take(symbols.Count - 2);
        return symbols[0] switch
        {
            StartC => string.Concat(data.Select(s => s.ToString("00"))),
            StartB => string.Concat(data.Select(s => (char)(s + 32))),
            _ => null,
        };
    }

    /// <summary>
    /// Checks the symbol table itself: 107 distinct patterns, each symbol 11 modules wide in six
    /// elements (the stop 13 in seven). Throws when the table is damaged.
    /// </summary>
    public static void ValidateTableShape()
    {
        if (Patterns.Length != 107)
            throw new InvalidOperationException($"Code 128 table has {Patterns.Length} symbols, expected 107.");
        for (var i = 0; i < Patterns.Length; i++)
        {
            var p = Patterns[i];
            var (elements, modules) = i == Stop ? (7, 13) : (6, 11);
            if (p.Length != elements || p.Sum(ch => ch - '0') != modules)
                throw new InvalidOperationException($"Code 128 symbol {i} ({p}) has the wrong shape.");
        }
        if (Patterns.Distinct().Count() != Patterns.Length)
            throw new InvalidOperationException("Code 128 table holds the same pattern twice.");
    }

    /// <summary>Encodes sample values in both code sets and reads them back; throws on a mismatch.</summary>
    public static void RoundTripSelfTest()
    {
        foreach (var sample in new[] { "6281234567890", "12345678", "ABC-123 xyz" })
        {
            if (!TryEncode(sample, out var widths, out var error))
                throw new InvalidOperationException($"Code 128 could not encode '{sample}': {error}");
            var back = Decode(widths);
            if (back != sample)
                throw new InvalidOperationException($"Code 128 round trip of '{sample}' gave '{back}'.");
        }
    }
}
