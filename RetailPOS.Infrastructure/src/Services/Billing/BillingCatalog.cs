/*
 * Holds the fixed English, Arabic and Urdu definitions that bill printing draws on: bill columns,
 * sub-total captions, party and bill fields, placeholder tokens and interface words. Each entry in
 * Columns is built by the C helper from a key, a kind, a category string, a shared row-level
 * array, a shared article-type array, a total flag and three texts. Many column category strings,
 * such as "Cash" on Rate1 or "Qty" on Item_Qty, are also keys in Categories, which holds the
 * caption text for that string. Static field initialisers run in the order they are written. The
 * private arrays must therefore stay above Columns, and ColumnByKey must stay below it. Otherwise
 * the entries would capture null arrays, and ToDictionary would throw on a null list.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Enums;
using BillFieldKeys = RetailPOS.Application.DTOs.BillFields;

namespace RetailPOS.Infrastructure.Services.Billing;

/// <summary>
/// The print-library registry: bill columns, sub-total captions, field definitions,
/// placeholders and UI words in English, Arabic and Urdu. Code order is display order.
/// </summary>
internal static class BillingCatalog
{
    /// <summary>
    /// These level and type arrays are single instances shared by many entries. Changing one
    /// array's contents changes every column that uses it.
    /// </summary>
    private static readonly BillRowLevel[] L = [BillRowLevel.Line];
    /// <summary>
    /// Thirteen entries share this set. They are the three vehicle columns (PlateNo, ReceivedBy and
    /// DeliveredBy), the scheme columns, Item_Unit, the tax invoice code and date,
    /// Item_Rate_Change_By, Tax_Percentage and Item_Tax_Amount. Three of them have the total flag
    /// set: Scheme_Quantity, Scheme_Amount and Item_Tax_Amount. Before editing this array, check
    /// every one of these columns. To move a single column to other levels, point its entry at a
    /// different set.
    /// </summary>
    private static readonly BillRowLevel[] LD = [BillRowLevel.Line, BillRowLevel.Description];
    /// <summary>
    /// Twenty entries use this set, more than any other set except None. They are the four pump and
    /// pumpman name and code columns, and the three meter reading columns of kind Reading under the
    /// "Readings" category. They also include eleven rate columns of kind Allowance, all with the
    /// total flag set, and the two restaurant columns Item_Weight and Printer_Code. Of the eleven
    /// rate columns, nine are typed Fuel and two, PumpCashRate and PumpCreditRate, are typed Pump.
    /// </summary>
    private static readonly BillRowLevel[] LDY = [BillRowLevel.Line, BillRowLevel.Description, BillRowLevel.Last];
    /// <summary>
    /// Only Nozzle_Name and Nozzle_Code use this set, and both are typed Pump. They are the only
    /// Pump columns with the Line level that are not on LDY. So unlike Pump_Name or Pump_Code, a
    /// nozzle column carries the Print level but not Description or Last.
    /// </summary>
    private static readonly BillRowLevel[] LP = [BillRowLevel.Line, BillRowLevel.Print];
    /// <summary>
    /// Only Item_Rate_Change_Time uses this set. Its neighbour Item_Rate_Change_By uses LD, so the
    /// two rate-change columns differ in one way: the time column also carries the Summary level.
    /// </summary>
    private static readonly BillRowLevel[] LDS = [BillRowLevel.Line, BillRowLevel.Description, BillRowLevel.Summary];
    /// <summary>
    /// Only Item_Cost_Aggregate and Item_Qty_Aggregate use this set. Both are of kind Sum and have
    /// the total flag set. Apart from None, this is the only set given to entries that leaves out
    /// the Line level. Their category strings, "" and "Qty", are both keys in Categories. They map
    /// to the "☞Sub-Total" and "Item Qty. Summary ." captions.
    /// </summary>
    private static readonly BillRowLevel[] DYS = [BillRowLevel.Description, BillRowLevel.Last, BillRowLevel.Summary];
    private static readonly BillRowLevel[] YPS = [BillRowLevel.Last, BillRowLevel.Print, BillRowLevel.Summary];
    /// <summary>
    /// Every smaller set in this group keeps its levels in the same relative order as this array:
    /// Line, Description, Last, Print, Summary. Header is not among them; only None holds it. A new
    /// set written in this same order lines up with the existing ones when they are compared by
    /// eye.
    /// </summary>
    private static readonly BillRowLevel[] All = [BillRowLevel.Line, BillRowLevel.Description, BillRowLevel.Last, BillRowLevel.Print, BillRowLevel.Summary];
    /// <summary>
    /// Entries with this set carry the Header level only.
    /// </summary>
    private static readonly BillRowLevel[] None = [BillRowLevel.Header];
    /// <summary>
    /// The empty type list, used where a column names no article type.
    /// </summary>
    private static readonly string[] Any = [];
    /// <summary>
    /// nameof produces the enum member's name as a compile-time string. This array therefore holds
    /// the text "Fuel", and renaming ArticleType.Fuel changes that text with no error here. Its
    /// users are the nine Fuel-typed Allowance rate columns, FuelCode, Bill_TankCode and
    /// Bill_IsDochetPrinted. They also include the Total-kind fuel entries from FuelQty1 through
    /// FuelCreditAmount, and the two tank totals, Bill_TotalTankCashAmount and
    /// Bill_TotalTankCreditAmount.
    /// </summary>
    private static readonly string[] Fuel = [nameof(ArticleType.Fuel)];
    /// <summary>
    /// Holds the text "Pump". It is used by the pump, pumpman and nozzle columns, the three meter
    /// readings, PumpCashRate, PumpCreditRate and PumpAmount. Every type array in this group has at
    /// most one element, and no entry names two types. A column meant for both fuel and pump
    /// articles would need a new array listing both names.
    /// </summary>
    private static readonly string[] Pump = [nameof(ArticleType.Pump)];
    /// <summary>
    /// Holds the text "Vehicles". It is used by PlateNo, ReceivedBy and DeliveredBy, all on LD, and
    /// by VehiclesQty, a Total entry with only the Header level.
    /// </summary>
    private static readonly string[] Vehicles = [nameof(ArticleType.Vehicles)];
    /// <summary>
    /// nameof takes the enum member's name, not this field's, so the array holds "Distribution".
    /// DistributionQty, a Total entry under the "Ds" category with only the Header level, is its
    /// only user.
    /// </summary>
    private static readonly string[] Dist = [nameof(ArticleType.Distribution)];
    /// <summary>
    /// Holds "Restaurant", the enum member's name. Item_Weight and Printer_Code use it on LDY, and
    /// RestaurantAmount and RestaurantAmountTax use it as Col entries with only the Header level.
    /// </summary>
    private static readonly string[] Rest = [nameof(ArticleType.Restaurant)];
    /// <summary>
    /// Holds "Pharma", the enum member's name. Its three users, PharmaItemCount, PHPopupCount and
    /// PharmaAmount, are all Total entries under the "PH" category with only the Header level.
    /// </summary>
    private static readonly string[] Pharm = [nameof(ArticleType.Pharma)];

    /// <summary>
    /// The order of entries here is the order in which they are displayed. Keys must stay unique
    /// because ColumnByKey is built from this list.
    /// </summary>
    public static readonly IReadOnlyList<BillColumnDefDto> Columns =
    [
        C("Item_Code", BillColumnKind.Column, "", L, Any, false, "Item Code", "رقم القطعة", "آئٹم کوڈ"),
        C("Alia_Code", BillColumnKind.Column, "", L, Any, false, "Alias Code", "الرقم المرادف", "متبادل کوڈ"),
        C("Barcode", BillColumnKind.Column, "", L, Any, false, "Barcode", "رمز الصنف", "بارکوڈ"),
        C("Item_Name", BillColumnKind.Column, "", L, Any, false, "Item Name", "اسم الصنف", "آئٹم کا نام"),
        C("Item_Rate", BillColumnKind.Column, "", L, Any, false, "Item Rate", "سعر الصنف", "آئٹم کی قیمت"),
        C("Item_Cost", BillColumnKind.Column, "", L, Any, false, "Unit Price", "سعر الوحدة", "یونٹ پرائس"),
        C("Item_Qty", BillColumnKind.Qty, "Qty", L, Any, true, "Item Qty", "كمية الصنف", "آئٹم مقدار"),
        C("ItemDetail", BillColumnKind.Column, "", L, Any, false, "Item Details", "تفاصيل الصنف", "آئٹم کی تفصیل"),
        C("ItemCard1", BillColumnKind.Column, "", L, Any, false, "Item Card 1", "بطاقة الصنف1", "آئٹم کارڈ 1"),
        C("ItemCard2", BillColumnKind.Column, "", L, Any, false, "Item Card 2", "بطاقة الصنف2", "آئٹم کارڈ 2"),
        C("Category1", BillColumnKind.Column, "", L, Any, false, "Category 1", "فئة الصنف1", "زمرہ 1"),
        C("Category2", BillColumnKind.Column, "", L, Any, false, "Category 2", "فئة الصنف2", "زمرہ 2"),

        C("BillDate", BillColumnKind.Day, "Date", None, Any, false, "Date", "تأريخ", "تاریخ"),
        C("BillDay", BillColumnKind.Day, "Date", None, Any, false, "Day", "اليوم", "دن"),
        C("BillTime", BillColumnKind.Col, "", None, Any, false, "Time", "الوقت", "وقت"),
        C("DayTime", BillColumnKind.Daytime, "Date", None, Any, false, "Day/Time", "اليوم والوقت", "دن/وقت"),

        C("Pump_Name", BillColumnKind.Column, "", LDY, Pump, false, "Pump", "اسم المضخة", "پمپ کا نام"),
        C("Pump_Code", BillColumnKind.Column, "", LDY, Pump, false, "Pump Code", "رقم المضخة", "پمپ کوڈ"),
        C("Pumper_Name", BillColumnKind.Column, "", LDY, Pump, false, "Pumpman", "اسم الصرّاف", "پمپ مین"),
        C("Pumper_Code", BillColumnKind.Column, "", LDY, Pump, false, "Pumpman Code", "رقم الصرّاف", "پمپ مین کا کوڈ"),
        C("Nozzle_Name", BillColumnKind.Column, "", LP, Pump, false, "Nozzle", "اسم الخرطوم", "نوزل کا نام"),
        C("Nozzle_Code", BillColumnKind.Column, "", LP, Pump, false, "Nozzle Code", "رقم الخرطوم", "نوزل کا کوڈ"),
        C("InitialReading", BillColumnKind.Reading, "Readings", LDY, Pump, false, "Starting Meter", "المؤشر الابتدائي", "ابتدائی میٹر ریڈنگ"),
        C("FinalReading", BillColumnKind.Reading, "Readings", LDY, Pump, false, "Ending Meter", "المؤشر النهائي", "آخری میٹر ریڈنگ"),
        C("TotalMeter", BillColumnKind.Reading, "Readings", LDY, Pump, false, "Metre", "قراءة المتر", "میٹر ریڈنگ"),
        C("Rate1", BillColumnKind.Allowance, "Cash", LDY, Fuel, true, "Cash Rate", "سعر نقدي", "نقد ریٹ"),
        C("Rate2", BillColumnKind.Allowance, "Credit Card", LDY, Fuel, true, "Credit Rate", "سعر شبكة", "کریڈٹ ریٹ"),
        C("Rate3", BillColumnKind.Allowance, "Credit", LDY, Fuel, true, "Debit Rate", "سعر آجل", "ادھار ریٹ"),
        C("FuelCashRate", BillColumnKind.Allowance, "Tank Cash", LDY, Fuel, true, "Volume Rate", "سعر كميات", "جم ریٹ"),
        C("FuelCreditRate", BillColumnKind.Allowance, "Tank Credit", LDY, Fuel, true, "Fuelstn. Rate", "سعر المحطة", "فول اسٹیشن ریٹ"),
        C("HabraCashRate", BillColumnKind.Allowance, "Tank Cash", LDY, Fuel, true, "Interests Rate", "سعر الحبراء", "حبراء ریٹ"),
        C("HabraCreditRate", BillColumnKind.Allowance, "Tank Credit", LDY, Fuel, true, "Intverst Rate", "سعر حبراء آجل", "ادھار حبراء ریٹ"),
        C("TankCashRate", BillColumnKind.Allowance, "Tank Cash", LDY, Fuel, true, "Cash Rate", "سعر صهريج نقدي", "ٹینکر نقد ریٹ"),
        C("TankCreditRate", BillColumnKind.Allowance, "Tank Credit", LDY, Fuel, true, "Credit Rate", "سعر صهريج شبكة", "ٹینکر کریڈٹ ریٹ"),
        C("PumpCashRate", BillColumnKind.Allowance, "Pump Cash", LDY, Pump, true, "Pump Cash", "سعر المضخة نقدي", "پمپ نقد ریٹ"),
        C("PumpCreditRate", BillColumnKind.Allowance, "Pump Credit", LDY, Pump, true, "Pump Credit", "سعر المضخة شبكة", "پمپ کریڈٹ ریٹ"),

        C("PlateNo", BillColumnKind.Column, "", LD, Vehicles, false, "Plate No", "رقم اللوحة", "گاڑی نمبر"),
        C("ReceivedBy", BillColumnKind.Column, "", LD, Vehicles, false, "Received by", "السائق المُتسلم", "وصول کرنے والا"),
        C("DeliveredBy", BillColumnKind.Column, "", LD, Vehicles, false, "Delivered by/B/L", "مندوب/تسليم", "ڈلیوری/بل"),
        C("Item_Discount_Amount", BillColumnKind.Discount, "डस्काउंट", L, Any, true, "Disc. Amt.", "مبلغ التخفيض", "ڈسکاؤنٹ رقم"),
        C("Item_Net_Rate", BillColumnKind.Column, "", L, Any, false, "Net Rate/Item", "صافي الصنف", "صافي آئٹم"),
        C("Scheme_Quantity", BillColumnKind.Qty, "Qty", LD, Any, true, "Scheme Qty.", "كمية العرض", "اسکیم مقدار"),
        C("SchemeDetail", BillColumnKind.Column, "", LD, Any, false, "Scheme Detail", "تفاصيل العرض", "اسکیم کی تفصیل"),
        C("Scheme_Amount", BillColumnKind.Discount, "Scheme Amount", LD, Any, true, "Scheme Amt.", "قيمة العرض", "اسکیم رقم"),
        C("Item_Weight", BillColumnKind.Column, "", LDY, Rest, false, "Qty/Wt/Size", "الوزن/المقاس", "تعداد/وزن/سائز"),
        C("Item_Scheme_Type", BillColumnKind.Column, "", LD, Any, false, "Scheme Type", "نوع العرض", "اسکیم کی قسم"),
        C("Printer_Code", BillColumnKind.Column, "", LDY, Rest, false, "Printer Code", "رقم معرف الطابعة", "پرنٹر کوڈ"),
        C("Item_Unit", BillColumnKind.Column, "", LD, Any, false, "Item_Unit", "وحدة الصنف", "یونٹ"),
        C("Tax_Invoice_Code", BillColumnKind.Column, "", LD, Any, false, "Tax Invoice Code", "رمز فاتورة الضريبة", "ٹیکس انوائس کوڈ"),
        C("Tax_Invoice_Date", BillColumnKind.Column, "", LD, Any, false, "Tax Invoice Date", "تاريخ فاتورة الضريبة", "ٹیکس انوائس تاریخ"),
        C("Item_Type", BillColumnKind.Column, "", L, Any, false, "Item Type", "نوع الصنف", "آئٹم کی قسم"),
        C("FuelCode", BillColumnKind.Column, "", L, Fuel, false, "Fuel Code", "رقم الوقود", "فیول کوڈ"),
        C("Item_Rate_Change_By", BillColumnKind.Column, "", LD, Any, false, "Item Rate Change By", "تغيير سعر الصنف بواسطة", "آئٹم کی قیمت تبدیل کرنے والا"),
        C("Item_Rate_Change_Time", BillColumnKind.Column, "", LDS, Any, false, "Item Rate Change Time", "الوقت لتغيير سعر الصنف", "آئٹم کی قیمت تبدیل کرنے کا وقت"),
        C("Item_Cost_Aggregate", BillColumnKind.Sum, "", DYS, Any, true, "Total Unit Pri", "اجمالي سعر الوحدة", "کل یونٹ پرائس"),
        C("Item_Qty_Aggregate", BillColumnKind.Sum, "Qty", DYS, Any, true, "Tot. Qty.", "الكمية الكلية", "کل مقدار"),
        C("Tax_Percentage", BillColumnKind.Column, "", LD, Any, false, "Tax Percentage", "نسبة الضريبة", "ٹیکس فیصد"),
        C("Item_Tax_Amount", BillColumnKind.Discount, "Tax", LD, Any, true, "Tax Amt.", "مبلغ الضريبة", "ٹیکس رقم"),

        C("Date_Time", BillColumnKind.Column, "Date", None, Any, false, "Date/Time", "تاريخ/وقت", "تاریخ/وقت"),
        C("Bill_No", BillColumnKind.Column, "", None, Any, false, "Bill No", "رقم الفاتورة", "بل نمبر"),
        C("Refund_EntryNo", BillColumnKind.Column, "", None, Any, false, "EntryNo", "رقم القيد", "اندراج نمبر"),
        C("Register_Code", BillColumnKind.Column, "", None, Any, false, "Register", "رقم السجل", "رجسٹر"),
        C("Bill_Employee_ID", BillColumnKind.Column, "", None, Any, false, "Staff ID", "رقم الموظف", "ملازم آئی ڈی"),
        C("Employee_Name", BillColumnKind.Column, "", None, Any, false, "Staff Name", "اسم الموظف", "ملازم کا نام"),
        C("Employee_Salesman", BillColumnKind.Total, "Salesman", None, Any, false, "Salesman", "مندوب مبيعات", "سیلزمین"),
        C("Customer_Short_Name", BillColumnKind.Column, "", None, Any, false, "Customer Name", "اسم العميل", "کسٹمر کا نام"),
        C("Customer_No", BillColumnKind.Column, "", None, Any, false, "Customer Code", "رقم العميل", "کسٹمر کوڈ"),
        C("Bill_Batch_Time", BillColumnKind.Column, "", None, Any, false, "Batch Time", "وقت الفوج", "بیچ کا وقت"),
        C("Payment_Date_Time", BillColumnKind.Column, "Date", None, Any, false, "Payment D/T", "تاريخ ووقت الدفع", "ادائیگی تاریخ/وقت"),
        C("Voucher_No", BillColumnKind.Column, "", None, Any, false, "Voucher No", "شيك مسبقه الدفع رقم", "واؤچر نمبر"),
        C("Bill_Name", BillColumnKind.Column, "", None, Any, false, "Bill Name", "الاسم التجاري", "بل کا نام"),
        C("Bill_Name_Description", BillColumnKind.Column, "", None, Any, false, "Trade Name/Info", "اسم تجاري/معلومات", "بل نام/معلومات"),
        C("Bill_Phone", BillColumnKind.Column, "", None, Any, false, "Phone", "الهاتف", "فون"),
        C("Bill_Fax", BillColumnKind.Column, "", None, Any, false, "Fax", "فاكس", "فیکس"),
        C("Bill_Email", BillColumnKind.Column, "", None, Any, false, "Email", "بريد إلكتروني", "ای میل"),
        C("Bill_Website", BillColumnKind.Column, "", None, Any, false, "Website", "موقع إلكتروني", "ویب سائٹ"),
        C("Bill_Address", BillColumnKind.Column, "", None, Any, false, "Location", "الموقع", "مقام"),
        C("Bill_Registration_No", BillColumnKind.Column, "", None, Any, false, "Reg. No", "رقم التسجيل", "رجسٹریشن نمبر"),
        C("Machine_No", BillColumnKind.Column, "", None, Any, false, "Machine Code", "رقم الجهاز", "مشین کوڈ"),
        C("Operator_Name", BillColumnKind.Column, "", None, Any, false, "Operator", "المشغل", "اپریٹر"),
        C("Register_Ref_No", BillColumnKind.Column, "", None, Any, false, "Register Ref No", "رقم مرجع السجل", "رجسٹر حوالہ نمبر"),
        C("Register_Ref_Time", BillColumnKind.Column, "", None, Any, false, "Register Ref Time", "وقت مرجع السجل", "رجسٹر حوالہ وقت"),
        C("Register_Ref_User", BillColumnKind.Column, "", None, Any, false, "Register Ref User", "مستخدم مرجع السجل", "رجسٹر حوالہ صارف"),
        C("Refund_EntryDate", BillColumnKind.Column, "Date", None, Any, false, "EntryDate", "تاريخ القيد", "اندراج کی تاریخ"),
        C("Bill_CF", BillColumnKind.Column, "", None, Any, false, "Carry Forward", "مرحل", "آگے لے جائیں"),
        C("Bill_BF", BillColumnKind.Column, "", None, Any, false, "Brought Forward", "", ""),
        C("FormatedTime", BillColumnKind.Column, "", None, Any, false, "Formatted Time", "وقت منسق", "فارمیٹ شدہ وقت"),
        C("Total_Items_Count", BillColumnKind.Total, "", None, Any, false, "Tot. Items.", "اجمالي عدد القطع", "کل اشیاء"),
        C("Service_Charges", BillColumnKind.Discount, "", None, Any, false, "Serv. Charges", "رسوم الخدمة", "سروس چارجز"),
        C("Accumulate_Points", BillColumnKind.Discount, "", None, Any, false, "Points Earned", "نقاط مكتسبة", "حاصل پوائنٹس"),
        C("UsedPoints", BillColumnKind.Discount, "", None, Any, false, "Points Redeemed", "نقاط مسترجعة", "ریڈیم پوائنٹس"),
        C("Cash_Office", BillColumnKind.Column, "", None, Any, false, "Cash Office", "الصندوق الرئيس", "کیش آفس"),
        C("Cash_100", BillColumnKind.Column, "", None, Any, false, "Cash-100", "نقدي-100", "نقد-100"),
        C("Cash_50", BillColumnKind.Column, "", None, Any, false, "Cash-50", "نقدي-50", "نقد-50"),
        C("Cash_10", BillColumnKind.Column, "", None, Any, false, "Cash-10", "نقدي-10", "نقد-10"),
        C("Cash_5", BillColumnKind.Column, "", None, Any, false, "Cash-5", "نقدي-5", "نقد-5"),
        C("Cash_1", BillColumnKind.Column, "", None, Any, false, "Cash-1", "نقدي-1", "نقد-1"),
        C("Cash_0.5", BillColumnKind.Column, "", None, Any, false, "Cash-0.5", "نقدي-0.5", "نقد-0.5"),
        C("Cash_0.25", BillColumnKind.Column, "", None, Any, false, "Cash-0.25", "نقدي-0.25", "نقد-0.25"),
        C("Bill_Turnover", BillColumnKind.Column, "", None, Any, false, "Bill Turnover", "دوران الفاتورة", "بل ٹرن اوور"),
        C("Bill_TurnoverTax", BillColumnKind.Column, "", None, Any, false, "BillTurnoverTax", "تدوير ضريبة الفاتورة", "بل ٹرن اوور ٹیکس"),
        C("Bill_TotalCreditCard", BillColumnKind.Column, "", None, Any, false, "Total Credit Card", "اجمالي النقاط", "کل کریڈٹ کارڈ"),
        C("Credit_Card_Bank", BillColumnKind.Column, "", None, Any, false, "Credit Cart Bank", "بنك بطاقة الائتمان", "کریڈٹ کارٹ بینک"),
        C("Total_Qty_In_Figures", BillColumnKind.Column, "", None, Any, false, "Total Qty In Figures", "الكمية الإجمالية في الأرقام", "کل مقدار عدد"),
        C("Total_Qty_In_Words", BillColumnKind.Column, "", None, Any, false, "Tot. Qty. In Words", "الكمية الإجمالية في كلمات", "کل مقدار الفاظ"),
        C("Bill_MachineTime", BillColumnKind.Col, "", None, Any, false, "Machine Time", "وقت الماكينة", "مشین ٹائم"),
        C("Bill_TankCode", BillColumnKind.Column, "", None, Fuel, false, "Bill Tank Code", "رقم الصهريج", "بل ٹینک کوڈ"),
        C("Bill_CustomerRef", BillColumnKind.Column, "", None, Any, false, "Bill Customer Ref", "رقم مرجع العميل", "بل کسٹمر حوالہ"),
        C("BillIssuerCardNo", BillColumnKind.Column, "", None, Any, false, "Bill Issuer Card No", "رقم بطاقة مصدر البرج", "بل جاری کنندہ کارڈ نمبر"),
        C("Bill_CardNo", BillColumnKind.Column, "", None, Any, false, "Bill Card No", "رقم بطاقة البرج", "بل کارڈ نمبر"),
        C("Bill_CardDetail", BillColumnKind.Column, "", None, Any, false, "Bill Card Details", "تفاصيل بطاقة البرج", "بل کارڈ کی تفصیل"),
        C("Other_Car_No", BillColumnKind.Column, "", None, Any, false, "Other Car No", "رقم السياره", "دوسری گاڑی نمبر"),
        C("Other_Car_SoldBy", BillColumnKind.Column, "", None, Any, false, "Cheque No", "رقم الشيك", "چیک نمبر"),
        C("Bill_IsDochetPrinted", BillColumnKind.Col, "", None, Fuel, false, "Bill Is Dochet Printed", "تم طباعة سند التسليم", "بل ڈوچٹ پرنٹ ہے"),
        C("Bill_AmountInWords", BillColumnKind.Col, "", None, Any, false, "Bill Amount In Words", "بل المبلغ بالأحرف", "بل رقم الفاظ میں"),
        C("QrCode", BillColumnKind.Col, "", None, Any, false, "QrCode", "كود QR", "کیو آر کوڈ"),
        C("BuyerQrCode", BillColumnKind.Col, "", None, Any, false, "BuyerQrCode", "كود QR للمشتري", "خریدار کیو آر کوڈ"),
        C("PumpAmount", BillColumnKind.Reading, "Pump", None, Pump, false, "Pump Amount", "مبلغ المضخة", "پمپ رقم"),
        C("Item_Quantity", BillColumnKind.Col, "Qty", None, Any, false, "Item QUantity", "كمية الصنف", "آئٹم مقدار"),
        C("Register_No", BillColumnKind.Column, "", None, Any, false, "Register No", "رقم السجل", "رجسٹر نمبر"),
        C("Register_Related_Ref", BillColumnKind.Column, "", None, Any, false, "Register Related Ref", "مرجع السجل المرتبط", "متعلقہ رجسٹر ریفرنس"),

        C("FuelQty1", BillColumnKind.Total, "Cash", None, Fuel, false, "Fuel Cash Qty.", "", ""),
        C("FuelSale1", BillColumnKind.Total, "Cash", None, Fuel, false, "Fuel Cash Sale", "", ""),
        C("FuelQty2", BillColumnKind.Total, "Credit Card", None, Fuel, false, "Fuel Credit Qty.", "", ""),
        C("FuelSale2", BillColumnKind.Total, "Credit Card", None, Fuel, false, "Fuel Credit Sale", "", ""),
        C("FuelQty3", BillColumnKind.Total, "Credit", None, Fuel, false, "Fuel Credit Qty.", "", ""),
        C("FuelSale3", BillColumnKind.Total, "Cr.", None, Fuel, false, "Fuel Credit Sale", "_م", ""),
        C("FuelQty4", BillColumnKind.Total, "", None, Fuel, false, "Fuel Qty.", "", ""),
        C("FuelSale4", BillColumnKind.Total, "Cr.", None, Fuel, false, "Fuel Sale", "", ""),
        C("FuelSale5", BillColumnKind.Total, "Cr.", None, Fuel, false, "Fuel Sale", "", ""),
        C("FuelDiscount", BillColumnKind.Total, "", None, Fuel, false, "Fuel Discount", "", ""),
        C("FuelAmount", BillColumnKind.Total, "Cr.", None, Fuel, false, "Fuel Amount", "", ""),
        C("CreditAllowQty", BillColumnKind.Total, "", None, Fuel, false, "Credit Allowance Qty.", "", ""),
        C("CreditAllowSale", BillColumnKind.Total, "Cr.", None, Fuel, false, "Credit Allowance Sale", "_م", ""),
        C("FuelCashAmount", BillColumnKind.Total, "Tank Cash", None, Fuel, false, "Fuel Cash Amount", "", ""),
        C("FuelCreditAmount", BillColumnKind.Total, "Tank Credit", None, Fuel, false, "Fuel Credit Amount", "", ""),
        C("QtyPopupDistinct", BillColumnKind.Total, "", None, Any, false, "Distinct Pop Up Qty.", "", ""),
        C("PopupDistinct", BillColumnKind.Total, "", None, Any, false, "Distinct Pop Up", "", ""),
        C("Total", BillColumnKind.Total, "", None, Any, false, "Net Amt.", "", ""),
        C("ItemsTotal", BillColumnKind.Total, "", None, Any, false, "Items Amount", "", ""),
        C("ItemQtyPrint", BillColumnKind.Total, "Print", None, Any, false, "Qty Counter", "", ""),
        C("OtherItemQty", BillColumnKind.Total, "Other", None, Any, false, "Qty Other", "", ""),
        C("LoadCommissionCash", BillColumnKind.Total, "", None, Any, false, "Commission Cash", "", ""),
        C("LoadCommissionCredit", BillColumnKind.Total, "", None, Any, false, "Commission Card", "", ""),
        C("RawCardAmount", BillColumnKind.Total, "", None, Any, false, "Raw Card Amount", "", ""),
        C("RawIssuerCardAmount", BillColumnKind.Total, "", None, Any, false, "Raw Issuer Card Amount", "", ""),
        C("RawCashAmount", BillColumnKind.Total, "", None, Any, false, "Raw Cash Amount", "", ""),
        C("ItemQtyCounter", BillColumnKind.Total, "IQ", None, Any, false, "Item Qty Counter", "", ""),
        C("TotalQty", BillColumnKind.Total, "", None, Any, false, "Total Qty", "", ""),
        C("QtyOpenDistinct", BillColumnKind.Total, "", None, Any, false, "Distinct Open Qty.", "", ""),
        C("QtyDistinct", BillColumnKind.Total, "", None, Any, false, "Distinct Qty.", "", ""),
        C("OtherItemQtyCounter", BillColumnKind.Total, "DOQ", None, Any, false, "Distinct Open Qty. Counter", "", ""),
        C("QtyChange", BillColumnKind.Total, "", None, Any, false, "Qty Change", "", ""),
        C("Bill_TotalTankCashAmount", BillColumnKind.Total, "Tc", None, Fuel, false, "Total Tank Cash Amount", "", ""),
        C("Bill_TotalTankCreditAmount", BillColumnKind.Total, "Tc", None, Fuel, false, "Total Tank Credit Amount", "", ""),
        C("ExcludeQty", BillColumnKind.Total, "", None, Any, false, "Exclude Qty", "", ""),
        C("PharmaItemCount", BillColumnKind.Total, "PH", None, Pharm, false, "Pharma Item Count", "", ""),
        C("PHPopupCount", BillColumnKind.Total, "PH", None, Pharm, false, "PH Popup Count", "", ""),
        C("PharmaAmount", BillColumnKind.Total, "PH", None, Pharm, false, "Pharma Amount", "", ""),
        C("VehiclesQty", BillColumnKind.Total, "Wheel System", None, Vehicles, false, "Total Sys. Qty.", "", ""),
        C("DistributionQty", BillColumnKind.Total, "Ds", None, Dist, false, "Distrinution Qty", "", ""),
        C("QtyDecimal", BillColumnKind.Col, "Qty", None, Any, false, "Qty Decimal", "", ""),
        C("AdvanceReceive", BillColumnKind.Col, "", None, Any, false, "Advance Receive", "", ""),
        C("RestaurantAmount", BillColumnKind.Col, "", None, Rest, false, "Restaurant Amount", "", ""),
        C("RestaurantAmountTax", BillColumnKind.Col, "", None, Rest, false, "Restaurant Amount Tax", "", ""),
    ];

    /// <summary>
    /// ToDictionary throws on a duplicate key, so a repeated key fails type initialisation for the
    /// whole catalogue. Lookups are ordinal and case-sensitive.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, BillColumnDefDto> ColumnByKey =
        Columns.ToDictionary(c => c.Key, StringComparer.Ordinal);

    /// <summary>Sub-total header captions.</summary>
    public static readonly IReadOnlyDictionary<string, BillText> Categories =
        new Dictionary<string, BillText>(StringComparer.Ordinal)
        {
            [""] = new("☞Sub-Total", "ملخص فرعي", "☞ذیلی کل"),
            ["Date"] = new("✔Date Wise Summary", "ملخص حسب التاريخ", "✔تاریخ کے لحاظ سے خلاصہ"),
            ["Cash"] = new("✔Cash Summary", "ملخص النقدي", "✔نقد خلاصہ"),
            ["Credit Card"] = new("✔On Card / Credit Summary", "ملخص الشبكة / الأجل", "✔کارڈ/کریڈٹ پر خلاصہ"),
            ["Credit"] = new("✔On Credit / A/R Summary", "ملخص الآجل", "✔ادھار پر خلاصہ"),
            ["Print"] = new("✔Print Change", "تغيير الطباعة", "✔پرنٹ تبدیلی"),
            ["Qty"] = new("Item Qty. Summary .", "ملخص كمية الصنف", "آئٹم مقدار کا خلاصہ"),
            ["Other"] = new("Type Qty. Summary .", "ملخص كمية النوع", "قسم مقدار کا خلاصہ"),
            ["Day"] = new("✔Week-Day Summary", "ملخص حسب أيام الأسبوع", "✔ہفتے کے دن کا خلاصہ"),
            ["Items"] = new("✔Date & Item Wise Summary", "ملخص حسب التاريخ والصنف", "✔تاریخ و آئٹم کے لحاظ سے خلاصہ"),
            ["Pump Cash"] = new("✔Pump Wise Summary-Cash", "ملخص حسب المضخة-نقدي", "✔پمپ کے لحاظ سے خلاصہ-نقد"),
            ["Pump Credit"] = new("✔Pump Wise Summary-Credit", "ملخص حسب المضخة-أجل", "✔پمپ کے لحاظ سے خلاصہ-ادھار"),
            ["Tank Cash"] = new("✔Cash Tank Summary", "ملخص الصهريج النقدي", "✔نقد ٹینک خلاصہ"),
            ["Tank Credit"] = new("✔On-Credit Tank Summary", "ملخص الصهريج الآجل", "✔ادھار ٹینک خلاصہ"),
            ["Quantity"] = new("✔Qty Wise Summary", "ملخص الكمية", "✔مقدار کے لحاظ سے خلاصہ"),
            ["Date & Time"] = new("✔Date & Time Wise Summary", "ملخص التاريخ والوقت", "✔تاریخ و وقت کے لحاظ سے خلاصہ"),
            ["Time"] = new("✔Night Hour Summary", "✖Night Hour Summary", "✔نائٹ آؤر خلاصہ"),
            ["Salesman"] = new("✔Salesman Wise Summary", "ملخص مندوبي المبيعات", "✔سیلزمن کے لحاظ سے خلاصہ"),
        };

    /// <summary>
    /// Field labels appear in the order listed. Keys come from the shared BillFields key constants.
    /// </summary>
    public static readonly IReadOnlyList<BillFieldDefDto> PartyFields =
    [
        F(BillFieldKeys.Machine, "Machine Code", "رقم الجهاز", "مشین کوڈ"),
        F(BillFieldKeys.Operator, "Operator Name", "المشغل", "اپریٹر"),
        F(BillFieldKeys.Register, "Reg. No", "رقم التسجيل", "رجسٹریشن نمبر"),
        F(BillFieldKeys.Refid1, "Register Ref1 no", "الرقم المرجعي للسجل", "رجسٹر حوالہ نمبر"),
        F(BillFieldKeys.Refid2, "Register Ref2", "مرجع التسجيل 2", "رجسٹر حوالہ 2"),
        F(BillFieldKeys.RefUser1, "Register Ref User1", "المستخدم المرجعي للسجل 1", "رجسٹر حوالہ صارف1"),
        F(BillFieldKeys.RefUser2, "Register Ref User2", "المستخدم المرجعي للسجل 2", "رجسٹر حوالہ صارف2"),
        F(BillFieldKeys.Remarks, "Other Info", "معلومات أخرى", "دیگر معلومات"),
    ];

    /// <summary>
    /// The same rule applies here: display order follows list order and keys come from the shared
    /// constants.
    /// </summary>
    public static readonly IReadOnlyList<BillFieldDefDto> BillFields =
    [
        F(BillFieldKeys.BillCode, "Bill No", "رقم الفاتورة", "بل نمبر"),
        F(BillFieldKeys.Customer, "Customer", "العميل", "کسٹمر"),
        F(BillFieldKeys.TableNo, "Table No.", "رقم الطاولة", "ٹیبل نمبر"),
        F(BillFieldKeys.Issuer, "Issuer Card No", "رقم بطاقة المصدر", "جاری کنندہ کارڈ نمبر"),
        F(BillFieldKeys.CardTyp, "Card Wise", "حسب البطاقة", "کارڈ کے حساب سے"),
        F(BillFieldKeys.Ref1, "Reference 1", "المرجع 1", "حوالہ 1"),
        F(BillFieldKeys.Ref2, "Reference 2", "المرجع 2", "حوالہ 2"),
    ];

    /// <summary>Fixed placeholder tokens.</summary>
    public static readonly IReadOnlyList<BillFieldDefDto> Placeholders =
    [
        new(BillFieldPositions.Logo, new("Logo", "الشعار", "لوگو")),
        new(BillFieldPositions.Barcode, new("Barcode", "رمز الصنف", "بارکوڈ")),
        new("{Bill.WebUrl}", new("Web URL", "موقع إلكتروني", "ویب پتہ")),
        new(BillFieldPositions.QrCode, new("QR Code", "كود QR", "کیو آر کوڈ")),
    ];

    /// <summary>UI chrome words, English / Arabic / Urdu.</summary>
    public static readonly IReadOnlyDictionary<string, BillText> Words =
        new Dictionary<string, BillText>(StringComparer.Ordinal)
        {
            [BillWords.Source] = new("Source", "المصدر", "ماخذ"),
            [BillWords.Design] = new("Design", "التصميم", "ڈیزائن"),
            [BillWords.CustomerCopy] = new("Customer Copy", "نسخة العميل", "کسٹمر کاپی"),
            [BillWords.Print] = new("Print", "طباعة", "پرنٹ"),
            [BillWords.Printer] = new("Printer", "طابعة", "پرنٹر"),
            [BillWords.Quick] = new("Quick", "سريع", "کوئک"),
            [BillWords.Settings] = new("Settings", "الإعدادات", "سیٹنگز"),
            [BillWords.Lines] = new("Bill Lines", "أسطر الفاتورة", "بل لائنز"),
            [BillWords.Summaries] = new("Sub-Totals", "الملخصات", "ذیلی کل"),
            [BillWords.Summary] = new("Sub-Totals", "الملخص", "ذیل"),
            [BillWords.Dochet] = new("Dochet", "دوشات", "ڈوشٹ"),
            [BillWords.Item] = new("Item", "صنف", "مد"),
            [BillWords.Qty] = new("Qty", "الكمية", "مقدار"),
            [BillWords.Rate] = new("Rate", "السعر", "قیمت"),
            [BillWords.Unit] = new("Unit", "وحدة", "یونٹ"),
            [BillWords.Cost] = new("Cost", "التكلفة", "قیمت خرید"),
            [BillWords.Amount] = new("Amount", "المبلغ", "رقم"),
            [BillWords.WordAmount] = new("Amount in Word", "المبلغ بالأحرف", "الفاظ میں رقم"),
            [BillWords.Fuel] = new("Fuel", "وقود", "فیول"),
            [BillWords.Types] = new("Types", "الأنواع", "اقسام"),
            [BillWords.Categories] = new("Categories", "الفئات", "زمرے"),
            [BillWords.Exclude] = new("Exclude", "استبعاد", "خارج"),
            [BillWords.EntryNo] = new("EntryNo", "رقم القيد", "اندراج نمبر"),
            [BillWords.Register] = new("Register", "السجل", "رجسٹر"),
            [BillWords.Staff] = new("Staff", "الموظف", "ملازم"),
            [BillWords.Salesman] = new("Salesman", "بائع", "سیلزمین"),
            [BillWords.Customer] = new("Customer", "عميل", "کسٹمر"),
            [BillWords.Batch] = new("Batch", "دفعة", "بیچ"),
            [BillWords.Journal] = new("Journal", "اليومية", "روزنامچہ"),
            [BillWords.Bill] = new("Bill", "فاتورة", "بل"),
            [BillWords.Voucher] = new("Voucher", "شيك مسبقه الدفع", "واؤچر"),
            [BillWords.TradeName] = new("Trade Name", "الاسم التجاري", "کمرشل نام"),
            [BillWords.Additional] = new("Additional", "إضافي", "اضافی"),
            [BillWords.Phone] = new("Phone", "هاتف", "فون"),
            [BillWords.Fax] = new("Fax", "فاكس", "فیکس"),
            [BillWords.Email] = new("Email", "إيميل", "ای میل"),
            [BillWords.Website] = new("Website", "الموقع", "ویب سائٹ"),
            [BillWords.Address] = new("Address", "العنوان", "پتہ"),
            [BillWords.RegNo] = new("Reg No", "رقم التسجيل", "رجسٹریشن نمبر"),
            [BillWords.From] = new("From", "من", "سے"),
            [BillWords.To] = new("To", "إلى", "تک"),
            [BillWords.CreditCard] = new("Credit Card", "بطاقة الائتمان", "کریڈٹ کارڈ"),
            [BillWords.Scheme] = new("Scheme", "العرض", "اسکیم"),
            [BillWords.SchemeAmount] = new("Scheme Amount", "قيمة العرض", "اسکیم رقم"),
            [BillWords.Discount] = new("Discount", "التخفيض", "ڈسکاؤنٹ"),
            [BillWords.PointsEarned] = new("Points Earned", "نقاط مكتسبة", "حاصل پوائنٹس"),
            [BillWords.PointsRedeem] = new("Points Redeem", "نقاط مسترجعة", "ریڈیم پوائنٹس"),
            [BillWords.Turnover] = new("Turnover", "الصافي", "ٹرن اوور"),
            [BillWords.Tax] = new("Tax", "ضريبة", "ٹیکس"),
            [BillWords.Cash] = new("Cash", "نقدي", "نقد"),
            [BillWords.Carry] = new("Carry", "مرحل", "آگے"),
            [BillWords.BroughtForward] = new("Brought Forward", "مرحلة من قبل", "پہلے سے منتقل"),
        };

    /// <summary>
    /// Builds a column entry. The three texts are English, Arabic and Urdu in that order. ledger
    /// defaults to false, and no entry in this file sets it.
    /// </summary>
    private static BillColumnDefDto C(
        string key,
        BillColumnKind kind,
        string category,
        BillRowLevel[] levels,
        string[] types,
        bool total,
        string en,
        string ar,
        string ur,
        bool ledger = false) =>
        new(key, kind, category, levels, types, total, new BillText(en, ar, ur), ledger);

    /// <summary>
    /// Builds a field entry. Its texts are English, Arabic and Urdu in that order.
    /// </summary>
    private static BillFieldDefDto F(string key, string en, string ar, string ur) =>
        new(key, new BillText(en, ar, ur));

    /// <summary>
    /// Packs the catalogue for transfer. Words is not part of this object.
    /// </summary>
    public static BillingCatalogDto Dto() =>
        new(Columns, Categories, PartyFields, BillFields, Placeholders);
}
