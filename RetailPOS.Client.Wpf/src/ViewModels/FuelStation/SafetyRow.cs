/*
 * Wraps a safety check record as a bindable row whose status and notes notify on change, while the
 * item stays fixed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

public partial class SafetyRow : ObservableObject
{
    public SafetyRow(SafetyCheckDto d)
    {
        Item = d.Item;
        // Setting the backing fields directly gives initial values without raising change
        // notifications.
        status = d.Status;
        notes = d.Notes;
    }

    public string Item { get; }
    [ObservableProperty] private string status;
    [ObservableProperty] private string notes;
}
