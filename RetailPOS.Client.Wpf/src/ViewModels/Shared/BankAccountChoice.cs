using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.ViewModels.Shared;

public partial class BankAccountChoice : ObservableObject
{
    public ObservableCollection<BankAccountOptionDto> Options { get; } = new();

    /// <summary>Payment modes that settle into a bank account rather than the till.</summary>
    public static bool UsesBankAccount(string? mode) =>
        mode is "Bank" or "Cheque" or "Card" or "Wallet" or "UpiQr";

    [ObservableProperty] private BankAccountOptionDto? selected;
    [ObservableProperty] private bool isVisible;

    private string? _mode;

    /// <summary>Loads the account options, keeping the current pick when still present.</summary>
    public async Task LoadAsync(IAccountingApiClient api)
    {
        // Capture the id before Options is cleared so the same account can be picked again from
        // the fresh list.
        var keep = Selected?.Id;
        IReadOnlyList<BankAccountOptionDto> fresh;
        // A failed fetch gives an empty list, which also hides the control.
        try { fresh = await api.GetBankAccountsAsync(); }
        catch { fresh = []; }

        Options.Clear();
        foreach (var o in fresh) Options.Add(o);
        // Falls back to the default account when the old pick is gone; null if neither exists.
        Selected = Options.FirstOrDefault(a => a.Id == keep)
                   ?? Options.FirstOrDefault(a => a.IsDefault);
        Refresh();
    }

    /// <summary>Switches mode and shows/hides the control accordingly.</summary>
    public void SetMode(string mode) { _mode = mode; Refresh(); }

    /// <summary>
    /// Hidden without options even for a bank mode, and hidden until SetMode is called because
    /// _mode starts null.
    /// </summary>
    private void Refresh() => IsVisible = Options.Count > 0 && UsesBankAccount(_mode);

    /// <summary>The account to settle into for the current mode, or null for cash/credit
    /// (or when no account is selected).</summary>
    public int? IdFor(string mode)
    {
        return UsesBankAccount(mode) ? Selected?.Id : null;
    }

    /// <summary>Selects an account by id (used when prefilling an existing document).</summary>
    public void Select(int? accountId)
    {
        if (accountId is int id)
        {
            var match = Options.FirstOrDefault(a => a.Id == id);
            // A null id or one not in Options leaves the current pick unchanged.
            if (match is not null) Selected = match;
        }
    }
}
