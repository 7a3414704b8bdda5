namespace RetailPOS.Client.Core.ApiClient;

/// <summary>
/// Lightweight representation of an ExpenseCategory entity (Id + Name).
/// </summary>
public record ExpenseCategoryRef(int Id, string Name);
