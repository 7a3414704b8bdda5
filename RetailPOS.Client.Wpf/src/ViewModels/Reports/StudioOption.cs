namespace RetailPOS.Client.Wpf.ViewModels.Reports;

using RetailPOS.Application.DTOs;

// Option records for the report studio pickers.
public record StudioOption(int Value, string Label);

/// <summary>
/// Label doubles as ToString, so controls that display the object itself show the label.
/// </summary>
public record StudioFieldOption(string Key, string Label, string Category, StudioFieldKind Kind, bool IsCalculation, bool Sensitive)
{
    public override string ToString() => Label;
}
