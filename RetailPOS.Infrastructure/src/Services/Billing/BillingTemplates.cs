/*
 * Builds the fixed, in-memory catalogue of customer-bill templates. Each entry is assembled from
 * the inside out: Cols turns column keys into BillColumn objects, Def wraps them in a
 * BillingDefinition with the row level and default signature lines and then applies an optional
 * tweak, and T stamps the English name onto that definition and pairs it with names and
 * descriptions in English, Arabic and Urdu plus the system types it targets. All() builds every
 * object anew on each call, so a caller that edits a returned definition does not change what the
 * next caller gets.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Infrastructure.Services.Billing;

/// <summary>
/// The catalogue of ready-made customer-bill templates.
///
/// A template is just a starting point: it names the rows it is about, the columns it shows and the
/// options it switches on.
///
/// A template with no system types applies everywhere; the others name the system types they are
/// meant for, so a fuel station does not wade past grocery items to find its own report.
/// </summary>
internal static class BillingTemplates
{
    /// <summary>
    /// Each key becomes a BillColumn with only Key set, in the order given; duplicate keys are not
    /// filtered and an empty array gives an empty column list.
    /// </summary>
    private static BillColumn[] Cols(params string[] keys) =>
        keys.Select(k => new BillColumn { Key = k }).ToArray();

    /// <summary>
    /// Builds a template's definition with defaults first and the optional tweak last. The tweak
    /// can therefore override any default, including the signature lines.
    /// </summary>
    private static BillingDefinition Def(string id, BillRowLevel rows, string[] columns,
        Action<BillingDefinition>? tweak = null)
    {
        // Columns is copied into a new List, so a tweak can add or remove columns without touching
        // the array literal passed in.
        var d = new BillingDefinition
        {
            TemplateId = id,
            Rows = rows,
            Columns = Cols(columns).ToList(),
            // every template is signed by both sides, so the standard signature lines are the
            // default
            Signatures = new List<string> { "Prepared by", "Received by" }
        };
        // A null tweak leaves the defaults as they are, which is how the plain templates such as
        // "products" and "pharmacy" are built.
        tweak?.Invoke(d);
        // The same instance is returned and later handed to T, which mutates it once more.
        return d;
    }

    /// <summary>
    /// The id given here becomes the DTO's id, while Def's id became TemplateId. Every entry passes
    /// the same string to both, and a new entry should keep them equal.
    /// </summary>
    private static BillingTemplateDto T(string id, string en, string ar, string ur,
        string descEn, string descAr, string descUr, string[] types, BillingDefinition d)
    {
        // Overwrites Name after the tweak has already run inside Def, so a Name set in a tweak
        // would be replaced by the English display name.
        d.Name = en;
        // The types array is passed on as given; Array.Empty marks a template for every system
        // type.
        return new BillingTemplateDto(id, new BillText(en, ar, ur), new BillText(descEn, descAr, descUr),
            types, d);
    }

    /// <summary>
    /// Returns a new array of thirteen templates on every call. The arrays are typed as
    /// IReadOnlyList, so callers cannot add to or remove from the catalogue through the result.
    /// </summary>
    public static IReadOnlyList<BillingTemplateDto> All()
    {
        // Entries are listed in three groups: the general bills, then fuel-station bills, then
        // distribution, corporate and pharmacy bills.
        return new[]
        {
            // ---- The general bill -------------------------------------------------------------
            T("standard", "Monthly bill - itemised", "فاتورة شهرية مفصلة", "ماہانہ بل - تفصیلی",
                "Every item sold in the period, then receipts and the balance.",
                "كل صنف مباع في الفترة ثم المقبوضات والرصيد.",
                "مدت میں فروخت ہونے والا ہر آئٹم، پھر وصولیاں اور بیلنس۔", Array.Empty<string>(),
                Def("standard", BillRowLevel.Lines,
                    new[] { "Date", "DocumentNo", "Product", "Qty", "Rate", "Total" })),

            T("invoices", "Invoice summary bill", "كشف ملخص الفواتير", "انوائس خلاصہ بل",
                "One row per invoice with VAT, what was paid and what is on account.",
                "سطر لكل فاتورة مع الضريبة والمدفوع والمتبقي.",
                "ہر انوائس کی ایک لائن، ٹیکس، ادا شدہ اور ادھار کے ساتھ۔", Array.Empty<string>(),
                Def("invoices", BillRowLevel.Documents,
                    new[] { "Date", "DocumentNo", "Items", "Taxable", "Vat", "Total", "PaidAtSale", "OnAccount" })),

            T("statement", "Statement of account", "كشف حساب", "حساب کا گوشوارہ",
                "Invoices, receipts and returns in date order with a running balance.",
                "الفواتير والمقبوضات والمرتجعات بالتاريخ مع الرصيد الجاري.",
                "انوائسز، وصولیاں اور واپسی تاریخ وار، چلتے بیلنس کے ساتھ۔", Array.Empty<string>(),
                Def("statement", BillRowLevel.Documents,
                    new[] { "Date", "DocumentNo", "Description", "Debit", "Credit", "Balance" },
                    d =>
                    {
                        // The ledger layout pairs with the Debit, Credit and Balance columns to
                        // give the running balance that the description promises.
                        d.Layout = BillLayout.Ledger;
                        // The description says receipts appear as rows in the ledger itself, so
                        // the separate receipts section is switched off.
                        d.ShowReceipts = false;
                        // Returns likewise appear among the dated rows, which is why the separate
                        // returns section is off.
                        d.ShowReturns = false;
                        // Aging is switched on only by this template among the thirteen.
                        d.ShowAging = true;
                    })),

            T("products", "Item summary bill", "كشف ملخص الأصناف", "آئٹم خلاصہ بل",
                "One row per item: total quantity, average rate and amount.",
                "سطر لكل صنف: إجمالي الكمية ومتوسط السعر والمبلغ.",
                "ہر آئٹم کی ایک لائن: کل مقدار، اوسط ریٹ اور رقم۔", Array.Empty<string>(),
                Def("products", BillRowLevel.Products,
                    new[] { "ProductCode", "Product", "Unit", "Qty", "Rate", "Total" })),

            T("headoffice", "Head office consolidated bill", "كشف موحد للمركز الرئيسي",
                "ہیڈ آفس مجموعی بل",
                "For a head account: one row per branch / station, then the detail of each.",
                "للحساب الرئيسي: سطر لكل فرع أو محطة.", "ہیڈ اکاؤنٹ کے لیے: ہر برانچ / اسٹیشن کی ایک لائن۔",
                Array.Empty<string>(),
                Def("headoffice", BillRowLevel.SubAccounts,
                    new[] { "SubAccountCode", "SubAccount", "Documents", "Qty", "Total", "PaidAtSale", "OnAccount" },
                    d =>
                    {
                        d.ShowSubAccountSummary = false;   // the row IS the summary
                        // Adds SubAccounts to the party block, fitting a bill addressed to a head
                        // account whose rows are its branches or stations.
                        d.PartyFields = new List<string> { "Name", "Code", "Phone", "Address", "Vat", "SubAccounts" };
                    })),

            T("vat", "Tax statement (VAT detail)", "كشف ضريبي مفصل", "ٹیکس گوشوارہ",
                "Taxable amount and VAT for every line, with a VAT summary - English and Arabic.",
                "المبلغ الخاضع والضريبة لكل سطر مع ملخص الضريبة بالعربية والإنجليزية.",
                "ہر لائن کی قابل ٹیکس رقم اور ٹیکس، خلاصے کے ساتھ۔", Array.Empty<string>(),
                Def("vat", BillRowLevel.Lines,
                    new[] { "Date", "DocumentNo", "Product", "Qty", "Taxable", "VatPct", "Vat", "Total" },
                    d =>
                    {
                        // The VAT summary gives the per-line Taxable and Vat figures a closing
                        // total section.
                        d.ShowVatSummary = true;
                        // Makes this template's page bilingual, English and Arabic, which matches
                        // its description.
                        d.Page.Language = BillLanguage.EnglishArabic;
                        // The party block carries tax identity fields (Vat, Cr, NationalAddress)
                        // in place of phone and address.
                        d.PartyFields = new List<string> { "Name", "Code", "Vat", "Cr", "NationalAddress" };
                    })),

            T("weekly", "Weekly totals bill", "كشف المجاميع الأسبوعية", "ہفتہ وار مجموعی بل",
                "One row per day, grouped by week with weekly subtotals.",
                "سطر لكل يوم مجمعة أسبوعياً.", "ہر دن کی ایک لائن، ہفتہ وار ذیلی کل کے ساتھ۔", Array.Empty<string>(),
                Def("weekly", BillRowLevel.Days,
                    new[] { "Date", "Documents", "Qty", "Total", "PaidAtSale", "OnAccount" },
                    d => d.GroupBy = BillGroupBy.Week)),

            // ---- Fuel stations ----------------------------------------------------------------
            T("fuelstation", "Fuel station monthly bill", "فاتورة شهرية لمحطة الوقود",
                "فیول اسٹیشن ماہانہ بل",
                "Every delivery: delivery and PO numbers, tanker, litres, rate and amount, with an item summary.",
                "كل تسليم: رقم التسليم وأمر الشراء والصهريج واللترات والسعر.",
                "ہر ڈیلیوری: ڈیلیوری اور پی او نمبر، ٹینکر، لیٹر، ریٹ اور رقم۔", new[] { "FuelDistribution" },
                Def("fuelstation", BillRowLevel.Lines,
                    new[] { "Date", "DeliveryNo", "CustomerPo", "VehicleReg", "Product", "Qty", "Rate", "Total" },
                    d =>
                    {
                        // Per the description, the item summary follows the delivery lines and
                        // totals litres and amount per product.
                        d.ShowProductSummary = true;
                        // Only fuelstation and fleet set their own titles, and each gives an
                        // English and an Arabic title but no Urdu one.
                        d.Title = "Monthly Fuel Bill";
                        // The Arabic title is set alongside the English one.
                        d.TitleAr = "فاتورة الوقود الشهرية";
                    })),

            T("fuelmeter", "Fuel bill with meter readings", "فاتورة وقود مع قراءات العداد",
                "میٹر ریڈنگ کے ساتھ فیول بل",
                "Delivered litres against the station's meter, variance, driver and who received it.",
                "اللترات المسلمة مقابل عداد المحطة والفرق والسائق والمستلم.",
                "ڈیلیور شدہ لیٹر بمقابلہ میٹر، فرق، ڈرائیور اور وصول کنندہ۔", new[] { "FuelDistribution" },
                Def("fuelmeter", BillRowLevel.Lines,
                    new[] { "Date", "DeliveryNo", "Tanker", "Driver", "Product", "Qty", "MeterQty",
                            "Variance", "Rate", "Total", "ReceivedBy" },
                    d =>
                    {
                        // A landscape page gives room for eleven columns, the most of any template
                        // here. This is the only template that changes orientation.
                        d.Page.Orientation = BillOrientation.Landscape;
                        // As with fuelstation, the lines are followed by an item summary.
                        d.ShowProductSummary = true;
                    })),

            T("fleet", "Fleet bill by vehicle", "فاتورة الأسطول حسب المركبة", "گاڑی وار فلیٹ بل",
                "Credit-slip fill-ups grouped by vehicle with subtotals.",
                "تعبئات القسائم مجمعة حسب المركبة.", "کریڈٹ سلپ فِل اپس گاڑی وار، ذیلی کل کے ساتھ۔",
                new[] { "PetrolPump" },
                Def("fleet", BillRowLevel.Lines,
                    new[] { "Date", "SlipNo", "VehicleReg", "Product", "Qty", "Rate", "Total" },
                    d =>
                    {
                        // Grouping by vehicle puts each vehicle's slips together with a subtotal,
                        // which the description promises.
                        d.GroupBy = BillGroupBy.Vehicle;
                        // The product summary adds totals across all vehicles by fuel product.
                        d.ShowProductSummary = true;
                        // Sets a custom English title for the fleet bill.
                        d.Title = "Fleet Fuel Bill";
                        // Sets the matching Arabic title for the fleet bill.
                        d.TitleAr = "فاتورة وقود الأسطول";
                    })),

            // ---- Distribution / corporate / pharmacy ------------------------------------------
            T("distributor", "Distributor shop bill", "كشف حساب المحل للموزع",
                "ڈسٹری بیوٹر دکان بل",
                "Every delivered invoice with order booker and delivery man, paid and on account.",
                "كل فاتورة مسلمة مع المندوب والموصل والمدفوع والمتبقي.",
                "ہر ڈیلیور شدہ انوائس، آرڈر بکر اور ڈیلیوری مین کے ساتھ۔", new[] { "Distribution" },
                Def("distributor", BillRowLevel.Documents,
                    new[] { "Date", "DocumentNo", "OrderBooker", "DeliveredBy", "Items", "Total", "PaidAtSale", "OnAccount" })),

            T("corporate", "Corporate dining bill", "فاتورة حساب الشركات للمطعم",
                "کارپوریٹ ڈائننگ بل",
                "Every order a company's staff ate on account: order, table, guests and amount.",
                "كل طلب على حساب الشركة: الطلب والطاولة والضيوف والمبلغ.",
                "کمپنی کے کھاتے پر ہر آرڈر: آرڈر، میز، مہمان اور رقم۔", new[] { "Restaurant" },
                Def("corporate", BillRowLevel.Documents,
                    new[] { "Date", "OrderNo", "OrderType", "Table", "Guests", "Total", "OnAccount" })),

            T("pharmacy", "Institution pharmacy bill", "فاتورة صيدلية للمؤسسات",
                "ادارہ جاتی فارمیسی بل",
                "Medicines supplied to a clinic / hospital with batch and expiry.",
                "الأدوية الموردة لعيادة أو مستشفى مع التشغيلة والانتهاء.",
                "کلینک / ہسپتال کو دی گئی ادویات، بیچ اور میعاد کے ساتھ۔", new[] { "Pharmacy" },
                Def("pharmacy", BillRowLevel.Lines,
                    new[] { "Date", "DocumentNo", "Product", "BatchNo", "Expiry", "Qty", "Rate", "Total" }))
        };
    }
}
