/*
 * Spells a decimal amount out in Arabic or English words, and reads a number back out of printed
 * text. Both spelling paths look up unit names through PresetFor and split the rounded magnitude
 * into whole and hundredth parts through Split. Arabic reads millions, thousands and a remainder,
 * with Pluralize choosing the count form. English peels off billions, millions and thousands and
 * reads each group with Under1000En.
 */
namespace RetailPOS.Application.Services;

using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Spells a monetary amount out in words, in Arabic or English, using the main and
/// fractional unit names of the given currency code.
/// </summary>
public static class AmountInWords
{
    /// <summary>
    /// Indexed by digit; position 0 is empty so a zero digit adds no word.
    /// </summary>
    private static readonly string[] Ones =
    {
        "", "واحد", "اثنان", "ثلاثة", "أربعة", "خمسة", "ستة", "سبعة", "ثمانية", "تسعة"
    };

    /// <summary>
    /// Indexed by rest - 10, so 10 maps to position 0 and 19 to position 9.
    /// </summary>
    private static readonly string[] Teens =
    {
        "عشرة", "أحد عشر", "اثنا عشر", "ثلاثة عشر", "أربعة عشر", "خمسة عشر",
        "ستة عشر", "سبعة عشر", "ثمانية عشر", "تسعة عشر"
    };

    /// <summary>
    /// Positions 0 and 1 are blank because 0–19 are read from Ones and Teens.
    /// </summary>
    private static readonly string[] Tens =
    {
        "", "", "عشرون", "ثلاثون", "أربعون", "خمسون", "ستون", "سبعون", "ثمانون", "تسعون"
    };

    private static readonly string[] Hundreds =
    {
        "", "مائة", "مائتان", "ثلاثمائة", "أربعمائة", "خمسمائة",
        "ستمائة", "سبعمائة", "ثمانمائة", "تسعمائة"
    };

    /// <summary>Spells the amount in Arabic, ending with "فقط لا غير".</summary>
    public static string Arabic(decimal amount, string currencyCode = "SAR")
    {
        // Null or unknown codes fall back to the riyal names.
        var c = PresetFor(currencyCode);
        var (main, sub) = Split(amount);

        var sb = new StringBuilder();
        // Zero is spelled explicitly because ArabicWordsOf(0) returns an empty string.
        sb.Append(main == 0 ? "صفر" : ArabicWordsOf(main)).Append(' ').Append(c.MainAr);
        if (sub > 0)
            sb.Append(" و").Append(ArabicWordsOf(sub)).Append(' ').Append(c.SubAr);
        sb.Append(" فقط لا غير");
        return sb.ToString();
    }

    // Count agreement for thousands/millions:
    // 1 -> ألف/مليون, 2 -> ألفان/مليونان, 3-10 -> count + آلاف/ملايين, 11+ -> count + ألف/مليون.
    internal static string Pluralize(long n, string one, string two, string several)
    {
        // Counts 1 and 2 use the bare singular and dual nouns with no count word; 3–10 take the
        // plural noun, e.g. ثلاثة آلاف.
        if (n <= 10)
        {
            return n switch
            {
                1 => one,
                2 => two,
                _ => Under1000ArWords(n) + " " + several,
            };
        }

        // Counts up to 999 come here and are read by Under1000ArWords, which handles hundreds
        // too.
        return Under1000ArWords(n) + " " + one;
    }

    private static string ArabicWordsOf(long n)
    {
        var parts = new List<string>();
        // Example 2,500,021: big 2, thousand 500, hundred 21, giving مليونان, then خمسمائة ألف via
        // the 11+ branch, then واحد وعشرون, joined by " و".
        long big = n / 1_000_000;
        long thousand = n / 1_000 % 1_000;
        long hundred = n % 1_000;

        if (big > 0) parts.Add(Pluralize(big, "مليون", "مليونان", "ملايين"));
        if (thousand > 0) parts.Add(Pluralize(thousand, "ألف", "ألفان", "آلاف"));
        if (hundred > 0) parts.Add(Under1000ArWords(hundred)); // < 1000: standard hundreds/tens/ones reading.

        return string.Join(" و", parts);
    }

    private static string Under1000ArWords(long n)
    {
        var parts = new List<string>();
        // Example 345: hundreds 3 gives ثلاثمائة and rest 45 gives خمسة وأربعون, ones before tens.
        int hundreds = (int)(n / 100);
        int rest = (int)(n % 100);
        if (hundreds > 0) parts.Add(Hundreds[hundreds]);
        if (rest > 0)
        {
            if (rest < 10) parts.Add(Ones[rest]);
            else if (rest < 20) parts.Add(Teens[rest - 10]);
            else if (rest % 10 == 0) parts.Add(Tens[rest / 10]);
            else parts.Add(Ones[rest % 10] + " و" + Tens[rest / 10]);
        }

        return string.Join(" و", parts);
    }

