/*
 * Holds a money transfer kind's stored value and its display label.
 */
namespace RetailPOS.Client.Wpf.ViewModels.Accounting;

public record MoneyTransferKindOption(string Value, string Label);
