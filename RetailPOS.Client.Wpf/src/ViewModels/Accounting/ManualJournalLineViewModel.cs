using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;
using System.Collections.ObjectModel;

namespace RetailPOS.Client.Wpf.ViewModels.Accounting;

/// <summary>
/// One editable DR/CR line inside <see cref="ManualJournalEntryViewModel"/>'s grid. Every line
/// shares the same <see cref="AccountOptions"/> collection reference passed in from the
/// parent ViewModel, so a newly added account appears in every existing row's picker too.
/// </summary>
public partial class ManualJournalLineViewModel : ObservableObject
{
    [ObservableProperty] private AccountDto? account;
    /// <summary>
    /// Debit and credit are separate fields; nothing here stops both being non-zero on one line.
    /// </summary>
    [ObservableProperty] private decimal debitAmount;
    [ObservableProperty] private decimal creditAmount;

    /// <summary>
    /// No setter: the reference is fixed at construction, so replacing the parent's collection
    /// later would not reach existing lines.
    /// </summary>
    public ObservableCollection<AccountDto> AccountOptions { get; }

    public ManualJournalLineViewModel(ObservableCollection<AccountDto> accountOptions)
    {
        AccountOptions = accountOptions;
    }
}