    private static readonly string[] EnOnes =
    {
        "", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine",
        "Ten", "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen"
    };

    private static readonly string[] EnTens =
    {
        "", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety"
    };

    /// <summary>Spells the amount in English, ending with "Only".</summary>
    public static string English(decimal amount, string currencyCode = "SAR")
    {
        var c = PresetFor(currencyCode);
        var (main, sub) = Split(amount);

        var sb = new StringBuilder();
        // The singular unit name is used only for exactly 1, so 0.50 reads "Zero Riyals and Fifty
        // Halalas".
        sb.Append(main == 0 ? "Zero" : UnderBillionEn(main)).Append(' ').Append(main == 1 ? c.MainEn : c.MainEnPlural);
        if (sub > 0)
            sb.Append(" and ").Append(UnderBillionEn(sub)).Append(' ').Append(sub == 1 ? c.SubEn : c.SubEnPlural);
        sb.Append(" Only");
        return sb.ToString();
    }

    private static string UnderBillionEn(long n)
    {
        var parts = new List<string>();
        // Each step keeps the quotient as a group and the remainder for the next; 1,234,567 gives
        // One Million, Two Hundred Thirty-Four Thousand, Five Hundred Sixty-Seven.
        if (n >= 1_000_000_000) { parts.Add(Under1000En(n / 1_000_000_000) + " Billion"); n %= 1_000_000_000; }
        if (n >= 1_000_000) { parts.Add(Under1000En(n / 1_000_000) + " Million"); n %= 1_000_000; }
        if (n >= 1_000) { parts.Add(Under1000En(n / 1_000) + " Thousand"); n %= 1_000; }
        if (n > 0) parts.Add(Under1000En(n));
        return string.Join(" ", parts);
    }

    private static string Under1000En(long n)
    {
        var parts = new List<string>();
        if (n >= 100)
        {
            parts.Add(EnOnes[n / 100] + " Hundred");
            n %= 100;
        }

        // From 20 up the ones digit is hyphenated (45 -> "Forty-Five"); below 20 EnOnes covers
        // teens directly.
        if (n >= 20)
            parts.Add(n % 10 == 0 ? EnTens[n / 10] : EnTens[n / 10] + "-" + EnOnes[n % 10]);
        else if (n > 0)
            parts.Add(EnOnes[n]);
        return string.Join(" ", parts);
    }


    // Just the integer and fractional pair, rounded to the currency's conventional 2 dp.
    private static (long Main, long Sub) Split(decimal amount)
    {
        // Rounding before the split makes 12.345 become 12.35 (main 12, sub 35) rather than 12.34;
        // the sign is dropped, so -5 reads like 5.
        var abs = Math.Round(Math.Abs(amount), 2, MidpointRounding.AwayFromZero);
        var main = (long)Math.Floor(abs);
        var sub = (long)Math.Round((abs - main) * 100);
        return (main, sub);
    }

    /// <summary>
    /// Reads the first number (digits with optional thousands separators and decimals)
    /// out of a printed text; null when there is none.
    /// </summary>
    public static decimal? Parse(string? printed)
    {
        if (string.IsNullOrWhiteSpace(printed)) return null;
        // Commas are allowed only after the first digit and are stripped before parsing, so
        // "Total: 1,234.50 SAR" yields 1234.50; a minus sign is not captured.
        var m = Regex.Match(printed, @"\d[\d,]*(\.\d+)?");
        return m.Success && decimal.TryParse(m.Value.Replace(",", ""),
            System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var v)
            ? v
            : null;
    }

    private sealed record Currency(string MainAr, string SubAr, string MainEn, string MainEnPlural, string SubEn, string SubEnPlural);

    /// <summary>
    /// Codes are trimmed and upper-cased, so " usd" matches USD; null becomes empty and gets the
    /// default.
    /// </summary>
    private static Currency PresetFor(string? currencyCode) => (currencyCode ?? "").Trim().ToUpperInvariant() switch
    {
        "PKR" => new Currency("روبية", "بيسة", "Rupee", "Rupees", "Paisa", "Paisa"),
        "AED" => new Currency("درهم", "فلس", "Dirham", "Dirhams", "Fils", "Fils"),
        "USD" => new Currency("دولار", "سنت", "Dollar", "Dollars", "Cent", "Cents"),
        _ => new Currency("ريال", "هللة", "Riyal", "Riyals", "Halala", "Halalas") // SAR and any other code
    };
}
