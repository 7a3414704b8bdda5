using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace RetailPOS.Client.Wpf.Services.PdfToUbl;

/// <summary>
/// Pure parser: an invoice's per-line extracted text -> <see cref="UblInvoiceDraft"/>.
///
/// Header fields, seller/buyer parties and line items are read from the Latin part of each
/// line; Arabic names are taken verbatim from the raw line. Line items are resolved by the
/// arithmetic cross-check Qty x Price = LineTotal, with the VAT amount and the VAT-inclusive
/// amount as further evidence.
/// </summary>
public static class InvoiceTextParser
{
    private static readonly Regex VatRx = new("(?<!\\d)3\\d{13}3(?!\\d)", RegexOptions.Compiled);
    private static readonly Regex CrRx = new("\\b(?:C\\.?\\s?R\\.?|Commercial\\s+Reg(?:istration)?)\\s*(?:No\\.?|Number|#)?\\s*[:.]*\\s*(\\d{10})(?!\\d)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex InvoiceNoRx = new("\\b(?:Invoice|Bill)\\s*(?:No|Number|Num|#)\\.?\\s*[:#.]*\\s*([A-Za-z0-9][A-Za-z0-9\\-/_]*)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex DateRx = new("(?<!\\d)(\\d{4}[-/.]\\d{1,2}[-/.]\\d{1,2}|\\d{1,2}[-/.]\\d{1,2}[-/.]\\d{4})(?!\\d)", RegexOptions.Compiled);
    private static readonly Regex TimeRx = new("(?<![\\d:])([01]?\\d|2[0-3]):([0-5]\\d)(?::([0-5]\\d))?(?:\\s*(AM|PM))?(?![\\d:])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex MetaRx = new("\\b(?:Invoice\\s*(?:No|Number|Num|#|Date|Type)|Date\\s*Invoice|Tax\\s*Invoice|Simplified|Due\\s*Date|Bill\\s*No)\\b|^\\s*Date\\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex HeaderDescRx = new("\\b(?:Description|Item|Product|Details)\\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex HeaderAmountRx = new("\\b(?:Amount|Total|U\\.?\\s*Price|Unit\\s*Price)\\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex PartyLabelRx = new("\\b(Name|Building(?:\\s*No\\.?)?|Street|District|City|Country|Postal\\s*Code|Additional\\s*No\\.?|Secondary\\s*No\\.?|VAT\\s*(?:No\\.?|Number)|CRN|C\\.?R\\.?\\s*No\\.?)\\s*:", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex UnitWordRx = new("^(?:Ton|Tons|PCS|PC|Piece|Pieces|KG|EA|Each|Unit|Units|MTR|Meter|Meters|Box|Roll|Set|Pack|Ltr|Litre|Liter)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex HeaderQtyRx = new("\\b(?:Qty|Quantity)\\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex TotalsRx = new("\\b(?:Sub\\s*-?\\s*Total|Subtotal|Total|Grand|Net\\s*Amount|Amount\\s*Due|Discount)\\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex GrandTotalRx = new("\\b(?:Grand\\s*Total|Total\\s*Amount|Net\\s*Total|Amount\\s*Due|Total)\\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex AddressRx = new("\\b(?:Building|Bldg|Street|St|Secondary|Additional|Postal|Code|Dist|District|City|KSA|Saudi|Road|Rd|P\\.?\\s?O\\.?\\s?Box|Zip)\\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex BuyerLabelRx = new("^\\s*(?:Customer|Client|Buyer|Bill\\s*To|Sold\\s*To|Ship\\s*To)(?:\\s*Name)?\\s*[:\\-]?\\s*", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex NameLabelRx = new("^\\s*(?:Name|Company|Seller|Supplier|Vendor)(?:\\s*Name)?\\s*[:\\-]\\s*", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex BuildingRx = new("\\b(?:Building|Bldg)\\s*(?:No\\.?|Number|#)?\\s*[:.]*\\s*(\\d{4})(?!\\d)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex AdditionalRx = new("\\b(?:Secondary|Additional)\\s*(?:No\\.?|Number|#)?\\s*[:.]*\\s*(\\d{4})(?!\\d)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex LeadingAdditionalRx = new("^(?:Secondary|Additional)\\s*(?:No\\.?|Number|#)?\\s*[:.]*\\s*\\d{4}(?!\\d)\\s*", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex PostalRx = new("\\b(?:Postal\\s*Code|Postal|Zip(?:\\s*Code)?|Code)\\s*[:.]*\\s*(\\d{5})(?!\\d)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex AnyPostalRx = new("(?<!\\d)(\\d{5})(?!\\d)", RegexOptions.Compiled);
    private static readonly Regex StreetRx = new("\\bStreet(?:\\s*Name)?\\s*[:.]*\\s*(.+?)(?=\\s+(?:Secondary|Additional|Dist\\b|District|Postal|City|Building|Zip)|\\s*$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex DistrictLabelRx = new("\\bDistrict\\s*[:.]*\\s*([^,]+?)(?=\\s+(?:Postal|City|Zip)\\b|,|\\s*$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex DistrictSuffixRx = new("[A-Za-z][A-Za-z'.\\- ]*?\\bDist\\b\\.?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex CityLabelRx = new("\\bCity\\s*[:.]*\\s*([A-Za-z][A-Za-z \\-']*[A-Za-z])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex NumberTokenRx = new("^-?(?:\\d{1,3}(?:,\\d{3})+|\\d+)(?:\\.\\d+)?$", RegexOptions.Compiled);
    private static readonly Regex PercentTokenRx = new("^(\\d+(?:\\.\\d+)?)%$", RegexOptions.Compiled);

    private static readonly string[] KnownCities = new[]
    {
        "Khamis Mushait","Hafar Al Batin","Al Khobar","Al Jubail","Al Qatif","Al Hofuf","Al Ahsa","Al Kharj",
        "Al Baha","Al Majmaah","Ras Tanura","Riyadh","Jeddah","Makkah","Mecca","Madinah","Medina","Dammam",
        "Khobar","Dhahran","Jubail","Tabuk","Abha","Taif","Buraidah","Buraydah","Hail","Najran","Jazan",
        "Jizan","Yanbu","Qatif","Hofuf","Unaizah","Arar","Sakaka","Bisha","Rabigh",
    }.OrderByDescending(c => c.Length).ToArray();

    public static UblInvoiceDraft Parse(IReadOnlyList<string> rawLines)
    {
        var raw = rawLines.Select(l => l ?? "").ToList();
        var lat = raw.Select(LatinPart).ToList();

        var draft = new UblInvoiceDraft();
        ParseHeader(lat, draft);

        // The items table header must name Qty plus a description or amount column; everything
        // before it is the party area.
        var headerIdx = lat.FindIndex(l => HeaderQtyRx.IsMatch(l) && (HeaderDescRx.IsMatch(l) || HeaderAmountRx.IsMatch(l)));
        var partyLimit = headerIdx >= 0 ? headerIdx : lat.Count;

        if (TryFillTwoColumnParties(draft, raw, lat, partyLimit))
        {
            ParseLines(lat, headerIdx, draft);
            return draft;
        }

        // A party block is a run of labelled key:value lines; the seller block ends at its VAT
        // number (or just before the first meta line). Arabic is kept verbatim from the raw line.
        var vatIdx = IndexOf(lat, 0, partyLimit, l => VatRx.IsMatch(l));
        // Without a VAT number the seller block ends one line before the first meta line, or at
        // line 0 when there is none.
        var sellerEnd = vatIdx >= 0 ? vatIdx : System.Math.Max(0, IndexOf(lat, 0, partyLimit, l => MetaRx.IsMatch(l)) - 1);
        // Seller address detail lines may follow its VAT number (District/City/Country/KSA-style,
        // CR). Walk on through such continuation lines up to the next VAT, meta or buyer line, so
        // every seller-only label (notably Additional No.) is consumed by the seller, never left
        // to be misattributed to the buyer.
        while (sellerEnd + 1 < partyLimit && IsSellerContinuation(lat[sellerEnd + 1])) sellerEnd++;
        FillParty(draft.Seller, raw, lat, 0, sellerEnd, isBuyer: false);

        // Buyer VAT: the first VAT after the seller block unlike the seller's. The buyer block
        // runs up to the next meta line; when the buyer VAT lies beyond it, the block is taken
        // around that VAT instead.
        var sellerVatUsed = draft.Seller.VatNumber;
        // The seller's own VAT may be repeated further down, so the buyer VAT must be a different
        // match.
        var buyerVatIdx = IndexOf(lat, sellerEnd + 1, partyLimit, l => VatRx.Matches(l).Any(m => m.Value != sellerVatUsed));
        var metaIdx = IndexOf(lat, sellerEnd + 1, partyLimit, l => MetaRx.IsMatch(l));
        var panelEnd = metaIdx >= 0 ? metaIdx : partyLimit;
        var buyerFrom = sellerEnd + 1;
        var buyerTo = panelEnd - 1;
        if (buyerVatIdx >= 0 && buyerVatIdx > buyerTo)
        {
            // The window of three lines before to two after the buyer VAT is a fixed heuristic
            // around the VAT line, clamped to the party area.
            buyerFrom = System.Math.Max(sellerEnd + 1, buyerVatIdx - 3);
            buyerTo = System.Math.Min(partyLimit - 1, buyerVatIdx + 2);
        }

        if (buyerTo >= buyerFrom) FillParty(draft.Buyer, raw, lat, buyerFrom, buyerTo, isBuyer: true);
        // When only one VAT number exists both parties may pick it up, so the buyer copy is
        // cleared.
        if (draft.Buyer.VatNumber == draft.Seller.VatNumber) draft.Buyer.VatNumber = ""; // no separate buyer VAT

        ParseLines(lat, headerIdx, draft);
        return draft;
    }

    /// <summary>
    /// Both parties on ONE line (e.g. <c>Name: &lt;seller&gt; Name: &lt;buyer&gt;</c> /
    /// <c>Street: King Abdullah Road King Abdullah Road</c>): every line holding the same label
    /// twice is split into a seller value and a buyer value. Declines (returns false) when fewer
    /// than two such lines exist, so the per-party labelled pairing runs instead.
    /// </summary>
    private static bool TryFillTwoColumnParties(UblInvoiceDraft draft, List<string> raw, List<string> lat, int partyLimit)
    {
        static string Norm(string label) => Regex.Replace(label, @"[\s.]", "").ToLowerInvariant();
        static void Assign(UblParty party, string label, string text)
        {
            // Keep the text before the first Arabic char; an all-Arabic name falls back to its
            // Arabic part.
            var ai = Array.FindIndex(text.ToCharArray(), IsArabic);
            var val = (ai >= 0 ? text[..ai] : text).Trim().Trim(':').Trim();
            if (val.Length == 0 && label == "name") val = ArabicPart(text);
            switch (label)
            {
                case "name": party.Name = val; break;
                case "building" or "buildingno": party.BuildingNumber = val; break;
                case "street": party.Street = val; break;
                case "district": party.District = val; break;
                case "city": party.City = val; break;
                case "postalcode": party.PostalCode = val; break;
                case "additionalno" or "secondaryno": party.AdditionalNumber = val; break;
                case "vatno" or "vatnumber": var vm = VatRx.Match(val); party.VatNumber = vm.Success ? vm.Value : val; break;
                case "crno" or "crn": party.CrNumber = val; break;
            }
        }
        var segments = new List<(string Label, string SellerText, string BuyerText, string RawLine)>();
        for (int i = 0; i < partyLimit; i++)
        {
            var ms = PartyLabelRx.Matches(raw[i]);
            // Only lines with exactly two matches of the same label (after removing spaces and
            // dots) count, so "VAT No.:" and "VAT No:" pair while mixed labels do not.
            if (ms.Count != 2 || Norm(ms[0].Groups[1].Value) != Norm(ms[1].Groups[1].Value)) continue;
            segments.Add((Norm(ms[0].Groups[1].Value), raw[i][(ms[0].Index + ms[0].Length)..ms[1].Index],
                          raw[i][(ms[1].Index + ms[1].Length)..], raw[i]));
        }
        // A single stray paired label (e.g. on a totals line) must not trip the two-column path.
        if (segments.Count < 2) return false;
        foreach (var (label, sText, bText, _) in segments)
        {
            Assign(draft.Seller, label, sText);
            Assign(draft.Buyer, label, bText);
        }
        // An empty or Arabic seller name is replaced by the Latin lines above the first label
        // (a wrapped name), stopping at meta or Seller/Buyer lines.
        if (string.IsNullOrEmpty(draft.Seller.Name) || draft.Seller.Name.Any(IsArabic))
        {
            // Lines are compared by content, so a duplicate of the first paired line higher up
            // would move the cut-off earlier.
            var firstLabelAt = raw.IndexOf(segments[0].RawLine);
            var namePart = new System.Text.StringBuilder();
            for (int i = 0; i < firstLabelAt && i < lat.Count; i++)
            {
                var l = lat[i];
                if (MetaRx.IsMatch(l) || Regex.IsMatch(l, @"\b(?:Seller|Buyer)\b", RegexOptions.IgnoreCase)) break;
                // No space is inserted after a trailing hyphen, so a name wrapped as "Al-" /
                // "Rashid" rejoins as "Al-Rashid".
                if (l.Any(char.IsLetter)) namePart.Append(namePart.Length > 0 && namePart[^1] != '-' ? " " : "").Append(l);
            }
            if (namePart.Length > 0) draft.Seller.Name = namePart.ToString();
        }
        if (draft.Buyer.VatNumber == draft.Seller.VatNumber) draft.Buyer.VatNumber = ""; // only one VAT at all
        return true;
    }

    private static void ParseHeader(List<string> lat, UblInvoiceDraft draft)
    {
        foreach (var l in lat)
        {
            var m = InvoiceNoRx.Match(l);
            if (m.Success) { draft.InvoiceNumber = m.Groups[1].Value; break; }
        }
        // A line mentioning "Date" is preferred so that a due date or a stray number pattern
        // elsewhere is not taken first.
        var dateLine = lat.FirstOrDefault(l => l.Contains("Date", StringComparison.OrdinalIgnoreCase) && DateRx.IsMatch(l))
                    ?? lat.FirstOrDefault(l => DateRx.IsMatch(l));
        if (dateLine is not null) draft.IssueDate = ParseDate(DateRx.Match(dateLine).Value);
        var timeLine = lat.FirstOrDefault(l => l.Contains("Time", StringComparison.OrdinalIgnoreCase) && TimeRx.IsMatch(l))
                    ?? (dateLine is not null && TimeRx.IsMatch(dateLine) ? dateLine : null);
        if (timeLine is not null) draft.IssueTime = ParseTime(TimeRx.Match(timeLine));

        foreach (var l in lat)
        {
            // Payment words are looked for only on type/payment/terms lines so that "Bank" in an
            // address cannot set the code.
            if (!Regex.IsMatch(l, @"\b(?:Invoice\s*Type|Payment|Terms)\b", RegexOptions.IgnoreCase)) continue;
            var m = Regex.Match(l, @"\b(Cash|Credit|Card|Mada|Visa|Bank|Transfer)\b", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                draft.PaymentMeansCode = m.Value.ToLowerInvariant() switch
                {
                    "credit" => "30",
                    "bank" or "transfer" => "42",
                    "card" or "mada" or "visa" => "48",
                    _ => "10",
                };
                break;
            }
        }
    }

    public static DateTime? ParseDate(string s)
    {
        var p = s.Split('-', '/', '.');
        if (p.Length != 3) return null;
        int y, mo, d;
        // A four-digit first part means year-month-day; otherwise a middle part above 12 means
        // month-day-year, else day-month-year, so 03/04/2024 reads as 3 April.
        if (p[0].Length == 4) { y = int.Parse(p[0]); mo = int.Parse(p[1]); d = int.Parse(p[2]); }
        else if (int.Parse(p[1]) > 12) { y = int.Parse(p[2]); mo = int.Parse(p[0]); d = int.Parse(p[1]); } // MM-DD-YYYY
        else { y = int.Parse(p[2]); mo = int.Parse(p[1]); d = int.Parse(p[0]); }
        // Impossible dates such as 31-02-2024 yield null instead of throwing.
        try { return new DateTime(y, mo, d); } catch (ArgumentOutOfRangeException) { return null; }
    }

    private static string ParseTime(Match m)
    {
        int h = int.Parse(m.Groups[1].Value);
        int mn = int.Parse(m.Groups[2].Value);
        int sec = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0;
        var ampm = m.Groups[4].Value.ToUpperInvariant();
        // 12 PM stays 12 and 12 AM becomes 0; times without AM/PM are kept as 24-hour.
        if (ampm == "PM" && h < 12) h += 12;
        if (ampm == "AM" && h == 12) h = 0;
        return $"{h:00}:{mn:00}:{sec:00}";
    }

    private static bool IsSellerContinuation(string lat) =>
        lat.Length > 0 && !VatRx.IsMatch(lat) && !MetaRx.IsMatch(lat) && !BuyerLabelRx.IsMatch(lat)
        && (AddressRx.IsMatch(lat) || CrRx.IsMatch(lat));

    private static bool IsDetailLine(string lat) =>
        VatRx.IsMatch(lat) || CrRx.IsMatch(lat) || AddressRx.IsMatch(lat) || MetaRx.IsMatch(lat)
        || Regex.IsMatch(lat, @"\bVAT\b", RegexOptions.IgnoreCase);

    private static void FillParty(UblParty party, List<string> raw, List<string> lat, int from, int to, bool isBuyer)
    {
        var addrLines = new List<string>();
        string? labelledName = null;
        string? arabicName = null;
        for (int i = from; i <= to && i < lat.Count; i++)
        {
            var l = lat[i];
            // The first VAT and CR found in the block win; later ones are ignored.
            if (party.VatNumber.Length == 0) { var vm = VatRx.Match(l); if (vm.Success) party.VatNumber = vm.Value; }
            if (party.CrNumber.Length == 0) { var cm = CrRx.Match(l); if (cm.Success) party.CrNumber = cm.Groups[1].Value; }

            var lm = BuyerLabelRx.Match(l);
            // A buyer label is cut by match length, any other name label is removed wherever it
            // starts.
            var text = lm.Success ? l[lm.Length..].Trim() : NameLabelRx.Replace(l, "").Trim(); // value aligns to lat (1:1)

            if (IsDetailLine(l))
            {
                // VAT, CR and meta lines hold no address parts and are not passed to address
                // parsing.
                if (!(VatRx.IsMatch(l) || CrRx.IsMatch(l) || MetaRx.IsMatch(l))) addrLines.Add(l);
                continue;
            }
            // The first non-detail line with letters is the name; the Arabic part of the raw
            // line (not on an address line) is the fallback.
            labelledName ??= text.Any(char.IsLetter) ? text : null;
            // An Arabic name is not taken from a line that also looks like an address.
            arabicName ??= ArabicPart(raw[i]) is { Length: > 0 } a && !AddressRx.IsMatch(l) ? a : null;
        }
        party.Name = labelledName ?? arabicName ?? "";
        ParseAddress(party, addrLines);
    }

    private static void ParseAddress(UblParty party, List<string> lines)
    {
        if (lines.Count == 0) return;
        var joined = string.Join(" ", lines);

        // Building and additional numbers require exactly four digits and the postal code five;
        // missing ones are reset to empty.
        party.BuildingNumber = BuildingRx.Match(joined) is { Success: true } b ? b.Groups[1].Value : "";
        party.AdditionalNumber = AdditionalRx.Match(joined) is { Success: true } a ? a.Groups[1].Value : "";
        party.PostalCode = PostalRx.Match(joined) is { Success: true } pm ? pm.Groups[1].Value
                        : AnyPostalRx.Match(joined) is { Success: true } apm ? apm.Groups[1].Value : "";

        // Saudi 'Street: … , Dist : … 7313 , Riyadh' reading order within the logical line.
        string? inlinePostal = null;
        // The comma-ordered layout is tried only with at least two commas; the street is the run
        // of segments between the building segment and the district (or postal) segment.
        if (joined.Count(ch => ch == ',') >= 2)
        {
            var segs = joined.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            int buildingIdx = segs.FindIndex(s => BuildingRx.IsMatch(s) || Regex.IsMatch(s, @"^(?:Building|Bldg)\b", RegexOptions.IgnoreCase));
            int districtIdx = segs.FindIndex(s => Regex.IsMatch(s, @"\bDist(?:rict)?\b", RegexOptions.IgnoreCase));
            int postalIdx = segs.FindIndex(s => AnyPostalRx.IsMatch(s));
            if (districtIdx >= 0) party.District = segs[districtIdx];
            // The postal segment minus its digits is kept as a city candidate, as in "7313
            // Riyadh".
            if (postalIdx >= 0) inlinePostal = AnyPostalRx.Replace(segs[postalIdx], "").Trim();
            int cutoff = districtIdx >= 0 ? districtIdx : postalIdx >= 0 ? postalIdx : segs.Count;
            var streetSegs = segs.Skip(buildingIdx + 1).Take(System.Math.Max(0, cutoff - buildingIdx - 1))
                                  .Select(s => LeadingAdditionalRx.Replace(s, "").Trim()).Where(s => s.Length > 0).ToList();
            if (streetSegs.Count > 0) party.Street = string.Join(", ", streetSegs);
        }
        if (party.Street.Length == 0)
            foreach (var l in lines) { if (StreetRx.Match(l) is { Success: true } sm) { party.Street = sm.Groups[1].Value.Trim(); break; } }
        if (party.District.Length == 0)
            foreach (var l in lines)
            {
                if (DistrictLabelRx.Match(l) is { Success: true } dm) { party.District = dm.Groups[1].Value.Trim(); break; }
                if (DistrictSuffixRx.Match(l) is { Success: true } ds) { party.District = ds.Value.Trim(); break; }
            }
        // known-city dictionary first ('Riyadh 11536'); else the comma segment that held the
        // postal code, without it; else a 'City:' label.
        party.City = KnownCities.FirstOrDefault(c => Regex.IsMatch(joined, @"\b" + Regex.Escape(c) + @"\b", RegexOptions.IgnoreCase))
                  ?? (string.IsNullOrEmpty(inlinePostal) ? null : inlinePostal)
                  ?? (CityLabelRx.Match(joined) is { Success: true } cm ? cm.Groups[1].Value.Trim() : "");
    }

    private static void ParseLines(List<string> lat, int headerIdx, UblInvoiceDraft draft)
    {
        var start = headerIdx >= 0 ? headerIdx + 1 : 0;
        bool? qtyBeforePrice = null;
        if (headerIdx >= 0)
        {
            var qm = Regex.Match(lat[headerIdx], @"\b(?:Qty|Quantity)\b", RegexOptions.IgnoreCase);
            var pm = Regex.Match(lat[headerIdx], @"\b(?:U\.?\s*Price|Unit\s*Price)\b", RegexOptions.IgnoreCase);
            // The lookbehind keeps "Total Price" from being taken as the unit-price column when no
            // "Unit Price" label exists.
            if (!pm.Success) pm = Regex.Match(lat[headerIdx], @"(?<!Total\s*)\b(?:Price|Rate)\b", RegexOptions.IgnoreCase);
            // Column order is known only when both labels are found; otherwise it stays null and
            // the weaker qty <= price hint applies.
            if (qm.Success && pm.Success) qtyBeforePrice = qm.Index < pm.Index;
        }

        // A totals line is a line of its own; inside a row the word rides along with the
        // numbers and the row must still be parsed.
        int totalsStart = lat.Count;

        // Every line with three or more numbers is a row candidate; after a header, text-only
        // lines are description pieces. Without a header, meta/VAT/CR lines are skipped.
        UblInvoiceLine? row = null;
        string? pendingDesc = null; // orphan text column printed BEFORE its numbers (positional PDF lines)
        for (int q = start; q < lat.Count; q++)
        {
            var tokens = lat[q].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var nk = tokens.Count(t => NumberTokenRx.IsMatch(t));
            // A totals word with at most two numbers marks the start of the totals block and ends
            // the row scan; a row carrying the word plus three or more numbers is still parsed as
            // a row.
            if (TotalsRx.IsMatch(lat[q]) && nk <= 2) { totalsStart = q; break; }
            var isMeta = MetaRx.IsMatch(lat[q]) || VatRx.IsMatch(lat[q]) || CrRx.IsMatch(lat[q]);
            // Meta, VAT and CR lines are skipped only when no header was found; after a header
            // every line is a candidate.
            if (!(headerIdx >= 0 || !isMeta)) continue;

            if (nk >= 3)
            {
                var parsed = ParseRow(tokens, qtyBeforePrice);
                if (parsed is not null)
                {
                    // Positional PDF text can print a description before its numbers; the pending
                    // text goes to this row when it has none, to the previous row when this one
                    // has its own text, and is prefixed when there is no previous row.
                    if (pendingDesc is not null)
                    {
                        if (parsed.Description.Length == 0)
                            parsed.Description = pendingDesc;
                        else if (row is not null)
                        {
                            // this row has its own text: the pending text belongs to the
                            // previous row.
                            row.Description = (row.Description + " " + pendingDesc).Trim();
                        }
                        else parsed.Description = pendingDesc + " " + parsed.Description;
                        pendingDesc = null;
                    }
                    draft.Lines.Add(parsed);
                    row = parsed;
                    continue;
                }
            }
            if (headerIdx >= 0 && lat[q].Any(char.IsLetter))
            {
                pendingDesc = pendingDesc is null ? lat[q] : pendingDesc + " " + lat[q];
            }
        }
        // Text after the last row, before any totals line, is appended to the last row rather than
        // dropped.
        if (pendingDesc is not null && row is not null) row.Description = (row.Description + " " + pendingDesc).Trim();

        // Stated grand total: the last grand-total line from the totals block on that carries a
        // number (on the line itself or on a neighbouring line).
        for (int i = lat.Count - 1; i >= totalsStart && i >= 0; i--)
        {
            var l = lat[i];
            // Subtotal, VAT, tax and discount lines also match the total words, so they are
            // excluded to keep only the grand total.
            if (GrandTotalRx.IsMatch(l) && !Regex.IsMatch(l, @"\b(?:Sub|VAT|Tax|Discount)\b", RegexOptions.IgnoreCase))
            {
                // The last number on the line wins, so "Total 1,000.00 1,150.00" yields 1150.00;
                // with none, the line below and then the line above are tried.
                var stated = Numbers(l).LastOrDefault() ?? NeighbourNumber(lat, i);
                if (stated.HasValue)
                {
                    draft.StatedTotal = stated;
                    break;
                }
            }
        }
    }

    /// <summary>Totals laid out as label on one line, value on the next (or the previous) line.</summary>
    private static decimal? NeighbourNumber(List<string> lat, int i)
    {
        foreach (var j in new[] { i + 1, i - 1 })
            if (j >= 0 && j < lat.Count && NumberTokenRx.IsMatch(lat[j].Trim()))
                return decimal.Parse(lat[j].Trim().Replace(",", ""), CultureInfo.InvariantCulture);
        return null;
    }

    private static IEnumerable<decimal?> Numbers(string lat) =>
        lat.Split(' ', StringSplitOptions.RemoveEmptyEntries)
           .Where(t => NumberTokenRx.IsMatch(t))
           .Select(t => (decimal?)decimal.Parse(t.Replace(",", ""), CultureInfo.InvariantCulture));

    /// <summary>
    /// Description (non-numeric tokens) -> Qty x Price = LineTotal (within 0.011), with the
    /// VAT% probed from the candidate rates (a printed % token is the only candidate, else
    /// 15/0/5) and checked against the remaining numbers. A well-supported pick gets
    /// NeedsReview=false; a weak pick, or no pick at all (largest number taken as the unit
    /// price), gets NeedsReview=true.
    /// </summary>
    public static UblInvoiceLine? ParseRow(string[] tokens, bool? qtyBeforePrice = null)
    {
        var nums = new List<decimal>();
        var numPos = new List<int>();
        var descPos = new List<int>();
        decimal? printedPercent = null;
        for (int i = 0; i < tokens.Length; i++)
        {
            var percent = PercentTokenRx.Match(tokens[i]);
            if (percent.Success)
                printedPercent = decimal.Parse(percent.Groups[1].Value, CultureInfo.InvariantCulture);
            else if (NumberTokenRx.IsMatch(tokens[i]))
            {
                nums.Add(decimal.Parse(tokens[i].Replace(",", ""), CultureInfo.InvariantCulture));
                numPos.Add(i);
            }
            else if (!Regex.IsMatch(tokens[i], @"^(?:SAR|SR|:|-)$", RegexOptions.IgnoreCase))
                descPos.Add(i);
        }

        // A printed percentage is trusted as the sole rate; otherwise 15, 0 and 5 are probed in
        // that order.
        var rates = printedPercent is decimal pr ? new[] { pr } : new[] { 15m, 0m, 5m };
        (decimal q, decimal p, decimal vp, double score, int[] used)? pick = null;
        foreach (var vatPercent in rates)
        {
            for (int i = 0; i < nums.Count; i++)
            for (int j = 0; j < nums.Count; j++)
            for (int k = 0; k < nums.Count; k++)
            {
                // The same index may serve as both unit price and line total only when the
                // quantity is exactly 1, so a "1 250 250" row can still resolve as 1 x 250 = 250.
                if (i == j || k == i || (k == j && nums[i] != 1m)) continue;
                var q = nums[i];
                var p = nums[j];
                var tot = nums[k];
                // The 0.011 tolerance absorbs rounding of printed two-decimal amounts: 3 x 33.33 =
                // 99.99 still matches a printed 100.00 only if within a cent, so 99.99 vs 100.00
                // fails while 99.995 rounding noise passes.
                if (q <= 0 || p < 0 || Math.Abs(q * p - tot) > 0.011m) continue;

                // VAT is rounded half away from zero to two places, matching printed invoices:
                // 250.00 at 15% gives 37.50, and 0.05 at 15% gives 0.0075, which rounds to 0.01.
                var vat = Math.Round(tot * vatPercent / 100m, 2, MidpointRounding.AwayFromZero);
                double score = 0;
                int vatIdx = Enumerable.Range(0, nums.Count)
                    .FirstOrDefault(m => m != i && m != j && m != k && Math.Abs(nums[m] - vat) <= 0.011m, -1);
                int sumIdx = Enumerable.Range(0, nums.Count)
                    .FirstOrDefault(m => m != i && m != j && m != k && m != vatIdx && Math.Abs(nums[m] - (tot + vat)) <= 0.011m, -1);
                if (vatIdx >= 0) score += 2;   // own VAT amount column
                // At 0% the VAT-inclusive amount equals the line total itself, so a matching "sum"
                // column would be the total read twice and earns nothing.
                if (sumIdx >= 0 && vatPercent > 0) score += 2;  // line total + inclusive amount columns
                if (k == j) score -= 1;        // Qty x Price = LineTotal with Qty==1, Price==Total — no evidence
                // A whole-number quantity gets a small bonus so that 10 x 6.5 = 65 wins over 0.65
                // x 100 = 65 when both fit.
                if (q == Math.Floor(q)) score += 0.5;  // integer quantity beats 0,65-style rates
                if (tot == nums.Max()) score += 0.3;   // line total is the largest number

                // Column order: the direction is uniform across one table (from the header);
                // when not established, a weaker hint is qty <= price.
                if (qtyBeforePrice is bool qbp)
                {
                    if ((i < j) == qbp) score += 0.25;
                }
                else if (q <= p) score += 0.1;

                // Ties keep the earlier pick because the score must be strictly greater, so the
                // rate order matters: 15% is tried before 0% and 5%.
                if (pick is null || score > pick.Value.score) pick = (q, p, vatPercent, score, new[] { i, j, k, vatIdx, sumIdx });
            }
        }

        var usedNums = pick?.used ?? Array.Empty<int>();
        // The description spans from the first to the last text token, and numbers inside that
        // span not used by the pick (such as a size or code) stay in the description text.
        var desc = descPos.Count == 0 ? new List<string>() :
            Enumerable.Range(descPos.Min(), descPos.Max() - descPos.Min() + 1)
                .Where(t => descPos.Contains(t) || (numPos.IndexOf(t) is int ni && ni >= 0 && !usedNums.Contains(ni)))
                .Select(t => tokens[t]).ToList();
        // A trailing unit word such as PCS is dropped, but never when it is the only description
        // token.
        if (desc.Count > 1 && UnitWordRx.IsMatch(desc[^1])) desc.RemoveAt(desc.Count - 1);

        var line = new UblInvoiceLine { Description = string.Join(" ", desc) };
        if (pick is { } c)
        {
            line.Quantity = c.q;
            line.UnitPrice = c.p;
            line.VatPercent = c.vp;
            // A score of 4 needs both the VAT column and the inclusive column; anything less, such
            // as an arithmetic fit with no VAT evidence, is flagged for review.
            line.NeedsReview = c.score < 4;
            return line;
        }
        if (nums.Count > 0)
        {
            // Without any fitting triple, the largest number is taken as the price with quantity
            // left at its default, and the row is always flagged.
            line.UnitPrice = nums.Max();
            line.VatPercent = printedPercent ?? 15m;
            line.NeedsReview = true;
            return line;
        }
        return null;
    }

    private static int IndexOf(List<string> lines, int from, int to, Func<string, bool> pred)
    {
        for (int i = Math.Max(0, from); i < to && i < lines.Count; i++)
            if (pred(lines[i])) return i;
        return -1;
    }

    /// <summary>Arabic blocks and Arabic presentation forms.</summary>
    public static bool IsArabic(char c) => c is >= '\u0600' and <= '\u06FF' or >= '\u0750' and <= '\u077F' or >= '\u08A0' and <= '\u08FF' or >= '\uFB50' and <= '\uFDFF' or >= '\uFE70' and <= '\uFEFF';

    /// <summary>Latin part of a line: the tokens before the first Arabic token, plus Latin runs between or after Arabic tokens.</summary>
    public static string LatinPart(string line)
    {
        var tokens = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Without any Arabic token the whole line is kept, only trimmed of edge colons, bars and
        // slashes.
        var ai = Array.FindIndex(tokens, t => t.Any(IsArabic));
        if (ai < 0) return Clean(string.Join(" ", tokens));
        var keep = tokens.Take(ai).ToList();
        var pending = new List<string>();
        foreach (var t in tokens.Skip(ai))
        {
            if (!t.Any(IsArabic)) { pending.Add(t); continue; }
            // a run between Arabic tokens is kept only when it holds Latin letters.
            if (pending.Any(r => r.Any(ch => ch is >= 'a' and <= 'z' or >= 'A' and <= 'Z'))) keep.AddRange(pending);
            pending.Clear();
        }
        if (pending.Any(r => r.Any(ch => ch is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9'))) keep.AddRange(pending);
        return Clean(string.Join(" ", keep));
        string Clean(string s) => s.Trim().Trim(':', ' ', '|', '/').Trim();
    }

    /// <summary>Arabic part of a line: the run from the first to the last Arabic token, Persian yeh/kaf folded to Arabic and terminal ':' stripped.</summary>
    public static string ArabicPart(string line)
    {
        var tokens = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var first = Array.FindIndex(tokens, t => t.Any(IsArabic));
        if (first < 0) return "";
        var last = Array.FindLastIndex(tokens, t => t.Any(IsArabic));
        var run = string.Join(" ", tokens[first..(last + 1)]);
        // Presentation forms come in visual order: reverse and NFKC-fold them back to
        // canonical logical Arabic.
        if (run.Any(c => c is >= '\uFB50' and <= '\uFDFF' or >= '\uFE70' and <= '\uFEFF'))
        {
            var chars = run.ToCharArray();
            Array.Reverse(chars);
            run = new string(chars).Normalize(NormalizationForm.FormKC);
        }
        // The Persian yeh and kaf are folded to their Arabic forms so that the same name compares
        // equal across sources.
        return run.Replace('ی', 'ي').Replace('ک', 'ك').Trim().Trim(':').Trim();
    }
}
