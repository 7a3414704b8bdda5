using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Shared;

namespace RetailPOS.Client.Wpf.ViewModels.Sales;

/// <summary>One tendered leg inside the sale-time split dialog: mode + amount + reference —
/// and, for a bank mode, the terminal it landed on.</summary>
public partial class SplitPartRowViewModel : ObservableObject
{
    private readonly Action _changed;

    public SplitPartRowViewModel(string mode, decimal amount, string reference, Action changed,
        IReadOnlyList<BankAccountOptionDto>? bankAccounts = null, int? moneyAccountId = null)
    {
        _changed = changed;
        this.mode = mode;
        // Zero or negative starts blank rather than showing 0, and "0.##" keeps at most two
        // decimals, e.g. 12.5 shows as "12.5".
        amountText = amount > 0 ? amount.ToString("0.##") : string.Empty;
        this.reference = reference ?? string.Empty;
        // An empty list keeps ShowBank false and the terminal null without null checks elsewhere.
        BankAccounts = bankAccounts ?? Array.Empty<BankAccountOptionDto>();
        // Restore the previously chosen terminal on re-open, falling back to the default.
        bankAccount = BankAccounts.FirstOrDefault(a => a.Id == moneyAccountId)
                      ?? BankAccounts.FirstOrDefault(a => a.IsDefault);
    }

    public IReadOnlyList<BankAccountOptionDto> BankAccounts { get; }
    /// <summary>
    /// Needs both terminals to choose from and a mode that takes one; Mode changes raise this flag.
    /// </summary>
    public bool ShowBank => BankAccounts.Count > 0 && BankAccountChoice.UsesBankAccount(Mode);

    [ObservableProperty] private BankAccountOptionDto? bankAccount;

    // A change to Mode / AmountText refreshes its dependent flag and tells the owner,
    // so the owner re-validates the split on every edit.
    [ObservableProperty]
    private string mode;

    /// <summary>Raw text, not a decimal.</summary>
    [ObservableProperty]
    private string amountText;

    [ObservableProperty] private string reference;

    /// <summary>Culture-lenient parse; zero when the text doesn't parse.</summary>
    public decimal Amount => NumberParser.TryParse(AmountText, out var value) ? value : 0m;

    /// <summary>False only for a non-blank entry that parses to nothing (a typo or a
    /// paste artifact) — blank is just an unfilled line and stays neutral.</summary>
    public bool AmountIsValid =>
        string.IsNullOrWhiteSpace(AmountText) || NumberParser.TryParse(AmountText, out _);

    partial void OnModeChanged(string value)
    {
        OnPropertyChanged(nameof(ShowBank));
        // Every edit, including the generated setters firing from user input, tells the owner so
        // split totals are rechecked.
        _changed();
    }

    /// <summary>
    /// Not raised from the constructor, since the backing field is set directly there before the
    /// row is attached.
    /// </summary>
    partial void OnAmountTextChanged(string value)
    {
        OnPropertyChanged(nameof(AmountIsValid));
        _changed();
    }
}
