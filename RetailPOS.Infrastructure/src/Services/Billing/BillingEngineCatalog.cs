/*
 * Defines the bill designer's fixed catalogue as static read-only data, built once when the class
 * is first used. It holds columns with their kind, category, row levels, total and ledger flags
 * and captions in three languages. It also holds category captions, party and bill field labels,
 * {Key} placeholder tokens and the bill's own words. Shared level arrays feed the column list, and
 * C and F build the entries. ColumnByKey indexes the columns case-insensitively, and Dto() bundles
 * the lists for callers.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Infrastructure.Services.Billing;

/// <summary>
/// The bill designer's catalogue, keyed as the <see cref="BillingEngine"/> fills its rows:
/// columns, party and bill fields, placeholders and the bill's own words, in English, Arabic
/// and Urdu. Code order is display order.
/// </summary>
internal static class BillingCatalog
{
    /// <summary>
    /// Static initializers run in textual order, so these arrays must stay above Columns. If moved
    /// below, they would still be null when Columns is built, and [.. Doc, …] for the Date column
    /// would throw during type initialization. Doc is the level pair for document-level text
    /// columns, including the fuel and restaurant ones.
    /// </summary>
    private static readonly BillRowLevel[] Doc = [BillRowLevel.Lines, BillRowLevel.Documents];
    /// <summary>
    /// Acc adds SubAccounts to Doc and is used only by the four account columns.
    /// </summary>
    private static readonly BillRowLevel[] Acc = [BillRowLevel.Lines, BillRowLevel.Documents, BillRowLevel.SubAccounts];
    /// <summary>
    /// Prod pairs Lines with Products. The item descriptor columns and Rate use it.
    /// </summary>
    private static readonly BillRowLevel[] Prod = [BillRowLevel.Lines, BillRowLevel.Products];
    /// <summary>
    /// Line restricts a column to single lines. BatchNo, Expiry, DiscountPct and VatPct use it.
    /// </summary>
    private static readonly BillRowLevel[] Line = [BillRowLevel.Lines];
    /// <summary>
    /// Every lists all five levels. The six amount columns from Qty to Total use it, and all six
    /// pass true for total.
    /// </summary>
    private static readonly BillRowLevel[] Every = [BillRowLevel.Lines, BillRowLevel.Documents, BillRowLevel.Days, BillRowLevel.Products, BillRowLevel.SubAccounts];
    /// <summary>
    /// Counted leaves out Lines and Documents and is used only by the Documents count column.
    /// </summary>
    private static readonly BillRowLevel[] Counted = [BillRowLevel.Days, BillRowLevel.Products, BillRowLevel.SubAccounts];
    /// <summary>
    /// Paid leaves out Lines and Products. PaidAtSale and OnAccount use it.
    /// </summary>
    private static readonly BillRowLevel[] Paid = [BillRowLevel.Documents, BillRowLevel.Days, BillRowLevel.SubAccounts];

    /// <summary>
    /// Each entry gives key, kind, category, levels, a total flag and English, Arabic and Urdu
    /// captions. Where a final true is passed, it also sets the ledger flag: on Date, DocumentNo,
    /// PaymentMode, the two account identity columns, Qty and the four Ledger columns. Category
    /// names must equal the Categories keys exactly, since that dictionary uses the default
    /// case-sensitive comparer. Document columns are not contiguous: OrderBooker and DeliveredBy
    /// follow the amounts block, so grouping by category has to collect entries rather than rely on
    /// adjacency. Items and Guests use an inline Documents-only array. The Ledger columns pass an
    /// empty level array, and Balance is the only one of them not marked for totals.
    /// </summary>
    public static readonly IReadOnlyList<BillColumnDefDto> Columns =
    [
        C("Date", BillColumnKind.Date, "Document", [.. Doc, BillRowLevel.Days], false, "Date", "التاريخ", "تاریخ", true),
        C("DocumentNo", BillColumnKind.Text, "Document", Doc, false, "Invoice No", "رقم الفاتورة", "انوائس نمبر", true),
        C("PaymentMode", BillColumnKind.Text, "Document", Doc, false, "Payment", "طريقة الدفع", "ادائیگی", true),
        C("Warehouse", BillColumnKind.Text, "Document", Doc, false, "Warehouse", "المستودع", "گودام"),
        C("SalesPerson", BillColumnKind.Text, "Document", Doc, false, "Salesperson", "البائع", "سیلز مین"),
        C("Notes", BillColumnKind.Text, "Document", Doc, false, "Notes", "ملاحظات", "نوٹس"),
        C("SubAccountCode", BillColumnKind.Text, "Account", Acc, false, "Account Code", "رمز الحساب", "اکاؤنٹ کوڈ", true),
        C("SubAccount", BillColumnKind.Text, "Account", Acc, false, "Account", "الحساب", "اکاؤنٹ", true),
        C("City", BillColumnKind.Text, "Account", Acc, false, "City", "المدينة", "شہر"),
        C("Route", BillColumnKind.Text, "Account", Acc, false, "Route", "خط السير", "روٹ"),
        C("ProductCode", BillColumnKind.Text, "Product", Prod, false, "Item Code", "رمز الصنف", "آئٹم کوڈ"),
        C("Product", BillColumnKind.Text, "Product", Prod, false, "Item", "الصنف", "آئٹم"),
        C("ProductArabic", BillColumnKind.Text, "Product", Prod, false, "Item (Arabic)", "الصنف بالعربية", "آئٹم (عربی)"),
        C("ProductUrdu", BillColumnKind.Text, "Product", Prod, false, "Item (Urdu)", "الصنف بالأردية", "آئٹم (اردو)"),
        C("Category", BillColumnKind.Text, "Product", Prod, false, "Category", "الفئة", "زمرہ"),
        C("Unit", BillColumnKind.Text, "Product", Prod, false, "Unit", "الوحدة", "یونٹ"),
        C("BatchNo", BillColumnKind.Text, "Product", Line, false, "Batch", "التشغيلة", "بیچ"),
        C("Expiry", BillColumnKind.Date, "Product", Line, false, "Expiry", "الانتهاء", "میعاد"),
        C("Rate", BillColumnKind.Price, "Amounts", Prod, false, "Rate", "السعر", "ریٹ"),
        C("Qty", BillColumnKind.Quantity, "Amounts", Every, true, "Qty", "الكمية", "مقدار", true),
        C("Gross", BillColumnKind.Money, "Amounts", Every, true, "Gross", "الإجمالي", "مجموعی"),
        C("DiscountPct", BillColumnKind.Percent, "Amounts", Line, false, "Disc. %", "نسبة الخصم", "رعایت %"),
        C("Discount", BillColumnKind.Money, "Amounts", Every, true, "Discount", "الخصم", "رعایت"),
        C("Taxable", BillColumnKind.Money, "Amounts", Every, true, "Taxable", "الخاضع للضريبة", "قابل ٹیکس"),
        C("VatPct", BillColumnKind.Percent, "Amounts", Line, false, "VAT %", "نسبة الضريبة", "ٹیکس %"),
        C("Vat", BillColumnKind.Money, "Amounts", Every, true, "VAT", "الضريبة", "ٹیکس"),
        C("Total", BillColumnKind.Money, "Amounts", Every, true, "Amount", "المبلغ", "رقم"),
        C("Items", BillColumnKind.Integer, "Amounts", [BillRowLevel.Documents], true, "Items", "الأصناف", "آئٹمز"),
        C("Documents", BillColumnKind.Integer, "Amounts", Counted, true, "Invoices", "الفواتير", "انوائسز"),
        C("PaidAtSale", BillColumnKind.Money, "Amounts", Paid, true, "Paid", "المدفوع", "ادا شدہ"),
        C("OnAccount", BillColumnKind.Money, "Amounts", Paid, true, "On Account", "على الحساب", "ادھار"),
        C("OrderBooker", BillColumnKind.Text, "Document", Doc, false, "Order Booker", "مندوب الطلبات", "آرڈر بکر"),
        C("DeliveredBy", BillColumnKind.Text, "Document", Doc, false, "Delivered by", "سلمها", "ڈیلیور کنندہ"),
        C("DeliveryNo", BillColumnKind.Text, "Fuel", Doc, false, "Delivery No", "رقم التسليم", "ڈیلیوری نمبر"),
        C("TripNo", BillColumnKind.Text, "Fuel", Doc, false, "Trip No", "رقم الرحلة", "ٹرپ نمبر"),
        C("Tanker", BillColumnKind.Text, "Fuel", Doc, false, "Tanker", "الصهريج", "ٹینکر"),
        C("Driver", BillColumnKind.Text, "Fuel", Doc, false, "Driver", "السائق", "ڈرائیور"),
        C("CustomerPo", BillColumnKind.Text, "Fuel", Doc, false, "PO No", "رقم أمر الشراء", "پی او نمبر"),
        C("ReceivedBy", BillColumnKind.Text, "Fuel", Doc, false, "Received by", "المستلم", "وصول کنندہ"),
        C("MeterQty", BillColumnKind.Quantity, "Fuel", Doc, true, "Meter Qty", "كمية العداد", "میٹر مقدار"),
        C("Variance", BillColumnKind.Quantity, "Fuel", Doc, true, "Variance", "الفرق", "فرق"),
        C("VehicleReg", BillColumnKind.Text, "Fuel", Doc, false, "Vehicle", "المركبة", "گاڑی"),
        C("SlipNo", BillColumnKind.Text, "Fuel", Doc, false, "Slip No", "رقم القسيمة", "پرچی نمبر"),
        C("OrderNo", BillColumnKind.Text, "Restaurant", Doc, false, "Order No", "رقم الطلب", "آرڈر نمبر"),
        C("Table", BillColumnKind.Text, "Restaurant", Doc, false, "Table", "الطاولة", "میز"),
        C("OrderType", BillColumnKind.Text, "Restaurant", Doc, false, "Order Type", "نوع الطلب", "آرڈر کی قسم"),
        C("Guests", BillColumnKind.Integer, "Restaurant", [BillRowLevel.Documents], true, "Guests", "الضيوف", "مہمان"),
        C("Description", BillColumnKind.Text, "Ledger", [], false, "Description", "البيان", "تفصیل", true),
        C("Debit", BillColumnKind.Money, "Ledger", [], true, "Debit", "مدين", "ڈیبٹ", true),
        C("Credit", BillColumnKind.Money, "Ledger", [], true, "Credit", "دائن", "کریڈٹ", true),
        C("Balance", BillColumnKind.Money, "Ledger", [], false, "Balance", "الرصيد", "بیلنس", true),
    ];

    /// <summary>
    /// Built from Columns, so it must stay declared after it. Lookups ignore case, so "qty" finds
    /// Qty. ToDictionary throws on keys that differ only by case, so adding a second "date" column
    /// would make the whole type fail to initialise.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, BillColumnDefDto> ColumnByKey =
        Columns.ToDictionary(c => c.Key, StringComparer.OrdinalIgnoreCase);

    /// <summary>Captions of the column categories.</summary>
    public static readonly IReadOnlyDictionary<string, BillText> Categories = new Dictionary<string, BillText>
    {
        ["Document"] = new("Invoice", "الفاتورة", "انوائس"),
        ["Account"] = new("Account", "الحساب", "اکاؤنٹ"),
        ["Product"] = new("Item", "الصنف", "آئٹم"),
        ["Amounts"] = new("Amounts", "المبالغ", "رقوم"),
        ["Fuel"] = new("Fuel", "الوقود", "فیول"),
        ["Restaurant"] = new("Restaurant", "المطعم", "ریسٹورنٹ"),
        ["Ledger"] = new("Statement", "كشف الحساب", "گوشوارہ"),
    };

    /// <summary>
    /// Party keys are plain names such as Name or Vat. Some match column keys like City, but the
    /// two lists are separate collections.
    /// </summary>
    public static readonly IReadOnlyList<BillFieldDefDto> PartyFields =
    [
        F("Name", "Name", "الاسم", "نام"), F("Code", "Code", "الرمز", "کوڈ"), F("Phone", "Phone", "الهاتف", "فون"),
        F("Email", "Email", "البريد", "ای میل"), F("Address", "Address", "العنوان", "پتہ"), F("City", "City", "المدينة", "شہر"),
        F("Vat", "VAT No", "الرقم الضريبي", "ٹیکس نمبر"), F("Cr", "C.R.", "السجل التجاري", "رجسٹریشن"),
        F("NationalAddress", "National Address", "العنوان الوطني", "قومی پتہ"), F("HeadAccount", "Head Account", "الحساب الرئيسي", "ہیڈ اکاؤنٹ"),
        F("SubAccounts", "Accounts", "الحسابات", "اکاؤنٹس"), F("Group", "Group", "المجموعة", "گروپ"),
        F("CreditLimit", "Credit Limit", "حد الائتمان", "ادھار کی حد"),
    ];

    /// <summary>
    /// Inside this class the simple name BillFields means this field, not the static class of the
    /// same name brought in by the using directive. That class has to be written with its namespace
    /// here.
    /// </summary>
    public static readonly IReadOnlyList<BillFieldDefDto> BillFields =
    [
        F("BillNo", "Bill No", "رقم الكشف", "بل نمبر"), F("BillDate", "Bill Date", "تاريخ الكشف", "بل کی تاریخ"),
        F("Period", "Period", "الفترة", "مدت"), F("Month", "Month", "الشهر", "مہینہ"), F("DueDate", "Due Date", "تاريخ الاستحقاق", "آخری تاریخ"),
        F("Terms", "Terms", "مدة السداد", "شرائط"), F("Currency", "Currency", "العملة", "کرنسی"),
        F("Documents", "Invoices", "الفواتير", "انوائسز"), F("AmountDue", "Amount Due", "المبلغ المستحق", "واجب الادا رقم"),
    ];

    /// <summary>The {Key} tokens a header, footer or signature text may carry.</summary>
    public static readonly IReadOnlyList<BillFieldDefDto> Placeholders =
        new[] { "BillNo", "BillDate", "DueDate", "DueDays", "PeriodFrom", "PeriodTo", "Month", "CustomerName", "CustomerCode",
                "CustomerPhone", "CustomerVat", "HeadAccount", "Opening", "Charges", "Receipts", "Returns", "Closing", "AmountDue",
                "AmountInWords", "TotalQty", "Documents", "ShopName", "ShopPhone", "ShopVat", "Currency", "Today" }
            .Select(k => new BillFieldDefDto("{" + k + "}", new BillText(k, null, null))).ToList();

    /// <summary>The bill's own words; each is copied onto the bill under its key.</summary>
    public static readonly IReadOnlyDictionary<string, BillText> Words = new Dictionary<string, BillText>
    {
        ["Title"] = new("Statement of Account", "كشف حساب", "حساب کا گوشوارہ"),
        ["BillTo"] = new("Billed to", "فاتورة إلى", "بل بنام"),
        ["BillDetails"] = new("Bill details", "تفاصيل الكشف", "بل کی تفصیل"),
        ["Charges"] = new("Charges", "المبيعات", "فروخت"),
        ["Statement"] = new("Statement", "كشف الحساب", "گوشوارہ"),
        ["Receipts"] = new("Receipts", "المقبوضات", "وصولیاں"),
        ["Returns"] = new("Returns", "المرتجعات", "واپسی"),
        ["Products"] = new("Items", "الأصناف", "آئٹمز"),
        ["SubAccounts"] = new("Accounts", "الحسابات", "اکاؤنٹس"),
        ["Accounts"] = new("Accounts", "حسابات", "اکاؤنٹس"),
        ["VatSummary"] = new("VAT summary", "ملخص الضريبة", "ٹیکس خلاصہ"),
        ["Aging"] = new("Ageing", "أعمار الديون", "عمر رسیدگی"),
        ["AgeCurrent"] = new("0-30 days", "0-30 يوم", "0-30 دن"),
        ["Age31"] = new("31-60 days", "31-60 يوم", "31-60 دن"),
        ["Age61"] = new("61-90 days", "61-90 يوم", "61-90 دن"),
        ["Age90"] = new("Over 90 days", "أكثر من 90 يوم", "90 دن سے زیادہ"),
        ["No"] = new("#", "#", "#"),
        ["Total"] = new("Total", "الإجمالي", "کل"),
        ["Subtotal"] = new("Subtotal", "المجموع الفرعي", "ذیلی کل"),
        ["Week"] = new("Week", "أسبوع", "ہفتہ"),
        ["Days"] = new("days", "يوم", "دن"),
        ["Invoice"] = new("Invoice", "فاتورة", "انوائس"),
        ["Receipt"] = new("Receipt", "سند قبض", "رسید"),
        ["Return"] = new("Return", "مرتجع", "واپسی"),
        ["ReceiptNo"] = new("Receipt No", "رقم السند", "رسید نمبر"),
        ["ReturnNo"] = new("Return No", "رقم المرتجع", "واپسی نمبر"),
        ["Mode"] = new("Mode", "الطريقة", "طریقہ"),
        ["Reference"] = new("Reference", "المرجع", "حوالہ"),
        ["BroughtForward"] = new("Brought forward", "رصيد منقول", "سابقہ بیلنس"),
        ["Opening"] = new("Opening balance", "الرصيد الافتتاحي", "ابتدائی بیلنس"),
        ["ChargesPeriod"] = new("Charges this period", "مبيعات الفترة", "اس مدت کی فروخت"),
        ["PaidAtSale"] = new("Paid at sale", "المدفوع عند البيع", "فروخت پر ادا"),
        ["ReceiptsPeriod"] = new("Receipts this period", "مقبوضات الفترة", "اس مدت کی وصولیاں"),
        ["ReturnsPeriod"] = new("Returns this period", "مرتجعات الفترة", "اس مدت کی واپسی"),
        ["Closing"] = new("Closing balance", "الرصيد الختامي", "اختتامی بیلنس"),
        ["AmountDue"] = new("Amount due", "المبلغ المستحق", "واجب الادا رقم"),
        ["Summary"] = new("Summary", "الملخص", "خلاصہ"),
        ["InWords"] = new("Amount in words", "المبلغ بالحروف", "رقم الفاظ میں"),
        ["Terms"] = new("Payment terms", "شروط الدفع", "ادائیگی کی شرائط"),
        ["Bank"] = new("Bank details", "بيانات البنك", "بینک کی تفصیل"),
        ["Notes"] = new("Notes", "ملاحظات", "نوٹس"),
        ["NoItems"] = new("Nothing billed in this period", "لا شيء في هذه الفترة", "اس مدت میں کچھ نہیں"),
        ["NotTaxInvoice"] = new("This statement is not a tax invoice", "هذا الكشف ليس فاتورة ضريبية", "یہ گوشوارہ ٹیکس انوائس نہیں ہے"),
        ["Printed"] = new("Printed", "طبع في", "طباعت"),
        ["Page"] = new("Page", "صفحة", "صفحہ"),
        ["Of"] = new("of", "من", "از"),
        ["Paid"] = new("PAID", "مدفوع", "ادا شدہ"),
        ["Cancelled"] = new("CANCELLED", "ملغى", "منسوخ"),
    };

    /// <summary>
    /// Every column gets an empty collection as its fifth constructor argument, and ledger is false
    /// unless passed. For example, C("Qty", …, Every, true, "Qty", …, true) yields a column with
    /// both total and ledger set to true.
    /// </summary>
    private static BillColumnDefDto C(string key, BillColumnKind kind, string category, BillRowLevel[] levels, bool total,
        string en, string ar, string ur, bool ledger = false) =>
        new(key, kind, category, levels, [], total, new BillText(en, ar, ur), ledger);

    /// <summary>
    /// F wraps the three captions into one BillText under the given key.
    /// </summary>
    private static BillFieldDefDto F(string key, string en, string ar, string ur) => new(key, new BillText(en, ar, ur));

    /// <summary>
    /// Builds a new DTO on each call from the static members. Words is not part of it. The
    /// Placeholders entries carry the bare key as their English text, with null Arabic and Urdu.
    /// </summary>
    public static BillingCatalogDto Dto() => new(Columns, Categories, PartyFields, BillFields, Placeholders);
}
