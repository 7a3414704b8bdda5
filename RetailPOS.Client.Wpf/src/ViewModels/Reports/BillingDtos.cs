/*
 * Small view-side types for billing reports: BillingOption pairs a numeric value with a label that
 * ToString returns for display, and BillAccountItem holds a fixed account identity plus an Include
 * flag that starts true and raises change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Reports;

public sealed record BillingOption(int Value, string Label)
{
    public override string ToString() => Label;
}

public class BillAccountItem : ObservableObject
{
    public BillAccountItem(int id, string code, string name, bool isHead)
    {
        Id = id;
        Code = code;
        Name = name;
        IsHead = isHead;
    }

    public int Id { get; }
    public string Code { get; }
    public string Name { get; }
    public bool IsHead { get; }

    private bool _include = true;
    public bool Include { get => _include; set => SetProperty(ref _include, value); }
}
