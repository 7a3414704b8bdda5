using System.Text;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Reads user-typed numbers in every form a cashier might produce: Western or
/// Arabic digits, the Arabic separators, thousand groups, and
/// mixed separators (<c>1.234,56</c> / <c>1,234.56</c>).
/// </summary>
public static class NumberParser
{
    /// <summary>Parses the text; <paramref name="value"/> is 0 on failure.</summary>
    public static bool TryParse(string? text, out decimal value)
    {
        value = 0m;
        var normalized = Normalize(text);
        // An empty or garbled input normalizes to an empty string and fails here, leaving value at
        // 0.
        if (normalized.Length == 0) return false;
        // Only a decimal point and a leading sign are allowed; by now Normalize has already
        // removed the group marks.
        return decimal.TryParse(normalized,
            System.Globalization.NumberStyles.AllowDecimalPoint
            | System.Globalization.NumberStyles.AllowLeadingSign,
            System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// True with value 0 for empty/blank input — an empty optional box is the
    /// same as 0 everywhere in this app — and false only when text is present
    /// but unreadable, which callers can append an error to.
    /// </summary>
    public static bool TryParseOrZero(string? text, out decimal value)
    {
        // Blank text counts as a valid zero; only non-blank text that can't be read returns false.
        if (string.IsNullOrWhiteSpace(text)) { value = 0m; return true; }
        return TryParse(text, out value);
    }

    /// <summary>
    /// Canonical form: ASCII digits, a dot as the decimal point, and at most a
    /// leading sign. Recognised thousand groups (<c>1,234,567</c>) are dropped;
    /// anything with an unintelligible separator pattern yields an empty string.
    /// </summary>
    public static string Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;

        var sb = new StringBuilder(text.Length);
        foreach (var ch in text.Trim())
        {
            switch (ch)
            {
                // Arabic-Indic digits map by offset; the next case does the same for Extended
                // (Persian) digits, e.g. '٣' becomes '3'.
                case >= '٠' and <= '٩': sb.Append((char)('0' + (ch - '٠'))); break;
                case >= '۰' and <= '۹': sb.Append((char)('0' + (ch - '۰'))); break;
                case '٫': sb.Append('.'); break;
                case '٬': sb.Append(','); break;
                // The Unicode minus sign becomes an ASCII hyphen so the leading-sign check accepts
                // it.
                case '−': sb.Append('-'); break;
                default: sb.Append(ch); break;
            }
        }
        var s = sb.ToString();

        var lastDot = s.LastIndexOf('.');
        var lastComma = s.LastIndexOf(',');

        if (lastDot >= 0 && lastComma >= 0)
        {
            // Two separators in either order. The rightmost one is the decimal
            // point, the other must be a thousand-group mark.
            var decimalMark = lastDot > lastComma ? '.' : ',';
            var groupMark = decimalMark == '.' ? ',' : '.';
            // Example: "1.234,56" becomes "1234.56" and "1,234.56" becomes "1234.56"; any extra
            // marks of the group type are removed too.
            s = s.Replace(groupMark.ToString(), "").Replace(decimalMark, '.');
        }
        else if (lastComma >= 0)
        {
            // A single comma is always read as a decimal point, so "1,234" parses as 1.234, not
            // 1234.
            if (s.IndexOf(',') == lastComma)
                s = s.Replace(',', '.');              // 1234,5 → decimal comma
            else if (IsGrouped(s, ','))
                s = s.Replace(",", "");                // 1,234,567
            else
                return string.Empty;
        }
        else if (lastDot >= 0 && s.IndexOf('.') != lastDot)
        {
            // Several dots must form valid groups; a single dot is left alone as the decimal
            // point.
            if (IsGrouped(s, '.'))
                s = s.Replace(".", "");                // 1.234.567
            else
                return string.Empty;
        }

        // Whatever survives must be a bare number. Anything else (letters,
        // currency symbols, two signs, a sign mid-string) is garbage and the
        // caller is expected to treat that as zero rather than guessing.
        foreach (var (ch, i) in s.Select((c, i) => (c, i)))
        {
            // A sign counts only at index 0, so "1-2" or "--5" is rejected.
            var ok = char.IsAsciiDigit(ch) || ch == '.' || (i == 0 && ch is '+' or '-');
            if (!ok) return string.Empty;
        }

        return s;
    }

    /// <summary>
    /// True when the string is a well-formed grouped integer, e.g. <c>1,234,567</c>
    /// or <c>1.234.567</c> — a 1–3 digit head followed by 3-digit groups.
    /// </summary>
    private static bool IsGrouped(string s, char mark)
    {
        // Signs are stripped only for the group check; the original string keeps its sign.
        var parts = s.TrimStart('-', '+').Split(mark);
        if (parts.Length <= 1) return false;
        // The head group is 1–3 digits, so "1234,567" is rejected while "1,234,567" passes.
        if (parts[0].Length is < 1 or > 3) return false;
        if (!parts[0].All(char.IsAsciiDigit)) return false;
        return parts.Skip(1).All(p => p.Length == 3 && p.All(char.IsAsciiDigit));
    }
}
