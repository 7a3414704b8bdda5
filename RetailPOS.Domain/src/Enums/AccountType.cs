/*
 * Account types valued 0 to 4; Revenue is another name for Income (3).
 */
namespace RetailPOS.Domain.Enums;

public enum AccountType
{
    Asset = 0,
    Liability = 1,
    Equity = 2,
    Income = 3,
    Expense = 4,
    Revenue = Income,
}
