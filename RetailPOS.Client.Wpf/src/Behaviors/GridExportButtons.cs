/*
 * A horizontal pair of Print and Excel buttons that call GridExport.Print and GridExport.ExportCsv
 * on the grid set in Target, passing Title as the heading.
 */
using System.Windows;
using System.Windows.Controls;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.Behaviors;

/// <summary>Drop-in print + Excel button pair for a grid's own header row.</summary>
public sealed class GridExportButtons : StackPanel
{
    public static readonly DependencyProperty TargetProperty = DependencyProperty.Register(
        "Target", typeof(DataGrid), typeof(GridExportButtons));

    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        "Title", typeof(string), typeof(GridExportButtons));

    public DataGrid? Target
    {
        get => (DataGrid?)GetValue(TargetProperty);
        set => SetValue(TargetProperty, value);
    }

    public string? Title
    {
        get => (string?)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public GridExportButtons()
    {
        Orientation = Orientation.Horizontal;
        var loc = LocalizationService.Current;
        // Button labels come from the localization service once, when the control is created;
        // without it, English defaults are used.
        var print = new Button { Content = loc?["Grid.PrintButton"] ?? "Print", Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(6, 0, 0, 0) };
        // Target and Title are read when the button is clicked, so they can be bound or changed
        // later. With no Target set, a click does nothing.
        print.Click += (_, _) => { if (Target is { } g) GridExport.Print(g, Title); };
        var excel = new Button { Content = loc?["Grid.ExcelButton"] ?? "Excel", Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(6, 0, 0, 0) };
        excel.Click += (_, _) => { if (Target is { } g) GridExport.ExportCsv(g, Title); };
        Children.Add(print);
        Children.Add(excel);
    }
}
