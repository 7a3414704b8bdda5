namespace RetailPOS.Domain.Units;

/// <summary>
/// One rung of a product's unit ladder: how many of this rung make up one BASE
/// unit. Base (the smallest convertible unit) is factor 1, independent of any
/// rung's <see cref="PackLevel.Abbreviation">abbreviation</see> — a kg item's
/// base may be 'g'. Stock and every cost/price/report stay in base; units are
/// entry lenses only.
/// </summary>
public sealed record PackLevel(string Abbreviation, decimal Factor);

/// <summary>
/// The unit-ladder arithmetic, as pure functions so every layer shares one
/// rule. A "qty line" is the string a user types or reads:
/// "2 ctn + 15 strip + 3 pc", ANY unit, ANY missing units.
/// </summary>
public static class PackMath
{
    /// <summary>A rung's base-unit value: qty × factor (factor 1 when unset).</summary>
    public static decimal ToBase(decimal qty, decimal factor)
        => qty * (factor > 0 ? factor : 1);

    /// <summary>A price for this rung: per-base price × factor, rounded.</summary>
    public static decimal ConvertPrice(decimal pricePerBase, decimal factor)
        => decimal.Round(pricePerBase * (factor > 0 ? factor : 1), 4, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The largest whole rung is walked down, and whatever base remains is
    /// shown on the SMALLEST rung — "2 ctn + 5 pc", or just "5 pc" when the
    /// stock is fractional. A negative base renders as a negative of its
    /// absolute remainder.
    /// </summary>
    public static string Format(decimal baseQty, IReadOnlyList<PackLevel> levels,
                                int baseDecimals = 3)
    {
        // Rungs with a factor of zero or less are ignored. Largest-first order is what lets the
        // greedy walk fill big rungs before small ones. With equal factors, the first one takes
        // the whole count.
        var ladder = levels.Where(l => l.Factor > 0)
                           .OrderByDescending(l => l.Factor)
                           .ToList();
        if (ladder.Count == 0)
            return baseQty.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

        var smallest = ladder[^1];
        bool negative = baseQty < 0;
        // Work on the absolute value so Floor always counts toward zero, and re-apply the sign at
        // the end. Rounding to 6 places first removes dust, so 23.9999999 becomes 24 and shows as
        // "2 ctn" when ctn is 12.
        var remaining = decimal.Round(Math.Abs(baseQty), 6);

        var parts = new List<string>();
        // The smallest rung is the remainder — never a whole count of it.
        foreach (var l in ladder.Take(ladder.Count - 1))
        {
            var count = Math.Floor(remaining / l.Factor);
            if (count <= 0) continue;
            parts.Add(count.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                      + " " + l.Abbreviation);
            // Re-rounding after each subtraction stops dust from building up across rungs.
            remaining = decimal.Round(remaining - count * l.Factor, 6);
        }

        // The remainder is shown in units of the smallest rung, divided by its factor, and rounded
        // to baseDecimals.
        var fraction = decimal.Round(remaining / smallest.Factor, baseDecimals,
                                     MidpointRounding.AwayFromZero);
        // A zero remainder is left out unless it would be the only part, so a base of 0 renders as
        // "0 pc".
        if (fraction > 0 || parts.Count == 0)
            parts.Add(fraction.ToString("0." + new string('#', Math.Max(0, baseDecimals)),
                                        System.Globalization.CultureInfo.InvariantCulture)
                      + " " + smallest.Abbreviation);

        var body = string.Join(" + ", parts);
        // A single leading '-' negates the whole line, so -29 reads "-2 ctn + 5 pc".
        return negative ? "-" + body : body;
    }

    /// <summary>
    /// Parse a qty-line string into BASE units. Tokens accepted: "2 ctn",
    /// "15 strip", "3 pc", "2ctn", "5". Tokens are joined with + , or &amp;
    /// ONLY — a '-' does not split, so "2-5" is rejected as malformed, never
    /// silently zeroed. A numeral with NO unit name means the DEFAULT rung
    /// (the product's sale unit); a named unit the product doesn't have is
    /// REJECTED rather than guessed.
    /// </summary>
    public static bool TryParse(string? text, IReadOnlyList<PackLevel> levels,
                                PackLevel defaultLevel,
                                out decimal baseQty, out string error)
    {
        baseQty = 0;
        if (!TryParseParts(text, levels, defaultLevel, out var parts, out error))
            return false;
        baseQty = parts.Sum(p => ToBase(p.Qty, p.Level.Factor));
        return true;
    }

    /// <summary>
    /// The same qty lines kept IN UNITS — "2 ctn + 15 strip" stays 2 rung-qty
    /// + 15 rung-qty instead of collapsing to total pieces. Repeats of a unit
    /// merge ("1 pc + 2 pc" is 3 pc); zero parts drop away. Same acceptance
    /// rules as <see cref="TryParse"/>.
    /// </summary>
    public static bool TryParseParts(string? text, IReadOnlyList<PackLevel> levels,
                                     PackLevel defaultLevel,
                                     out List<(PackLevel Level, decimal Qty)> parts,
                                     out string error)
    {
        parts = new();
        if (!TryParseRaw(text, levels, defaultLevel, out var found, out error))
            return false;
        // Duplicate units merge case-insensitively, and each group keeps its first resolved rung.
        // Units whose total is zero drop out here, so "0" or "1 pc + -1 pc" ends with no parts and
        // is rejected below.
        parts = found.GroupBy(r => r.Level.Abbreviation, StringComparer.OrdinalIgnoreCase)
                     .Select(g => (g.First().Level, Qty: g.Sum(x => x.Qty)))
                     .Where(p => p.Qty != 0)
                     .OrderByDescending(p => p.Level.Factor)
                     .ToList();
        if (parts.Count == 0) { error = "Enter a quantity."; return false; }
        return true;
    }

    /// <summary>
    /// Arabic-Indic (٠‑٩, ۰‑۹) and Arabic-script digit forms → plain ASCII, so
    /// a keyboard left on an Arabic layout can't make a qty line unreadable.
    /// The Arabic thousands separator is dropped.
    /// </summary>
    public static string NormalizeDigits(string text)
    {
        var sb = new System.Text.StringBuilder(text.Length);
        foreach (char c in text)
        {
            // Each digit block maps onto '0'..'9' by its offset, so U+0663 becomes '3'.
            if (c is >= '\u0660' and <= '\u0669')       // ٠‑٩
                sb.Append((char)('0' + (c - 0x0660)));
            else if (c is >= '\u06F0' and <= '\u06F9')  // ۰‑۹
                sb.Append((char)('0' + (c - 0x06F0)));
            else if (c == '\u066B')                      // ٫  decimal
                sb.Append('.');
            else if (c == '\u060C')                      // ،  Arabic comma
                sb.Append(',');
            else if (c != '\u066C')                      // ٬  thousands, dropped
                sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Parse qty-line tokens into unit-keyed PIECES (duplicates preserved),
    /// resolving each unit NAME against THIS product's ladder: an exact name
    /// first, a prefix match only when no exact unit exists. A named unit
    /// that matches nothing (or more than one) is an error — never silently
    /// taken at the default rung. Shared by TryParse and TryParseParts.
    /// </summary>
    private static bool TryParseRaw(string? text, IReadOnlyList<PackLevel> levels,
                                    PackLevel defaultLevel,
                                    out List<(PackLevel Level, decimal Qty)> found, out string error)
    {
        found = new();
        error = null!;
        if (string.IsNullOrWhiteSpace(text)) { error = "Enter a quantity."; return false; }

        // Normalizing before the split lets the Arabic comma, once mapped to ',', separate tokens.
        text = NormalizeDigits(text);
        // '-' is not a separator — "2-5" is a malformed number and fails.
        var tokens = text.Split(new[] { '+', ',', '&' },
                                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length == 0) { error = "Enter a quantity."; return false; }

        foreach (var token in tokens)
        {
            int split = 0;
            // The leading run of digits, '.' and '-' is the number and the rest is the unit name,
            // so "2ctn" splits after the 2. "-3 pc" parses as negative, "2-5" fails
            // decimal.TryParse, and "ctn 2" fails because it has no leading number.
            while (split < token.Length &&
                   (char.IsDigit(token[split]) || token[split] == '.' || token[split] == '-'))
                split++;
            if (split == 0 || !decimal.TryParse(token[..split],
                    System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out var qty))
            { error = $"'{token}' is not a quantity like 2 ctn."; return false; }

            var name = token[split..].Trim();
            PackLevel level;
            // A bare number takes defaultLevel, which is not checked against levels.
            if (name.Length == 0)
                level = defaultLevel;                  // "3" → the product's sale unit
            else
            {
                // Exact first — 'kg' must not fuzzily match 'g' — then the
                // fuzzy read ("ctn" → "CTN") only when no EXACT unit exists.
                var exact = levels.Where(l => string.Equals(l.Abbreviation, name,
                    StringComparison.OrdinalIgnoreCase)).ToList();
                // A shortened name matches a unit by prefix only when no unit has that exact name.
                // A prefix that fits two units gives two matches and is rejected, like a name that
                // matches nothing.
                var matches = exact.Count > 0 ? exact
                    : levels.Where(l => l.Abbreviation.StartsWith(name,
                        StringComparison.OrdinalIgnoreCase)).ToList();
                if (matches.Count != 1)
                { error = $"'{name}' is not one of this product's units."; return false; }
                level = matches[0];
            }
            found.Add((level, qty));
        }
        return true;
    }

    /// <summary>
    /// Split a base quantity into the pack level's columns — case,
    /// balance-case, pieces. Top rung first; levels beyond three collapse into
    /// the bottom (pieces) column. Negative base yields negative-signed
    /// columns summing to it.
    /// </summary>
    public static (decimal Case, decimal BCase, decimal Pieces) Columns(
        decimal baseQty, IReadOnlyList<PackLevel> levels)
    {
        var sign = baseQty < 0 ? -1 : 1;
        var remaining = decimal.Round(Math.Abs(baseQty), 6);
        // Only rungs with a factor above 1 become columns, and only the two largest. Everything
        // left stays in base units in the pieces column. For example, 29 with factors 24 and 2
        // gives (1, 2, 1).
        var up = levels.Where(l => l.Factor > 1).OrderByDescending(l => l.Factor).Take(2).ToList();
        decimal c = 0, b = 0, p;
        if (up.Count >= 1) { c = Math.Floor(remaining / up[0].Factor); remaining = decimal.Round(remaining - c * up[0].Factor, 6); }
        if (up.Count >= 2) { b = Math.Floor(remaining / up[1].Factor); remaining = decimal.Round(remaining - b * up[1].Factor, 6); }
        p = remaining;
        return (c * sign, b * sign, p * sign);
    }

    /// <summary>
    /// Retail/wholesale/special price pick: the product's own price type
    /// decides which multi-level price a sale uses; a blank or unrecognised
    /// type bills retail, and a missing wholesale/special price falls back to
    /// retail rather than selling at zero.
    /// </summary>
    public static decimal PriceForLevel(string? priceType, decimal retail,
                                        decimal? wholesale, decimal? special)
    {
        var pt = (priceType ?? string.Empty).Trim();
        // A prefix test, so any type starting with "Wholesale" counts. The `is > 0` test treats
        // null, zero and negative prices as missing and falls through to retail.
        if (pt.StartsWith("Wholesale", StringComparison.OrdinalIgnoreCase)
            && wholesale is > 0) return wholesale.Value;
        if (pt.StartsWith("Special", StringComparison.OrdinalIgnoreCase)
            && special is > 0) return special.Value;
        return retail;
    }

    /// <summary>
    /// Bonus units earned on a sold batch. 2 buy → 1 free, repeat=true earns
    /// per buy-group (sell 4 → 2 free). The rule and the sale are both
    /// converted to base via their factors before comparing, because the sale
    /// qty arrives in whatever pack the clerk typed. Zero when either side is
    /// incomplete or the sale doesn't reach one group.
    /// </summary>
    public static decimal SchemeBonus(decimal buyQty, decimal buyFactor, decimal freeQty,
                                      bool repeat, decimal soldQty, decimal soldFactor)
    {
        // A factor of 0 or less on either side counts as 1 through ToBase.
        if (buyQty <= 0 || freeQty <= 0 || soldQty <= 0) return 0;
        // One currency — base — before comparing: buying 5 BOXES must
        // unlock a rule of 5 PIECES.
        var buyBase = ToBase(buyQty, buyFactor);
        var soldBase = ToBase(soldQty, soldFactor);
        if (soldBase < buyBase) return 0;
        // Without repeat, any sale that reaches one group earns exactly one group. The free
        // quantity is returned as given and is not converted through any factor. With buy 2 pc and
        // free 1, selling one strip of 10 gives 10 base, 5 groups and 5 free.
        var groups = repeat ? Math.Floor(soldBase / buyBase) : 1;
        return groups * freeQty;
    }

    /// <summary>
    /// Net weight = gross − container tare × containers, floored at zero
    /// ("2 boxes × 0.5kg" off 5kg nets 4kg). A negative container count
    /// counts as zero.
    /// </summary>
    public static decimal NetWeight(decimal gross, decimal tarePerContainer,
                                    decimal containers = 1)
        => Math.Max(0, gross - tarePerContainer * Math.Max(0, containers));

    /// <summary>
    /// Per-base-unit cost: the line's cost spread over (qty + bonus free
    /// units) in BASE units — factor 0 on a unit row counts as 1. A box of
    /// 10 with 2 free lands every one of 12 at 1/12 of line value.
    /// Zero units → zero.
    /// </summary>
    public static decimal CostPerBaseUnit(decimal qty, decimal bonusQty, decimal unitCost,
                                          decimal discountPct, decimal discountPct2,
                                          decimal factor)
    {
        // The bonus is counted in the same rung as qty, so with factor 1, qty 10 and bonus 2
        // spread the line value over 12 base units.
        var units = (qty + bonusQty) * (factor > 0 ? factor : 1);
        if (units <= 0) return 0;
        // The two discounts compound: 10% then 5% leaves 0.9 × 0.95 = 0.855 of the gross, not
        // 0.85.
        var lineValue = qty * unitCost * (1 - discountPct / 100) * (1 - discountPct2 / 100);
        return lineValue / units;
    }

    /// <summary>
    /// Re-express a quantity from one pack level to another (1 carton of 24 =
    /// 2 dozen-packs of 12). Returns 0 when the target factor is unusable.
    /// </summary>
    public static decimal BreakQuantity(decimal fromQty, decimal fromFactor, decimal toFactor)
        => toFactor > 0 ? decimal.Round(fromQty * fromFactor / toFactor, 6) : 0;

    /// <summary>
    /// True when a value names whole units. Tolerant to tiny rounding dust
    /// (under 0.000001 from a whole number counts as whole).
    /// </summary>
    public static bool IsWhole(decimal value)
        => Math.Abs(value - Math.Round(value)) < 0.000001m;

    /// <summary>
    /// Read-only ladder summary ("1 CTN = 12 pc ; 1 DOZ = 12 pc"), rendered
    /// from the product's ladder; rungs without a factor are left out.
    /// </summary>
    public static string Describe(IReadOnlyList<PackLevel> levels)
    {
        var ladder = levels.Where(l => l.Factor > 0).OrderBy(l => l.Factor).ToList();
        // A single rung gives just its abbreviation, and no usable rung gives an empty string.
        if (ladder.Count <= 1) return ladder.Count == 1 ? ladder[0].Abbreviation : string.Empty;
        var baseU = ladder[0];
        var parts = new System.Text.StringBuilder();
        for (int i = 1; i < ladder.Count; i++)
        {
            if (i > 1) parts.Append(" ; ");
            parts.Append($"1 {ladder[i].Abbreviation} = {ladder[i].Factor.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture)} {baseU.Abbreviation}");
        }
        return parts.ToString();
    }
}
