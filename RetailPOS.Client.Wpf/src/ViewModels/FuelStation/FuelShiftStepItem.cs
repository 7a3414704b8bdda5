/*
 * Observable and record row types that hold a step with its title and current flag, a setup check
 * with its mark, an account choice with typed amount text, and a checklist tick.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>خطوة واحدة في شريط تقدم معالج الوردية — تتضمن اسم الخطوة والحالة.</summary>
public partial class FuelShiftStepItem : ObservableObject
{
    public FuelShiftStepItem(FuelShiftWizardStep step, string title)
    {
        Step = step;
        Title = title;
    }

    public FuelShiftWizardStep Step { get; }
    public string Title { get; }

    /// <summary>
    /// Only IsCurrent raises change notices; Step and Title are fixed at construction.
    /// </summary>
    [ObservableProperty]
    private bool isCurrent;
}

public sealed record SetupCheckRow(string Key, bool Done, string Text)
{
    /// <summary>
    /// Worked out on each read from Done.
    /// </summary>
    public string Mark => Done ? "✓" : "✗";
}

public partial class ExtraTakingRow : ObservableObject
{
    public RetailPOS.Client.Wpf.ViewModels.Shared.BankAccountChoice Account { get; } = new();
    /// <summary>
    /// Kept as raw text and not parsed here; it starts empty.
    /// </summary>
    [ObservableProperty] private string amountText = string.Empty;
}

/// <summary>بند في قائمة تحقق.</summary>
public partial class ChecklistItem : ObservableObject
{
    public ChecklistItem(string text)
    {
        Text = text;
    }

    public string Text { get; }

    [ObservableProperty]
    private bool isChecked;
}
