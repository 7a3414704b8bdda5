/*
 * Builds the fixed catalogue of pre-built Report Studio reports as ordinary report definitions.
 * Each entry goes through T, which creates a definition bound to a source id and a period preset,
 * lets a callback fill in columns, filters, groups, pivots, sorts and highlights, and then wraps
 * the result with an id and a group label. Col, Cond and And only shorten that setup. All() builds
 * a fresh array, with fresh definitions, on every call, so a caller that edits a returned template
 * does not change what the next caller gets.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Infrastructure.Services.ReportStudio;

/// <summary>
/// Pre-built Report Studio reports. Templates are not special code paths – they are
/// ordinary StudioReportDefinitions created in advance.
/// </summary>
internal static class StudioTemplates
{
    // ---------- tiny construction helpers ----------
    private static StudioColumn Col(string field, StudioAggregate? agg = null,
        StudioShowAs showAs = StudioShowAs.Amount, string? caption = null, bool total = true) =>
        new() { Field = field, Aggregate = agg, ShowAs = showAs, Caption = caption, Total = total };

    /// <summary>
    /// Values stay strings here, so whatever evaluates the filter must convert them. A single-value
    /// operator leaves Value2 null, as in Cond("Closing", GreaterThan, "0").
    /// </summary>
    private static StudioCondition Cond(string field, StudioOperator op, string? value = null, string? value2 = null) =>
        new() { Field = field, Operator = op, Value = value, Value2 = value2 };

    /// <summary>
    /// Copies the params array into a list under one AND group. A single condition still gives a
    /// valid one-condition group, as reorderList uses it.
    /// </summary>
    private static StudioConditionGroup And(params StudioCondition[] c) =>
        new() { Logic = StudioLogic.And, Conditions = c.ToList() };

    /// <summary>
    /// The period preset defaults to ThisMonth when a template passes none, so only entries that
    /// need another range name one.
    /// </summary>
    private static StudioTemplateDto T(string id, string group, string source,
        Action<StudioReportDefinition> build, StudioPeriodPreset period = StudioPeriodPreset.ThisMonth)
    {
        var d = new StudioReportDefinition
        {
            SourceId = source,
            Period = new StudioPeriod { Preset = period }
        };
        // The callback runs after SourceId and Period are set, so a template can refine the
        // period, as yearOnYear does by setting Days to 730 on top of the CustomDays preset.
        build(d);
        return new StudioTemplateDto(id, group, d);
    }

    /// <summary>
    /// The array order is the order callers receive. Ids such as "stockSheet" are the keys that
    /// identify each template.
    /// </summary>
    public static IReadOnlyList<StudioTemplateDto> All() => new[]
    {
        // ============ INVENTORY ============
        T("stockSheet", "Inventory", "stock.items", d =>
        {
            // There are twenty columns in one row, which is why the page below is set to landscape
            // A3 instead of the default layout.
            d.Columns = new() {
                Col("Code"), Col("Product"), Col("ProductArabic"), Col("Category"), Col("Unit"),
                Col("UnitCost"), Col("AvgPurchaseCost"), Col("LastPurchaseCost"),
                Col("SalePrice"), Col("MinPrice"), Col("LastSalePrice"), Col("MinSoldPrice"), Col("MaxSoldPrice"),
                Col("Opening"), Col("Purchased"), Col("Sold"), Col("Returned"), Col("Adjusted"), Col("Closing"), Col("ClosingValue")
            };
            d.Page.Orientation = StudioOrientation.Landscape;
            d.Page.Size = StudioPaperSize.A3;
            // Flags negative closing stock; for example a Closing of -2 is shown red and bold,
            // while 0 is not, because the test is strictly LessThan.
            d.Highlights = new() { new StudioHighlight { Column = "Closing", Operator = StudioOperator.LessThan, Value = "0", Style = StudioHighlightStyle.RedBold } };
        }),

        T("stockByWarehouse", "Inventory", "stock.items", d =>
        {
            // Two group levels, with Warehouse as the outer level and Category nested inside each
            // warehouse.
            d.Groups = new() { new() { Field = "Warehouse" }, new() { Field = "Category" } };
            d.Columns = new() { Col("Product"), Col("Unit"), Col("Closing"), Col("ClosingValue"), Col("SaleValue") };
            d.Options.HideZeroRows = true;
        }),

        T("reorderList", "Inventory", "stock.items", d =>
        {
            d.Filter = And(Cond("BelowReorder", StudioOperator.IsTrue));
            // The coalesce falls back to UnitCost when LastPurchaseCost has no value. For example,
            // SuggestedQty 12, no last purchase cost and UnitCost 4.50 gives an order value of
            // 54.00.
            d.Calculations = new() { new StudioCalculation { Key = "OrderValue", Caption = "Order value",
                Expression = "[SuggestedQty] * coalesce([LastPurchaseCost], [UnitCost])", Kind = StudioFieldKind.Money } };
            d.Groups = new() { new() { Field = "LastSupplier" } };
            // Set explicitly so that individual items are listed under each supplier group rather
            // than only the group totals.
            d.SummaryOnly = false;
            d.Columns = new() { Col("Code"), Col("Product"), Col("Closing"), Col("ReorderLevel"), Col("SuggestedQty"), Col("LastPurchaseCost"), Col("OrderValue") };
        }),

        T("deadStock", "Inventory", "stock.items", d =>
        {
            // The top-level group keeps its default Logic and combines Closing > 0 with a nested
            // OR group. An item with stock that has never been sold therefore matches through the
            // LastSale IsEmpty branch, whatever DaysSinceSale holds.
            d.Filter = new StudioConditionGroup {
                Conditions = { Cond("Closing", StudioOperator.GreaterThan, "0") },
                Groups = {
                    new StudioConditionGroup{ Logic = StudioLogic.Or, Conditions = {
                        Cond("DaysSinceSale", StudioOperator.GreaterOrEqual, "90"),
                        Cond("LastSale", StudioOperator.IsEmpty) } }
                }
            };
            d.Columns = new() { Col("Product"), Col("Category"), Col("Closing"), Col("ClosingValue"), Col("LastSale"), Col("DaysSinceSale") };
            // Ranks the dead items by the value tied up in them, largest first.
            d.Sort = new() { new() { Field = "ClosingValue", Descending = true } };
        }),

        T("multiLanguageCatalogue", "Inventory", "stock.items", d =>
        {
            d.Columns = new() { Col("Code"), Col("Barcode"), Col("Product"), Col("ProductArabic"), Col("ProductUrdu"), Col("Unit"), Col("SalePrice") };
            // Starts each category on a new page, so a category's block of the catalogue can be
            // printed separately.
            d.Groups = new() { new() { Field = "Category", PageBreak = true } };
            d.Filter = And(Cond("Active", StudioOperator.IsTrue));
        }),

        T("batchExpiry", "Inventory", "stock.batches", d =>
        {
            // LessOrEqual 90 also keeps already expired batches with negative DaysLeft, and the
            // highlights below mark these. The NextMonths preset passed to T sets the period.
            d.Filter = And(Cond("DaysLeft", StudioOperator.LessOrEqual, "90"));
            d.SummaryOnly = false;
            d.Columns = new() { Col("Product"), Col("BatchNo"), Col("Expiry"), Col("DaysLeft"), Col("Qty"), Col("CostValue") };
            d.Sort = new() { new() { Field = "Expiry" } };
            // DaysLeft of -3 colours the whole row red, 12 colours it orange, and 45 leaves it
            // plain. This assumes Between includes both ends, so a 0 could meet only the orange
            // rule, because the red rule needs a value below 0.
            d.Highlights = new() {
                new StudioHighlight { Column = "DaysLeft", Operator = StudioOperator.LessThan,    Value = "0",  Style = StudioHighlightStyle.RedBold, WholeRow = true },
                new StudioHighlight { Column = "DaysLeft", Operator = StudioOperator.Between,     Value = "0", Value2 = "30", Style = StudioHighlightStyle.Orange, WholeRow = true }
            };
        }, StudioPeriodPreset.NextMonths),

        // ============ SALES ============
        T("salesMonthByCategory", "Sales", "sales.lines", d =>
        {
            d.Groups = new() { new() { Field = "Category" } };
            // Category rows against one column per month of the ThisYear period, each cell holding
            // that category's Sales.
            d.Pivot = new() { Field = "Date", Bucket = StudioDateBucket.Month };
            d.Columns = new() { Col("Sales") };
            d.Page.Orientation = StudioOrientation.Landscape;
        }, StudioPeriodPreset.ThisYear),

        T("dailyCashierSummary", "Sales", "sales.invoices", d =>
        {
            d.Filter = And(Cond("Status", StudioOperator.Equals, "Completed"));
            // Day buckets form the outer level, with one subtotal per cashier inside each day.
            d.Groups = new() { new() { Field = "Date", Bucket = StudioDateBucket.Day }, new() { Field = "Cashier" } };
            d.Columns = new() { Col("Invoices"), Col("Net"), Col("Discount"), Col("Collected"), Col("OnAccount") };
        }),

        T("topItemsShare", "Sales", "sales.lines", d =>
        {
            // Sales appears three times with different ShowAs. Totals are turned off for the
            // cumulative column because summing running percentages is meaningless. For sales of
            // 50, 30 and 20, the share column reads 50, 30, 20 and the cumulative column reads 50,
            // 80, 100, whose sum of 230 would be nonsense.
            d.Columns = new() { Col("Product"), Col("Qty"), Col("Sales"), Col("Sales", showAs: StudioShowAs.PercentOfColumn), Col("Sales", showAs: StudioShowAs.CumulativePercent, total: false), Col("Profit"), Col("Margin") };
            d.Sort = new() { new() { Field = "Sales", Descending = true } };
            // With the descending Sales sort, the first twenty rows are the biggest sellers, which
            // the cumulative percentage column depends on.
            d.TopN = 20;
        }),

        T("topItemsPerCategory", "Sales", "sales.lines", d =>
        {
            // Category groups are ordered by their Sales, largest first, with products nested
            // inside each category.
            d.Groups = new() { new() { Field = "Category", OrderByColumn = "Sales", Descending = true }, new() { Field = "Product" } };
            d.Columns = new() { Col("Qty"), Col("Sales"), Col("Sales", showAs: StudioShowAs.PercentOfGroup) };
            d.Sort = new() { new() { Field = "Sales", Descending = true } };
            d.TopN = 5;
            // TopNPerGroup applies the limit of 5 inside each category rather than to the report
            // as a whole.
            d.TopNPerGroup = true;
        }),

        T("profitCategoryBrand", "Sales", "sales.lines", d =>
        {
            d.Groups = new() { new() { Field = "Category" }, new() { Field = "Brand" } };
            d.Columns = new() { Col("Qty"), Col("Sales"), Col("Cost"), Col("Profit"), Col("Margin") };
            // Margin is compared with the text "10", so this rule treats it as a plain number,
            // such as a percentage, below ten.
            d.Highlights = new() { new StudioHighlight { Column = "Margin", Operator = StudioOperator.LessThan, Value = "10", Style = StudioHighlightStyle.RedBold } };
        }),

        T("hourWeekdayHeatmap", "Sales", "sales.invoices", d =>
        {
            d.Filter = And(Cond("Status", StudioOperator.Equals, "Completed"));
            d.Groups = new() { new() { Field = "DateTime", Bucket = StudioDateBucket.Hour } };
            // Hour-of-day rows against weekday columns give a grid of net sales that can be read
            // like a heatmap.
            d.Pivot = new() { Field = "DateTime", Bucket = StudioDateBucket.Weekday };
            d.Columns = new() { Col("Net") };
            d.Page.Orientation = StudioOrientation.Landscape;
        }, StudioPeriodPreset.CustomDays),

        T("yearOnYear", "Sales", "sales.invoices", d =>
        {
            d.Filter = And(Cond("Status", StudioOperator.Equals, "Completed"));
            // MonthNumber rows against Year columns line up the same month of different years side
            // by side. The 730-day custom period makes two years available.
            d.Groups = new() { new() { Field = "Date", Bucket = StudioDateBucket.MonthNumber } };
            d.Pivot = new() { Field = "Date", Bucket = StudioDateBucket.Year };
            d.Columns = new() { Col("Net") };
            d.Period.Days = 730;
        }, StudioPeriodPreset.CustomDays),

        T("discountAudit", "Sales", "sales.lines", d =>
        {
            // OR logic keeps a line if it either carries a discount or was sold at a negative unit
            // price.
            d.Filter = new StudioConditionGroup { Logic = StudioLogic.Or, Conditions = {
                Cond("LineDiscount", StudioOperator.GreaterThan, "0"),
                Cond("UnitPrice", StudioOperator.LessThan, "0")
            }};
            d.SummaryOnly = false;
            d.Groups = new() { new() { Field = "Cashier" } };
            // ListPrice and UnitPrice use Avg, so rows that are combined show a typical price
            // rather than a summed one.
            d.Columns = new() { Col("Date"), Col("InvoiceNo"), Col("Product"), Col("ListPrice", agg: StudioAggregate.Avg), Col("UnitPrice", agg: StudioAggregate.Avg), Col("Qty"), Col("LineDiscount") };
        }),

        T("voidedSales", "Sales", "sales.invoices", d =>
        {
            d.Filter = And(Cond("Status", StudioOperator.Equals, "Cancelled"));
            d.SummaryOnly = false;
            d.Columns = new() { Col("Date"), Col("InvoiceNo"), Col("Customer"), Col("Cashier"), Col("Net"), Col("VoidedAt"), Col("VoidReason") };
        }, StudioPeriodPreset.ThisMonth),

        T("taxByRateMonth", "Tax", "sales.lines", d =>
        {
            d.Groups = new() { new() { Field = "TaxRate" } };
            d.Pivot = new() { Field = "Date", Bucket = StudioDateBucket.Month };
            d.Columns = new() { Col("Tax") };
        }, StudioPeriodPreset.ThisYear),

        // ============ CUSTOMERS / SUPPLIERS ============
        T("customerBalances", "Customers", "customers", d =>
        {
            // NotEquals "0" drops settled accounts but keeps both debit and credit balances.
            d.Filter = And(Cond("Closing", StudioOperator.NotEquals, "0"));
            d.Columns = new() { Col("Customer"), Col("Phone"), Col("CreditLimit"), Col("Opening"), Col("Sales"), Col("Payments"), Col("Returns"), Col("Closing"), Col("LastPurchase") };
            d.Sort = new() { new() { Field = "Closing", Descending = true } };
            // The whole row turns red when the hidden OverLimit value is positive, even though
            // that column is never displayed.
            d.Highlights = new() { new StudioHighlight { Column = "OverLimit", Operator = StudioOperator.GreaterThan, Value = "0", Style = StudioHighlightStyle.RedBold, WholeRow = true } };
            d.Columns.Add(new StudioColumn { Field = "OverLimit", Hidden = true }); // available to the highlight, not displayed
        }),

        T("customersByCity", "Customers", "customers", d =>
        {
            d.Groups = new() { new() { Field = "City" } };
            // The second Sales column shows each city's share of the total Sales, so all city
            // shares together come to 100.
            d.Columns = new() { Col("Customers"), Col("Sales"), Col("Sales", showAs: StudioShowAs.PercentOfColumn), Col("Closing") };
            d.Sort = new() { new() { Field = "Sales", Descending = true } };
        }),

        T("supplierPayables", "Suppliers", "suppliers", d =>
        {
            // Follows the same pattern as customerBalances: only open balances are kept, largest
            // first.
            d.Filter = And(Cond("Closing", StudioOperator.NotEquals, "0"));
            d.Columns = new() { Col("Supplier"), Col("Phone"), Col("PaymentTerm"), Col("Opening"), Col("Purchases"), Col("Payments"), Col("Returns"), Col("Closing") };
            d.Sort = new() { new() { Field = "Closing", Descending = true } };
        }),

        T("purchaseMonthBySupplier", "Purchases", "purchase.lines", d =>
        {
            d.Groups = new() { new() { Field = "Supplier" } };
            d.Pivot = new() { Field = "Date", Bucket = StudioDateBucket.Month };
            d.Columns = new() { Col("Value") };
        }, StudioPeriodPreset.ThisYear),

        T("purchasePriceRange", "Purchases", "purchase.lines", d =>
        {
            // UnitCost appears three times with the Min, Max and Last aggregates, giving each
            // product's purchase price range and most recent price beside AvgCost.
            d.Columns = new() { Col("Product"), Col("Qty"), Col("UnitCost", agg: StudioAggregate.Min), Col("UnitCost", agg: StudioAggregate.Max), Col("UnitCost", agg: StudioAggregate.Last), Col("AvgCost") };
        }, StudioPeriodPreset.ThisYear),

        // ============ CASH / ACCOUNTS ============
        T("expensesMonthPivot", "Cash", "expenses", d =>
        {
            d.Groups = new() { new() { Field = "Category" } };
            d.Pivot = new() { Field = "Date", Bucket = StudioDateBucket.Month };
            d.Columns = new() { Col("Amount") };
        }, StudioPeriodPreset.ThisYear),

        T("cashierVariance", "Cash", "shifts", d =>
        {
            d.Groups = new() { new() { Field = "Cashier" } };
            d.Columns = new() { Col("Shifts"), Col("ExpectedCash"), Col("CountedCash"), Col("Variance") };
            // A negative variance, where counted cash is below expected cash, is shown red and
            // bold. Surpluses are left plain.
            d.Highlights = new() { new StudioHighlight { Column = "Variance", Operator = StudioOperator.LessThan, Value = "0", Style = StudioHighlightStyle.RedBold } };
        }),

        T("trialFromJournal", "Accounts", "journal.lines", d =>
        {
            // There is no filter, grouping or sort, so the rows keep whatever order the source
            // returns.
            d.Columns = new() { Col("Code"), Col("Account"), Col("Type"), Col("Debit"), Col("Credit"), Col("NetMovement") };
        }),

        // ============ RESTAURANT ============
        T("restaurantWaiters", "Restaurant", "restaurant.orders", d =>
        {
            // Only settled orders count toward each waiter's totals.
            d.Filter = And(Cond("Status", StudioOperator.Equals, "Settled"));
            d.Groups = new() { new() { Field = "Waiter" } };
            d.Columns = new() { Col("Orders"), Col("Guests"), Col("Value"), Col("PerGuest"), Col("Minutes") };
        }),

        // ============ PETROL PUMP ============
        T("fuelLitresByNozzle", "PetrolPump", "fuel.nozzleReadings", d =>
        {
            // Nozzle totals are nested under the product they dispense.
            d.Groups = new() { new() { Field = "Product" }, new() { Field = "Nozzle" } };
            d.Columns = new() { Col("Litres"), Col("Amount") };
        }),

        // ============ FUEL DISTRIBUTION (Station) ============
        T("fuelStationLitres", "FuelDistribution", "fuel.deliveries", d =>
        {
            d.Filter = And(Cond("Status", StudioOperator.Equals, "Confirmed"));
            d.Groups = new() { new() { Field = "Station" } };
            // This pivot has no Bucket because it spreads a non-date field, giving one Litres
            // column per product for each station.
            d.Pivot = new() { Field = "Product" };
            d.Columns = new() { Col("Litres") };
        }),

        // ----- Reports over "library" sources -----

        T("fuelIncomingRegister", "FuelDistribution", "lib.fd.incoming", d =>
        {
            // Twelve columns are listed, so the page is set to landscape.
            d.Columns = new() { Col("DateTime"), Col("TripNo"), Col("PurchaseInvoiceNo"), Col("DepotInvoiceNo"), Col("Depot"), Col("Tanker"), Col("Driver"), Col("Product"), Col("Litres"), Col("Rate"), Col("Amount"), Col("Status") };
            d.Page.Orientation = StudioOrientation.Landscape;
        }),

        T("fuelIncomingByDepot", "FuelDistribution", "lib.fd.incoming", d =>
        {
            d.Groups = new() { new() { Field = "Depot" }, new() { Field = "Product" } };
            // Rate is averaged within each depot and product, because adding rates together would
            // give a meaningless figure.
            d.Columns = new() { Col("Litres"), Col("Rate", agg: StudioAggregate.Avg), Col("Amount") };
        }),

        T("fuelOutgoingRegister", "FuelDistribution", "lib.fd.outgoing", d =>
        {
            // Thirteen columns are listed, so the page is set to landscape.
            d.Columns = new() { Col("DateTime"), Col("DeliveryNo"), Col("InvoiceNo"), Col("Station"), Col("TripNo"), Col("Tanker"), Col("Product"), Col("Litres"), Col("Rate"), Col("Amount"), Col("PaymentMode"), Col("Received"), Col("Balance") };
            d.Page.Orientation = StudioOrientation.Landscape;
        }),

        T("fuelOutgoingByStation", "FuelDistribution", "lib.fd.outgoing", d =>
        {
            d.Groups = new() { new() { Field = "Station" } };
            d.Columns = new() { Col("Litres"), Col("Amount"), Col("Received"), Col("Balance") };
            // Stations with the largest unpaid balance come first, and any positive balance is
            // shown in orange.
            d.Sort = new() { new() { Field = "Balance", Descending = true } };
            d.Highlights = new() { new StudioHighlight { Column = "Balance", Operator = StudioOperator.GreaterThan, Value = "0", Style = StudioHighlightStyle.Orange } };
        }),

        T("fuelTripVariance", "FuelDistribution", "lib.fd.tripVariance", d =>
        {
            d.Columns = new() { Col("TripNo"), Col("Date"), Col("Tanker"), Col("Product"), Col("Loaded"), Col("Delivered"), Col("Shortage"), Col("Excess"), Col("Remaining"), Col("InTanker"), Col("Unreconciled"), Col("PurchaseCost"), Col("SalesExTax"), Col("GrossProfit"), Col("Status") };
            d.Page.Orientation = StudioOrientation.Landscape;
            // Any Remaining quantity above 0 is shown in orange, while Unreconciled is shown red
            // whenever it differs from 0 in either direction.
            d.Highlights = new() {
                new StudioHighlight { Column = "Remaining",    Operator = StudioOperator.GreaterThan, Value = "0", Style = StudioHighlightStyle.Orange },
                new StudioHighlight { Column = "Unreconciled", Operator = StudioOperator.NotEquals,    Value = "0", Style = StudioHighlightStyle.RedBold }
            };
        }),
    };
}
