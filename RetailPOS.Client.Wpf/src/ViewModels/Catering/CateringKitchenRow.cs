using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.ViewModels.Catering;

/// <summary>
/// A row of the kitchen-issue screen: starts with a suggested amount to send now.
/// </summary>
public partial class CateringKitchenRow : ObservableObject
{
    public CateringKitchenRow(CateringKitchenLineDto line)
    {
        Line = line;
        // Suggests what is still needed, capped at stock on hand and never negative. Required 10,
        // Issued 4, OnHand 3 gives 3. Issued 12 gives 0.
        sendNow = Math.Max(0m, Math.Min(line.Required - line.Issued, line.OnHand));
    }

    public CateringKitchenLineDto Line { get; }

    public string Name => Line.Name;
    public string UnitName => Line.UnitName;
    public decimal Required => Line.Required;
    public decimal Issued => Line.Issued;
    public decimal OnHand => Line.OnHand;
    public decimal ToBuy => Line.ToBuy;
    /// <summary>
    /// The row counts as short whenever anything is left to buy.
    /// </summary>
    public bool IsShort => Line.ToBuy > 0;
    public string UsedIn => string.Join(", ", Line.Dishes);

    /// <summary>How much of it to take out of the kitchen now.</summary>
    [ObservableProperty] private decimal sendNow;
}
