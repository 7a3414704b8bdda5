using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>
/// An editable grid row for the shift roster — a worker plus one shift code per weekday. The worker
/// identity is carried along and never touched.
/// </summary>
public partial class RosterRow : ObservableObject
{
    public RosterRow(RosterRowDto d)
    {
        Dto = d;
        // Days must not be null, or ElementAtOrDefault throws.
        var days = d.Days;
        // A missing day gives a null cell. ToDto always writes exactly seven cells, so entries
        // past the seventh are dropped on save.
        _d0 = days.ElementAtOrDefault(0);
        _d1 = days.ElementAtOrDefault(1);
        _d2 = days.ElementAtOrDefault(2);
        _d3 = days.ElementAtOrDefault(3);
        _d4 = days.ElementAtOrDefault(4);
        _d5 = days.ElementAtOrDefault(5);
        _d6 = days.ElementAtOrDefault(6);
    }

    /// <summary>The underlying roster record (worker) this row belongs to.</summary>
    public RosterRowDto Dto { get; }
    public string FullName => Dto.FullName;

    // One cell per weekday.
    [ObservableProperty] private string _d0;
    [ObservableProperty] private string _d1;
    [ObservableProperty] private string _d2;
    [ObservableProperty] private string _d3;
    [ObservableProperty] private string _d4;
    [ObservableProperty] private string _d5;
    [ObservableProperty] private string _d6;

    /// <summary>The edited row to save — only the seven day cells changed; cells are sent through as-is.</summary>
    public RosterRowDto ToDto() => Dto with { Days = [D0, D1, D2, D3, D4, D5, D6] };
}
