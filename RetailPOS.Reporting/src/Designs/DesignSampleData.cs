/*
 * Rewrites a sample invoice's header and lines in place so a design preview shows plausible
 * content for a given document type. Apply sets the title from DocumentDesigns.Title, then a
 * per-type branch adjusts labels, references, lines and totals. The statement branch rebuilds the
 * lines through the local Entry function, which shares the balance variable with Apply to produce
 * a running balance. The return value says whether the sample is treated as ZATCA-reported.
 */
using RetailPOS.Reporting.Templates;

namespace RetailPOS.Reporting.Designs;

/// <summary>
/// Turns sample invoice data into a sample of the given document type for design previews.
/// </summary>
internal static class DesignSampleData
{
    /// <summary>
    /// Adapts <paramref name="header"/> and <paramref name="lines"/> to <paramref name="documentType"/>.
    /// Returns true when the sample is a ZATCA-reported document (tax invoice or credit note).
    /// </summary>
    public static bool Apply(string documentType, A4InvoiceHeaderDto header, List<A4InvoiceLineDto> lines, string currency)
    {
        // Running balance for statement samples; Entry reads and updates it through the closure,
        // so it must be seeded before the first Entry call.
        var balance = 0m;

        (header.TitleEn, header.TitleAr) = DocumentDesigns.Title(documentType);

        switch (documentType)
        {
            case "CreditNote":
                (header.NumberLabelEn, header.NumberLabelAr) = ("Credit No.", "رقم الإشعار");
                header.InvoiceNo = "RET-000045";
                header.OriginalInvoiceNo = "INV-000123";
                header.OriginalInvoiceDate = "2026-10-13";
                header.RefundMode = "Cash";
                // Keeps only the first sample line; the list must hold at least one line, or
                // RemoveRange and lines[0] throw.
                lines.RemoveRange(1, lines.Count - 1);
                lines[0].Reason = "Customer request";
                (header.T1Value, header.T1Amount) = (Money(90m), 90m);
                (header.T2Value, header.T2Amount) = (Money(13.5m), 13.5m);
                (header.GrandValue, header.GrandAmount) = (Money(103.5m), 103.5m);
                (header.P1En, header.P1Ar, header.P1Value, header.P1Amount) = ("Refunded", "المسترد", Money(103.5m), 103.5m);
                header.ZatcaStatusLine = "Reported to ZATCA · ICV 43";
                return true;

            case "PurchaseInvoice":
                (header.PartyTitleEn, header.PartyTitleAr) = ("Supplier", "المورد");
                header.PartyName = "Sample Wholesale Co.";
                header.ReferenceDisplay = "";
                header.ZatcaStatusLine = "";
                return false;

            case "DeliveryNote":
            case "Quotation":
                header.ZatcaStatusLine = "";
                return false;

            case "CustomerStatement":
            case "SupplierStatement":
                // Both statement types share one branch; only the party title, and for suppliers
                // the party name, differ.
                if (documentType == "SupplierStatement")
                {
                    (header.PartyTitleEn, header.PartyTitleAr) = ("Supplier", "المورد");
                    header.PartyName = "Sample Wholesale Co.";
                }
                else
                {
                    (header.PartyTitleEn, header.PartyTitleAr) = ("Customer", "العميل");
                }
                header.InvoiceNo = "";
                header.PeriodFrom = "2026-10-01";
                header.PeriodTo = "2026-10-13";
                header.ZatcaStatusLine = "";
                lines.Clear();
                // Trace from an opening balance of 1250: +845 = 2095, −1000 = 1095, +310.5 =
                // 1405.5, −45 = 1360.5, which becomes the grand balance. Debits 845 + 310.5 =
                // 1155.5 and credits 1000 + 45 = 1045 match the T2 and T3 rows.
                balance = 1250m;
                Entry("2026-10-02", "INV-000118", "Sales invoice (Credit)", 845m, 0m);
                Entry("2026-10-05", "CRV-2610-0007", "Payment (Cash)", 0m, 1000m);
                Entry("2026-10-09", "INV-000121", "Sales invoice (Credit)", 310.5m, 0m);
                Entry("2026-10-11", "RET-000044", "Return credited to account", 0m, 45m);
                (header.T1En, header.T1Ar, header.T1Value, header.T1Amount) = ("Opening", "الرصيد الافتتاحي", Money(1250m), 1250m);
                (header.T2En, header.T2Ar, header.T2Value, header.T2Amount) = ("Total debit", "إجمالي المدين", Money(1155.5m), 1155.5m);
                (header.T3En, header.T3Ar, header.T3Value, header.T3Amount) = ("Total credit", "إجمالي الدائن", Money(1045m), 1045m);
                (header.GrandEn, header.GrandAr, header.GrandValue, header.GrandAmount) = ("Balance", "الرصيد الختامي", Money(balance), balance);
                header.P1En = "";
                header.P1Ar = "";
                header.P1Value = "";
                header.P1Amount = null;
                return false;

            // Any other type, the tax invoice included, keeps the sample as it is apart from the
            // title and counts as reported.
            default:
                return true;
        }

        // Formats with two decimals and group separators under the current culture, so 1250
        // becomes "SAR 1,250.00" under en-US.
        string Money(decimal value) => $"{currency} {value:N2}";

        void Entry(string date, string reference, string description, decimal debit, decimal credit)
        {
            // The balance is updated before the row is built, so each row's Balance is the total
            // after that entry; zero amounts print as empty cells.
            balance += debit - credit;
            lines.Add(new A4InvoiceLineDto
            {
                EntryDate = date,
                Reference = reference,
                Description = description,
                Debit = debit == 0m ? "" : debit.ToString("N2"),
                Credit = credit == 0m ? "" : credit.ToString("N2"),
                Balance = balance.ToString("N2"),
            });
        }
    }
}
