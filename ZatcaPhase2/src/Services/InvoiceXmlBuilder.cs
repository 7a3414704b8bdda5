/*
 * Turns an InvoiceInput and a caller-supplied UUID into an unsigned UBL Invoice XmlDocument,
 * emitting elements in a fixed order. The order runs: header fields, billing and additional
 * document references, signature stub, supplier and customer parties, delivery, payment means, a
 * zero document allowance, two TaxTotal blocks, monetary totals, then one InvoiceLine per input
 * line. Supplier data and the allowance VAT rate come from the CompanySettings passed to the
 * constructor; everything else comes from the input. Per-line net, tax and gross amounts are taken
 * as given and only summed or grouped here. The Cbc and Cac helpers create every child element in
 * the cbc or cac namespace.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml;
using ZatcaPhase2.Models;

namespace ZatcaPhase2.Services;

/// <summary>
/// Builds the UBL 2.1 XML of a ZATCA e-invoice (Simplified / B2C and Standard / B2B,
/// plus debit & credit notes).
///
/// What this produces is the UNSIGNED invoice. The QR attachment is emitted as an
/// empty placeholder to be filled in after signing.
///
/// Notable rules implemented:
///   • Amounts are written with 2 decimals and taxability is grouped per tax-category/rate
///     bucket so each TaxSubtotal is self-consistent with the line amounts.
/// </summary>
public sealed class InvoiceXmlBuilder
{
    private readonly CompanySettings _company;
    /// <summary>
    /// The settings are held for the builder's lifetime and read by BuildSupplier and by the
    /// document-level allowance's VAT percent.
    /// </summary>
    public InvoiceXmlBuilder(CompanySettings company) { _company = company; }

    /// <summary>
    /// The root element is created in NsInvoice, and the other three URIs are declared on it under
    /// the cac, cbc and ext prefixes that the helpers use.
    /// </summary>
    public const string NsInvoice = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
    public const string NsCac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    public const string NsCbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    public const string NsExt = "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2";

    /// <summary>
    /// inv.Lines must be non-null. With an empty list, every sum is 0, LineCountNumeric is "0", the
    /// second TaxTotal has no TaxSubtotal and no InvoiceLine is written.
    /// </summary>
    public XmlDocument Build(InvoiceInput inv, string uuid)
    {
        // Whitespace is preserved, and no indentation nodes are added, so the document holds only
        // the nodes created here.
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.AppendChild(doc.CreateXmlDeclaration("1.0", "UTF-8", null));

        var root = doc.CreateElement("Invoice", NsInvoice);
        root.SetAttribute("xmlns:cac", NsCac);
        root.SetAttribute("xmlns:cbc", NsCbc);
        root.SetAttribute("xmlns:ext", NsExt);
        doc.AppendChild(root);

        // When the input omits the date or time, each falls back to the current UTC clock; the
        // time gets a literal "Z" suffix, e.g. "14:05:09Z".
        string date = inv.IssueDate ?? DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        string time = inv.IssueTime ?? DateTime.UtcNow.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "Z";
        string cur = inv.Currency;

        root.AppendChild(Cbc(doc, "ProfileID", "reporting:1.0"));
        root.AppendChild(Cbc(doc, "ID", inv.InvoiceNumber));
        root.AppendChild(Cbc(doc, "UUID", uuid));
        root.AppendChild(Cbc(doc, "IssueDate", date));
        root.AppendChild(Cbc(doc, "IssueTime", time));
        var invoiceType = Cbc(doc, "InvoiceTypeCode", inv.InvoiceTypeCode);
        invoiceType.SetAttribute("name", inv.InvoiceTypeName);
        root.AppendChild(invoiceType);
        root.AppendChild(Cbc(doc, "DocumentCurrencyCode", cur));
        // The tax currency is always written equal to the document currency.
        root.AppendChild(Cbc(doc, "TaxCurrencyCode", cur));
        root.AppendChild(Cbc(doc, "LineCountNumeric", inv.Lines.Count.ToString()));

        // Billing reference — mandatory for debit / credit notes against the original.
        if (!inv.DocumentType.Equals("invoice", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(inv.ReferenceInvoiceNumber))
        {
            // This block is only written when DocumentType is not "invoice" (ignoring case) and a
            // reference number is present. A missing reference UUID is written as an empty string.
            var billing = Cac(doc, "BillingReference");
            var idRef = Cac(doc, "InvoiceDocumentReference");
            idRef.AppendChild(Cbc(doc, "ID", inv.ReferenceInvoiceNumber));
            idRef.AppendChild(Cbc(doc, "UUID", inv.ReferenceInvoiceUuid ?? ""));
            billing.AppendChild(idRef);
            root.AppendChild(billing);
        }

        // Additional document references: ICV, PIH, QR (placeholder)
        var icv = Cac(doc, "AdditionalDocumentReference");
        // The ICV counter goes into the UUID element as its plain decimal text.
        icv.AppendChild(Cbc(doc, "ID", "ICV"));
        icv.AppendChild(Cbc(doc, "UUID", inv.Icv.ToString()));
        root.AppendChild(icv);

        var pih = Cac(doc, "AdditionalDocumentReference");
        pih.AppendChild(Cbc(doc, "ID", "PIH"));
        var pihAttach = Cac(doc, "Attachment");
        // A blank previous hash is replaced by the value Hashing.Base64OfHexSha256 computes from
        // the string "0"; otherwise the supplied hash is copied unchanged.
        var pihObj = Cbc(doc, "EmbeddedDocumentBinaryObject",
            string.IsNullOrWhiteSpace(inv.PreviousInvoiceHash) ? Hashing.Base64OfHexSha256("0") : inv.PreviousInvoiceHash);
        pihObj.SetAttribute("mimeCode", "text/plain");
        pihObj.SetAttribute("filename", "base64");
        pihAttach.AppendChild(pihObj);
        pih.AppendChild(pihAttach);
        root.AppendChild(pih);

        var qr = Cac(doc, "AdditionalDocumentReference");
        qr.AppendChild(Cbc(doc, "ID", "QR"));
        var qrAttach = Cac(doc, "Attachment");
        // The QR binary object starts as an empty text node, which stays empty until something
        // fills it after signing.
        var qrObj = Cbc(doc, "EmbeddedDocumentBinaryObject", "");
        qrObj.SetAttribute("mimeCode", "text/plain");
        qrObj.SetAttribute("filename", "base64");
        qrAttach.AppendChild(qrObj);
        qr.AppendChild(qrAttach);
        root.AppendChild(qr);

        // Signature block
        var sig = Cac(doc, "Signature");
        // Only the signature identifier and method are written here; no ext:UBLExtensions element
        // is created by this builder.
        sig.AppendChild(Cbc(doc, "ID", "urn:oasis:names:specification:ubl:signature:Invoice"));
        sig.AppendChild(Cbc(doc,
            "SignatureMethod", "urn:oasis:names:specification:ubl:dsig:enveloped:xades"));
        root.AppendChild(sig);

        root.AppendChild(BuildSupplier(doc));
        root.AppendChild(BuildCustomer(doc, inv));

        // Delivery
        var delivery = Cac(doc, "Delivery");
        // The delivery date is the same value as the issue date, including the fallback date.
        delivery.AppendChild(Cbc(doc, "ActualDeliveryDate", date));
        root.AppendChild(delivery);

        var pay = Cac(doc, "PaymentMeans");
        pay.AppendChild(Cbc(doc, "PaymentMeansCode", inv.PaymentMeansCode));
        // BR-KSA-66: credit (381) / debit (383) notes MUST carry an Instruction note.
        if (inv.InvoiceTypeCode is "381" or "383")
        {
            // When no reason is given, a fixed Arabic default text is used, so credit and debit
            // notes always get a non-empty InstructionNote.
            string note = string.IsNullOrWhiteSpace(inv.Reason)
                ? "إلغاء أو تعليق التوريدات بعد حدوثها كليًا أو جزئيًا"
                : inv.Reason;
            pay.AppendChild(Cbc(doc, "InstructionNote", note));
        }
        root.AppendChild(pay);

        // Document-level discount (AllowanceCharge). All amounts are given EXCLUDING
        // VAT, so the document-level allowance is emitted as a zero value.
        var ac = Cac(doc, "AllowanceCharge");
        ac.AppendChild(Cbc(doc, "ChargeIndicator", "false"));
        ac.AppendChild(Cbc(doc, "AllowanceChargeReason", "discount"));
        ac.AppendChild(Cbc(doc, "Amount", decimal.Zero, cur));
        var acCat = Cac(doc, "TaxCategory");
        acCat.AppendChild(Cbc(doc, "ID", "S"));
        // The allowance is always tagged category S at the company VAT rate, whatever categories
        // the lines use.
        acCat.AppendChild(Cbc(doc, "Percent", Num.F2(_company.VatRate)));
        var acScheme = Cac(doc, "TaxScheme");
        acScheme.AppendChild(Cbc(doc, "ID", "VAT"));
        acCat.AppendChild(acScheme);
        ac.AppendChild(acCat);
        root.AppendChild(ac);

        // ---- Taxability buckets (grouped by tax-category/rate) ----
        decimal taxableTotal = inv.Lines.Sum(c => c.NetAmount);
        // Totals are plain sums of the per-line amounts. For example, lines netting 100 and 50
        // with tax 15 and 7.5 give taxableTotal 150, vatTotal 22.5 and grand 172.5.
        decimal vatTotal = inv.Lines.Sum(c => c.TaxAmount);
        decimal grand = taxableTotal + vatTotal;

        // Structure order: first TaxTotal has NO TaxSubtotal;
        // second TaxTotal carries one TaxSubtotal per bucket.
        var t1 = Cac(doc, "TaxTotal");
        // Both TaxTotal blocks carry the same vatTotal; only the second one is broken down by
        // category.
        t1.AppendChild(Cbc(doc, "TaxAmount", vatTotal, cur));
        root.AppendChild(t1);

        var t2 = Cac(doc, "TaxTotal");
        t2.AppendChild(Cbc(doc, "TaxAmount", vatTotal, cur));
        // Lines are grouped by the (category, percent) pair, with groups in the order of first
        // appearance. For example, (S,15) net 100, (S,15) net 50 and (Z,0) net 20 yield two
        // subtotals: S 150 with tax 22.5, and Z 20 with tax 0. The same category at two rates
        // yields two subtotals.
        var groups = inv.Lines
            .GroupBy(c => (c.TaxCategory, c.TaxPercent))
            .Select(g => new
            {
                g.Key.TaxCategory,
                g.Key.TaxPercent,
                FirstLine = g.First(),
                TaxableAmount = g.Sum(c => c.NetAmount),
                TaxAmount = g.Sum(c => c.TaxAmount),
            });
        foreach (var g in groups)
        {
            var sub = Cac(doc, "TaxSubtotal");
            sub.AppendChild(Cbc(doc, "TaxableAmount", g.TaxableAmount, cur));
            sub.AppendChild(Cbc(doc, "TaxAmount", g.TaxAmount, cur));
            var cat = Cac(doc, "TaxCategory");
            cat.AppendChild(Cbc(doc, "ID", g.TaxCategory));
            cat.AppendChild(Cbc(doc, "Percent", Num.F2(g.TaxPercent)));
            if (g.TaxCategory != "S")
            {
                // The exemption code and text come from the group's first line only; exemption
                // fields on the other lines in the group are not read.
                var (reasonCode, reason) = ExemptionFor(g.FirstLine);
                cat.AppendChild(Cbc(doc, "TaxExemptionReasonCode", reasonCode));
                cat.AppendChild(Cbc(doc, "TaxExemptionReason", reason));
            }
            var scheme = Cac(doc, "TaxScheme");
            scheme.AppendChild(Cbc(doc, "ID", "VAT"));
            cat.AppendChild(scheme);
            sub.AppendChild(cat);
            t2.AppendChild(sub);
        }
        root.AppendChild(t2);

        var money = Cac(doc, "LegalMonetaryTotal");
        money.AppendChild(Cbc(doc, "LineExtensionAmount", taxableTotal, cur));
        // Line extension and tax-exclusive amounts are equal because the only allowance written is
        // zero.
        money.AppendChild(Cbc(doc, "TaxExclusiveAmount", taxableTotal, cur));
        money.AppendChild(Cbc(doc, "TaxInclusiveAmount", grand, cur));
        money.AppendChild(Cbc(doc, "AllowanceTotalAmount", decimal.Zero, cur));
        money.AppendChild(Cbc(doc, "PrepaidAmount", decimal.Zero, cur));
        // The rounding element appears only when non-zero, but it is always added into
        // PayableAmount. For example, a grand total of 114.99 with rounding 0.01 gives a payable
        // of 115.00.
        if (inv.PayableRoundingAmount != decimal.Zero)
            money.AppendChild(Cbc(doc, "PayableRoundingAmount", inv.PayableRoundingAmount, cur));
        money.AppendChild(Cbc(doc, "PayableAmount", grand + inv.PayableRoundingAmount, cur));
        root.AppendChild(money);

        // Line IDs run 1, 2, 3 in input order, matching LineCountNumeric.
        int lineId = 1;
        foreach (var line in inv.Lines)
            root.AppendChild(BuildLine(doc, line, lineId++, cur));

        return doc;
    }

    // ------------------------------------------------------------------ parties

    private XmlElement BuildSupplier(XmlDocument doc)
    {
        var s = Cac(doc, "AccountingSupplierParty");
        var p = Cac(doc, "Party");

        var pi = Cac(doc, "PartyIdentification");
        // The supplier is identified by its CRN, with schemeID fixed to "CRN".
        var id = Cbc(doc, "ID", _company.Crn);
        id.SetAttribute("schemeID", "CRN");
        pi.AppendChild(id);
        p.AppendChild(pi);

        var addr = Cac(doc, "PostalAddress");
        addr.AppendChild(Cbc(doc, "StreetName", _company.Street));
        addr.AppendChild(Cbc(doc, "BuildingNumber", _company.BuildingNumber));
        addr.AppendChild(Cbc(doc, "PlotIdentification", _company.PlotIdentification));
        addr.AppendChild(Cbc(doc, "CitySubdivisionName", _company.CitySubdivisionName));
        addr.AppendChild(Cbc(doc, "CityName", _company.CityName));
        addr.AppendChild(Cbc(doc, "PostalZone", _company.PostalZone));
        // CountrySubentity is filled from the same CityName value as CityName.
        addr.AppendChild(Cbc(doc, "CountrySubentity", _company.CityName));
        var country = Cac(doc, "Country");
        country.AppendChild(Cbc(doc, "IdentificationCode", _company.CountryCode));
        addr.AppendChild(country);
        p.AppendChild(addr);

        var tax = Cac(doc, "PartyTaxScheme");
        tax.AppendChild(Cbc(doc, "CompanyID", _company.Vat));
        var tscheme = Cac(doc, "TaxScheme");
        tscheme.AppendChild(Cbc(doc, "ID", "VAT"));
        tax.AppendChild(tscheme);
        p.AppendChild(tax);

        var legal = Cac(doc, "PartyLegalEntity");
        legal.AppendChild(Cbc(doc, "RegistrationName", _company.EffectiveSellerName));
        p.AppendChild(legal);

        s.AppendChild(p);
        return s;
    }

    private XmlElement BuildCustomer(XmlDocument doc, InvoiceInput inv)
    {
        var c = Cac(doc, "AccountingCustomerParty");

        // Simplified (B2C): a buyer is optional per ZATCA. We omit the Party block when
        // no buyer data is supplied (avoids emitting an empty TaxScheme/LegalEntity).
        if (inv.IsSimplified || inv.Buyer == null) return c;

        var b = inv.Buyer;
        var p = Cac(doc, "Party");

        // Omit the PartyIdentification block entirely unless a CRN is present.
        if (!string.IsNullOrWhiteSpace(b.Crn))
        {
            var pi = Cac(doc, "PartyIdentification");
            var id = Cbc(doc, "ID", b.Crn);
            id.SetAttribute("schemeID", "CRN");
            pi.AppendChild(id);
            p.AppendChild(pi);
        }

        // Unlike the optional blocks, the address fields are written even when blank, producing
        // empty elements.
        var addr = Cac(doc, "PostalAddress");
        addr.AppendChild(Cbc(doc, "StreetName", b.Street));
        addr.AppendChild(Cbc(doc, "BuildingNumber", b.BuildingNumber));
        addr.AppendChild(Cbc(doc, "PlotIdentification", b.PlotIdentification));
        addr.AppendChild(Cbc(doc, "CitySubdivisionName", b.CitySubdivisionName));
        addr.AppendChild(Cbc(doc, "CityName", b.CityName));
        addr.AppendChild(Cbc(doc, "PostalZone", b.PostalZone));
        var country = Cac(doc, "Country");
        country.AppendChild(Cbc(doc, "IdentificationCode", b.CountryCode));
        addr.AppendChild(country);
        p.AppendChild(addr);

        // PartyTaxScheme is only emitted for buyers with a VAT number, so a buyer without one has
        // no tax scheme block.
        if (!string.IsNullOrWhiteSpace(b.VatNumber))
        {
            var tax = Cac(doc, "PartyTaxScheme");
            tax.AppendChild(Cbc(doc, "CompanyID", b.VatNumber));
            var tscheme = Cac(doc, "TaxScheme");
            tscheme.AppendChild(Cbc(doc, "ID", "VAT"));
            tax.AppendChild(tscheme);
            p.AppendChild(tax);
        }

        var legal = Cac(doc, "PartyLegalEntity");
        legal.AppendChild(Cbc(doc, "RegistrationName", b.RegistrationName));
        p.AppendChild(legal);

        c.AppendChild(p);
        return c;
    }

    // ------------------------------------------------------------------ lines

    private XmlElement BuildLine(XmlDocument doc, LineInput l, int id, string cur)
    {
        var line = Cac(doc, "InvoiceLine");
        line.AppendChild(Cbc(doc, "ID", id.ToString()));

        var qty = Cbc(doc, "InvoicedQuantity",
            l.Quantity.ToString("0.00####", CultureInfo.InvariantCulture));
        qty.SetAttribute("unitCode", "PCE");
        line.AppendChild(qty);

        // The net, tax and gross amounts are copied from the LineInput, with no check against
        // quantity times price.
        line.AppendChild(Cbc(doc, "LineExtensionAmount", l.NetAmount, cur));

        var totals = Cac(doc, "TaxTotal");
        totals.AppendChild(Cbc(doc, "TaxAmount", l.TaxAmount, cur));
        // RoundingAmount = line amount including VAT.
        totals.AppendChild(Cbc(doc, "RoundingAmount", l.GrossAmount, cur));
        line.AppendChild(totals);

        var item = Cac(doc, "Item");
        item.AppendChild(Cbc(doc, "Name", l.Name));
        var cat = Cac(doc, "ClassifiedTaxCategory");
        cat.AppendChild(Cbc(doc, "ID", l.TaxCategory));
        cat.AppendChild(Cbc(doc, "Percent", Num.F2(l.TaxPercent)));
        var scheme = Cac(doc, "TaxScheme");
        scheme.AppendChild(Cbc(doc, "ID", "VAT"));
        cat.AppendChild(scheme);
        item.AppendChild(cat);
        line.AppendChild(item);

        var price = Cac(doc, "Price");
        // PriceAmount = unit price EXCLUDING VAT (net), rounded to 6 decimals.
        decimal unit = Math.Round(l.UnitPrice, 6, MidpointRounding.AwayFromZero);
        var pAmt = Cbc(doc, "PriceAmount", unit.ToString("0.00####", CultureInfo.InvariantCulture));
        pAmt.SetAttribute("currencyID", cur);
        price.AppendChild(pAmt);
        // Line-level price allowance, always emitted as zero.
        var ac = Cac(doc, "AllowanceCharge");
        ac.AppendChild(Cbc(doc, "ChargeIndicator", "false"));
        ac.AppendChild(Cbc(doc, "AllowanceChargeReason", "discount"));
        ac.AppendChild(Cbc(doc, "Amount", decimal.Zero, cur));
        price.AppendChild(ac);
        line.AppendChild(price);

        return line;
    }

    /// <summary>
    /// Exemption reason code/text: the line's own code when set, otherwise a
    /// default per tax category.
    /// </summary>
    private static (string Code, string Text) ExemptionFor(LineInput line)
    {
        // A line's own code takes priority. If its reason text is blank, the code itself is used
        // as the text.
        if (!string.IsNullOrWhiteSpace(line.ExemptionReasonCode))
        {
            return (line.ExemptionReasonCode,
                string.IsNullOrWhiteSpace(line.ExemptionReason) ? line.ExemptionReasonCode : line.ExemptionReason);
        }
        // This is only reached for non-S groups. Z and E get fixed defaults, and every other
        // category, including unknown ones, falls to the out-of-scope code.
        return line.TaxCategory switch
        {
            "Z" => ("VATEX-SA-35", "Medicines and medical equipment"),
            "E" => ("VATEX-SA-29", "Financial services mentioned in Article 29 of the VAT Regulations"),
            _ => ("VATEX-SA-OOS", "Not subject to VAT"),
        };
    }

    // --------------------------------------------------------------- helpers

    private static XmlElement Cbc(XmlDocument doc, string name, string value)
    {
        // The element uses the cbc prefix in NsCbc, matching the xmlns:cbc declaration on the
        // root. The value is added as a text node, so XML special characters are escaped on
        // output.
        var el = doc.CreateElement("cbc", name, NsCbc);
        el.AppendChild(doc.CreateTextNode(value));
        return el;
    }
    private static XmlElement Cbc(XmlDocument doc, string name, decimal value, string currency)
    {
        // Every monetary element gets its text from Num.F2 and carries the currencyID attribute.
        var el = Cbc(doc, name, Num.F2(value));
        el.SetAttribute("currencyID", currency);
        return el;
    }
    /// <summary>
    /// Aggregate elements are created empty; callers append their children.
    /// </summary>
    private static XmlElement Cac(XmlDocument doc, string name)
        => doc.CreateElement("cac", name, NsCac);
}
