using RetailPOS.Reporting.Templates;

namespace RetailPOS.Reporting.Designs;

/// <summary>
/// Document-type adaptation of a design — one shared layout for every document.
/// A sales-invoice layout reused for another document type gets that type's heading, fields,
/// columns and totals: a credit note references its original invoice, a delivery note carries no
/// prices, a statement shows ledger columns over a period.
/// </summary>
public static class DocumentDesigns
{
    public static bool IsStatement(string documentType) =>
        documentType is "CustomerStatement" or "SupplierStatement";

    public static InvoiceDesign StandardFor(string documentType) => AdaptTo(InvoiceDesign.Standard(), documentType);

    public static InvoiceDesign AdaptTo(InvoiceDesign design, string documentType)
    {
        // The design passed in is changed in place and returned, not copied.
        var d = design;
        // Heading: only when the design still carries the standard factory heading (a customised heading is kept as-is).
        if (d.Info.DocumentHeadingEn == "Invoice Details")
        {
            // Types with no entry, such as PurchaseInvoice, keep the current heading.
            var (en, ar) = documentType switch
            {
                "CreditNote" => ("Credit Note Details", "بيانات الإشعار"),
                "DeliveryNote" => ("Delivery Details", "بيانات التسليم"),
                "Quotation" => ("Quotation Details", "بيانات العرض"),
                "CustomerStatement" or "SupplierStatement" => ("Statement Details", "بيانات الكشف"),
                _ => (d.Info.DocumentHeadingEn, d.Info.DocumentHeadingAr),
            };
            d.Info.DocumentHeadingEn = en;
            d.Info.DocumentHeadingAr = ar;
        }

        switch (documentType)
        {
            case "CreditNote":
                // A credit note references the invoice it credits.
                if (d.Info.DocumentFields.All(c => c.Key != "OriginalInvoiceNo"))
                {
                    // If InvoiceNo is absent, FindIndex gives -1 and the field goes in at position
                    // 0.
                    var anchor = d.Info.DocumentFields.FindIndex(c => c.Key == "InvoiceNo");
                    // The All check above makes repeat calls leave a single OriginalInvoiceNo
                    // field.
                    d.Info.DocumentFields.Insert(anchor + 1, new InfoField { Key = "OriginalInvoiceNo" });
                }
                break;

            case "DeliveryNote":
                // Goods-only document — no prices/tax/qr.
                string[] deliveryKeys = ["No", "ItemCode", "Barcode", "ItemName", "Unit", "QtyNumber", "QtyDisplay"];
                // The filter keeps the design's own column order and settings for the allowed
                // keys.
                var columns = d.Items.Columns.Where(c => deliveryKeys.Contains(c.Key)).ToList();
                // A design may lack the description or quantity column — restore them.
                if (columns.All(c => c.Key != "ItemName"))
                    columns.Insert(Math.Min(1, columns.Count), new ItemColumn { Key = "ItemName", HeaderEn = "Item", HeaderAr = "الصنف", Width = 300, ArabicFont = true, CanGrow = true });
                if (columns.All(c => c.Key is not ("QtyDisplay" or "QtyNumber")))
                    columns.Add(new ItemColumn { Key = "QtyDisplay", HeaderEn = "Qty", HeaderAr = "الكمية", Width = 80, Align = ColumnAlign.Center });
                d.Items.Columns = columns;
                // Payment and reference details are price-related, so they are dropped with the
                // priced columns.
                d.Info.DocumentFields.RemoveAll(c => c.Key is "PaymentDisplay" or "ReferenceDisplay");
                // Hiding the totals band makes the QR and words flags moot here, but they are
                // cleared explicitly.
                d.Totals.Show = false;
                d.Totals.ShowQr = false;                 // no tax amounts → no QR
                d.Totals.AmountInWords = WordsLine.None; // goods-only doc carries no amounts to spell out
                if (d.Footer.Signatures.Count == 0) // a design may carry its own signature blocks
                    d.Footer.Signatures =
                    [
                        new SignatureSlot { En = "Delivered by", Ar = "المسلِّم" },
                        new SignatureSlot { En = "Received by", Ar = "المستلِم" },
                    ];
                break;

            case "CustomerStatement":
            case "SupplierStatement":
                // A statement is a party ledger over a period — not an invoice: ledger columns,
                // period in the header, no tax/invoice references.
                d.Items.Columns = StatementColumns();
                // Replaces the invoice fields outright; no invoice number or date carries over to
                // a statement.
                d.Info.DocumentFields = [new InfoField { Key = "PeriodFrom" }, new InfoField { Key = "PeriodTo" }, new InfoField { Key = "PrintedAt" }];
                d.Info.PartyFields.RemoveAll(c => c.Key is "PartyBuildingNo" or "PartyStreet"
                    or "PartyDistrict" or "PartyPostalCode" or "PartyAdditionalNo" or "PartyCountry");
                if (d.Info.PartyFields.All(c => c.Key != "PartyCode"))
                    d.Info.PartyFields.Insert(Math.Min(1, d.Info.PartyFields.Count), new InfoField { Key = "PartyCode" });
                // Statement totals come from the header values (opening, debit, credit, balance),
                // not the invoice rows.
                d.Totals.Rows.Clear();
                d.Totals.ShowQr = false;
                d.Totals.WordsBesideRows = false;
                d.Totals.AmountInWords = WordsLine.None;
                break;
        }
        return d;
    }

    /// <summary>A statement's columns — one per ledger figure. Debit/Credit are per-transaction;
    /// Balance is the running balance.</summary>
    public static List<ItemColumn> StatementColumns() =>
    [
        new() { Key = "EntryDate", HeaderEn = "Date", HeaderAr = "التاريخ", Width = 84, Align = ColumnAlign.Center },
        new() { Key = "Reference", HeaderEn = "Reference", HeaderAr = "المرجع", Width = 104 },
        new() { Key = "Description", HeaderEn = "Description", HeaderAr = "البيان", Width = 222, CanGrow = true },
        new() { Key = "Debit", HeaderEn = "Debit", HeaderAr = "مدين", Width = 90, Align = ColumnAlign.Right },
        new() { Key = "Credit", HeaderEn = "Credit", HeaderAr = "دائن", Width = 90, Align = ColumnAlign.Right },
        new() { Key = "Balance", HeaderEn = "Balance", HeaderAr = "الرصيد", Width = 100, Align = ColumnAlign.Right, Bold = true },
    ];

    /// <summary>Bilingual document heading for the standard invoice header band.</summary>
    public static (string En, string Ar) Title(string documentType) => documentType switch
    {
        "CreditNote" => ("Credit Note", "إشعار دائن"),
        "PurchaseInvoice" => ("Purchase Invoice", "فاتورة مشتريات"),
        "DeliveryNote" => ("Delivery Note", "إشعار تسليم"),
        "Quotation" => ("Quotation", "عرض سعر"),
        "CustomerStatement" or "SupplierStatement" => ("Account Statement", "كشف حساب"),
        _ => ("Tax Invoice", "فاتورة ضريبية"),
    };
}
