/*
 * Immutable records carrying accounting report results: tax compliance module status, a
 * profit-and-loss summary over a date range with expenses split by category, and a balance sheet
 * of account lines grouped as assets, liabilities and equity. They only hold values; nothing here
 * computes or checks them.
 */
namespace RetailPOS.Application.DTOs;

public record TaxComplianceModuleDto(
    string ProviderCode,
    string DisplayName,
    string Country,
    bool IsAvailable,
    bool IsEnabled);

public record ExpenseCategoryLineDto(string CategoryName, decimal Amount);

/// <summary>
/// Record equality compares the expense list by reference, not by its contents.
/// </summary>
public record ProfitAndLossDto(
    DateTime FromDate,
    DateTime ToDate,
    decimal Revenue,
    decimal CostOfGoodsSold,
    decimal GrossProfit,
    decimal GrossProfitMarginPct,
    IReadOnlyList<ExpenseCategoryLineDto> OperatingExpensesByCategory,
    decimal TotalOperatingExpenses,
    decimal NetProfit,
    decimal NetProfitMarginPct);

public record AccountBalanceLineDto(string AccountCode, string AccountName, decimal Balance);

/// <summary>
/// IsBalanced is a stored flag; the record itself never compares the totals.
/// </summary>
public record BalanceSheetDto(
    DateTime AsOfDate,
    IReadOnlyList<AccountBalanceLineDto> Assets,
    decimal TotalAssets,
    IReadOnlyList<AccountBalanceLineDto> Liabilities,
    decimal TotalLiabilities,
    IReadOnlyList<AccountBalanceLineDto> Equity,
    decimal RetainedEarnings,
    decimal TotalEquity,
    bool IsBalanced);
