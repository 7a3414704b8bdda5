/*
 * Defines the records that carry report data: purchase totals, top products and daily totals
 * grouped into a dashboard, and report definitions whose columns, filters and scoping decide which
 * reports apply to a business.
 */
using RetailPOS.Domain.Enums;

namespace RetailPOS.Application.DTOs;

public record PurchaseSummaryDto(
    decimal TotalPurchases,
    int InvoiceCount,
    decimal AverageInvoiceValue);

public record TopProductDto(
    string ProductName,
    decimal QtySold,
    decimal Revenue);

public record DailyTotalDto(
    DateTime Date,
    decimal Total);

public record ReportsDashboardDto(
    SalesSummaryDto SalesSummary,
    PurchaseSummaryDto PurchaseSummary,
    IReadOnlyList<TopProductDto> TopProducts,
    IReadOnlyList<DailyTotalDto> DailySalesTrend);

public record ReportColumnDto(
    string Key,
    ReportColumnKind Kind,
    bool Total);

public record ReportDefinitionDto(
    string Id,
    string Group,
    PermissionModule Permission,
    IReadOnlyList<string> BusinessTypes,
    string? Country,
    IReadOnlyList<ReportFilterKind> Filters,
    IReadOnlyList<ReportColumnDto> Columns,
    int DefaultDays = 30,
    int DefaultTopN = 50)
{
    /// <summary>
    /// Keys are built from Id. For example, Id "Sales" gives "Rpt.Sales", and its question key is
    /// "Rpt.Sales.Q".
    /// </summary>
    public string NameKey => "Rpt." + Id;
    public string QuestionKey => "Rpt." + Id + ".Q";
    public string GroupKey => "RptGrp." + Group;

    /// <summary>
    /// An empty BusinessTypes list matches any business type, and a null Country matches any
    /// country. Otherwise both values must match exactly.
    /// </summary>
    public bool AppliesTo(string businessType, string? country) =>
        (BusinessTypes.Count == 0 || BusinessTypes.Contains(businessType)) &&
        (Country is null || Country == country);
}
