using System.Globalization;
using System.Xml;
using ZatcaPhase2.Models;
using ZatcaPhase2.Services;

namespace RetailPOS.Client.Wpf.Services.PdfToUbl;

/// <summary>
/// Writes a reviewed <see cref="UblInvoiceDraft"/> as UBL 2.1 invoice XML. The document is built by
/// the ZATCA invoice builder (005) with the draft's seller as the supplier; without placeholders the
/// ZATCA-only parts (ICV, PIH and QR references, the signature block) are left out.
/// </summary>
public static class UblInvoiceXmlWriter
{
    public static string Write(UblInvoiceDraft draft, bool includeZatcaPlaceholders)
    {
        var s = draft.Seller;
        var company = new CompanySettings
        {
            Vat = s.VatNumber.Trim(),
            RegistrationName = s.Name.Trim(),
            Crn = s.CrNumber.Trim(),
            Street = s.Street.Trim(),
            BuildingNumber = s.BuildingNumber.Trim(),
            PlotIdentification = s.AdditionalNumber.Trim(),
            CitySubdivisionName = s.District.Trim(),
            CityName = s.City.Trim(),
            PostalZone = s.PostalCode.Trim(),
            CountryCode = string.IsNullOrWhiteSpace(s.CountryCode) ? "SA" : s.CountryCode.Trim(),
        };

        var b = draft.Buyer;
        var input = new InvoiceInput
        {
            InvoiceNumber = draft.InvoiceNumber.Trim(),
            // A buyer with a VAT number makes a standard (B2B) invoice; otherwise simplified.
            InvoiceType = draft.IsB2B ? "standard" : "simplified",
            IssueDate = (draft.IssueDate ?? DateTime.Today).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            IssueTime = string.IsNullOrWhiteSpace(draft.IssueTime) ? "00:00:00" : draft.IssueTime.Trim(),
            Currency = string.IsNullOrWhiteSpace(draft.Currency) ? "SAR" : draft.Currency.Trim(),
            PaymentMeansCode = string.IsNullOrWhiteSpace(draft.PaymentMeansCode) ? "10" : draft.PaymentMeansCode.Trim(),
            Buyer = new BuyerInput
            {
                RegistrationName = b.Name.Trim(),
                VatNumber = b.VatNumber.Trim(),
                Crn = b.CrNumber.Trim(),
                Street = b.Street.Trim(),
                BuildingNumber = b.BuildingNumber.Trim(),
                PlotIdentification = b.AdditionalNumber.Trim(),
                CitySubdivisionName = b.District.Trim(),
                CityName = b.City.Trim(),
                PostalZone = b.PostalCode.Trim(),
                CountryCode = string.IsNullOrWhiteSpace(b.CountryCode) ? "SA" : b.CountryCode.Trim(),
            },
            Lines = draft.Lines.Select(l => new LineInput
            {
                Name = l.Description.Trim(),
                Quantity = l.Quantity,
                UnitPrice = l.UnitPrice,
                TaxPercent = l.VatPercent,
                // A 0 % line is zero-rated; every other rate is the standard category.
                TaxCategory = l.VatPercent == 0m ? "Z" : "S",
            }).ToList(),
        };

        var doc = new InvoiceXmlBuilder(company).Build(input, draft.Uuid);
        if (!includeZatcaPlaceholders)
        {
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("inv", InvoiceXmlBuilder.NsInvoice);
            ns.AddNamespace("cac", InvoiceXmlBuilder.NsCac);
            foreach (XmlNode node in doc.SelectNodes("/inv:Invoice/cac:AdditionalDocumentReference | /inv:Invoice/cac:Signature", ns)!)
                node.ParentNode!.RemoveChild(node);
        }

        using var sw = new Utf8StringWriter();
        using (var xw = XmlWriter.Create(sw, new XmlWriterSettings { Indent = true, Encoding = new System.Text.UTF8Encoding(false) }))
            doc.Save(xw);
        return sw.ToString();
    }

    /// <summary>Lets the XML declaration say UTF-8, the encoding the file is saved in.</summary>
    private sealed class Utf8StringWriter : StringWriter
    {
        public override System.Text.Encoding Encoding => new System.Text.UTF8Encoding(false);
    }
}
