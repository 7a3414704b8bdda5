using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Enums;
using RetailPOS.Domain.Pricing;

namespace RetailPOS.Client.Wpf.ViewModels.Sales;

/// <summary>Rows for the Mixed-payment modal — one per payment leg of the bill.</summary>
public partial class SplitPaymentViewModel : ObservableObject
{
    /// <summary>The modes a split can use, in the order shown.</summary>
    public IReadOnlyList<SplitModeOption> Modes { get; } = new[]
    {
        new SplitModeOption(nameof(PaymentMode.Cash), "Common.Cash"),
        new SplitModeOption(nameof(PaymentMode.Card), "Common.Card"),
        new SplitModeOption(nameof(PaymentMode.Bank), "UI.Split.Bank"),
        new SplitModeOption(nameof(PaymentMode.Wallet), "Common.Wallet"),
        new SplitModeOption(nameof(PaymentMode.UpiQr), "UI.Split.UpiQr"),
        new SplitModeOption(nameof(PaymentMode.Cheque), "UI.Split.Cheque"),
    };

    private readonly IReadOnlyList<BankAccountOptionDto> _bankAccounts;

    public SplitPaymentViewModel(
        decimal total,
        bool isPurchase,
        IEnumerable<PaymentPartDto>? existing = null,
        IReadOnlyList<BankAccountOptionDto>? bankAccounts = null)
    {
        Total = total;
        IsPurchase = isPurchase;
        // Each row gets the same account list, so an absent list is replaced by an empty one
        // rather than passed on as null.
        _bankAccounts = bankAccounts ?? Array.Empty<BankAccountOptionDto>();

        foreach (var part in existing ?? Array.Empty<PaymentPartDto>())
        {
            // Reopened parts are rebuilt as rows with their account id, so the bank choice
            // survives a second visit.
            Rows.Add(NewRow(part.Mode, part.Amount, part.Reference, part.MoneyAccountId));
        }

        // A split is paying *part*, so two rows is the default to open on. When the modal
        // is reopened the rows already carry the bill's parts, so this does not double up.
        if (Rows.Count == 0)
        {
            Rows.Add(NewRow(nameof(PaymentMode.Cash), 0m, null));
            Rows.Add(NewRow(nameof(PaymentMode.Card), 0m, null));
        }

        // Run once on open so the totals, error and Accept state match the starting rows before
        // the cashier types anything.
        Recalculate();
    }

    public decimal Total { get; }

    public bool IsPurchase { get; }

    public ObservableCollection<SplitPartRowViewModel> Rows { get; } = new();

    /// <summary>
    /// The parts the screen should settle with — <c>null</c> until the cashier taps
    /// Accept, and left unset on a cancel, so a dismissed modal never changes the split.
    /// Only meaningful when the dialog returned <c>true</c>.
    /// </summary>
    public IReadOnlyList<PaymentPartDto>? Result { get; private set; }

    /// <summary>Raised once the modal should close; carries whether the cashier accepted.</summary>
    public event EventHandler<bool>? CloseRequested;

    private SplitPartRowViewModel NewRow(
        string mode,
        decimal amount,
        string? reference,
        int? moneyAccountId = null) =>
        new(mode, amount, reference, Recalculate, _bankAccounts, moneyAccountId);

    // -- the running total -------------------------------------------------

    [ObservableProperty] private decimal paid;
    [ObservableProperty] private decimal change;
    [ObservableProperty] private decimal onAccount;
    [ObservableProperty] private string? error;
    [ObservableProperty] private bool canAccept;

    /// <summary>
    /// Recomputes what the tendered parts amount to, the change a cash overpayment would
    /// return, or what is still owed — and whether Accept is allowed yet. Uses
    /// <see cref="SplitPayment.Resolve"/> to decide whether the split settles the bill.
    /// </summary>
    private void Recalculate()
    {
        // Only rows above zero are counted and resolved, so a blank or zero row neither adds to
        // Paid nor becomes a tendered part.
        var typed = Rows.Where(r => r.Amount > 0m).ToList();
        Paid = typed.Sum(r => r.Amount);

        try
        {
            // An amount that does not parse blocks Accept even when the valid rows already settle
            // the bill; the message is shown as the error.
            if (Rows.Any(r => !r.AmountIsValid))
            {
                throw new InvalidOperationException("One of the amounts is not a number.");
            }

            // Change is allowed only on a sale, so on a purchase any overpayment makes Resolve
            // throw and Accept stays off.
            var resolved = SplitPayment.Resolve(
                Total,
                typed.Select(r => new PaymentPart(Enum.Parse<PaymentMode>(r.Mode), r.Amount, r.Reference))
                    .ToList(),
                allowChange: !IsPurchase);

            Change = resolved.Change;
            OnAccount = resolved.OnAccount;
            Error = null;
            CanAccept = true;
        }
        catch (InvalidOperationException ex)
        {
            // The split neither covers the bill nor leaves cash it may hand back — say what
            // is missing, and leave the bill's parts exactly as they were.
            Change = 0m;
            // On failure the shortfall is shown as owed, floored at zero, so an overpaid purchase
            // reads as nothing owed rather than a negative amount.
            OnAccount = Math.Max(0m, Total - Paid);
            Error = ex.Message;
            CanAccept = false;
        }

        // Accept's enabled state reads CanAccept, so the command must be told after every
        // recalculation or the button keeps its old state.
        AcceptCommand.NotifyCanExecuteChanged();
    }

    // -- row actions --------------------------------------------------------

    [RelayCommand]
    private void AddPart()
    {
        // Offer a mode the bill is not already tendered in first. Falls back to Card only
        // when every mode is already in use.
        var used = Rows.Select(r => r.Mode).ToHashSet();
        // Modes lists names, so FirstOrDefault yields null once every mode is used, and the
        // fallback then adds a second Card row.
        var next = Modes.Select(m => m.Mode).FirstOrDefault(m => !used.Contains(m)) ?? nameof(PaymentMode.Card);

        // The new part seeds the gap it is asked to close, so adding one is usually a single
        // typed amount away from balancing.
        Rows.Add(NewRow(next, Math.Max(0m, Total - Paid), null));
        Recalculate();
    }

    [RelayCommand]
    private void RemovePart(SplitPartRowViewModel? row)
    {
        if (row is null)
        {
            return;
        }

        Rows.Remove(row);
        Recalculate();
    }

    [RelayCommand]
    private void FillRest(SplitPartRowViewModel? row)
    {
        if (row is null)
        {
            return;
        }

        // Fill what the bill still needs once the *other* parts are counted — a cashier
        // closing out the last of a split names the rest, not an amount they typed already.
        var othersPaid = Rows.Where(r => !ReferenceEquals(r, row)).Sum(r => r.Amount);
        // Setting the text rather than the amount goes through the row's parsing, which calls
        // Recalculate itself. With others at 4000 on a 7000 bill, this fills "3000".
        row.AmountText = Math.Max(0m, Total - othersPaid).ToString("0.##");
    }

    [RelayCommand(CanExecute = nameof(CanAccept))]
    private void Accept()
    {
        // Only the parts worth counting — a row left at zero must not reach the receipt.
        Result = Rows
            .Where(r => r.Amount > 0m)
            .Select(r => new PaymentPartDto(
                r.Mode,
                r.Amount,
                string.IsNullOrWhiteSpace(r.Reference) ? null : r.Reference.Trim(),
                r.ShowBank ? r.BankAccount?.Id : null))
            .ToList();

        // Result is set before closing, so the listener can read it as soon as it sees true.
        CloseRequested?.Invoke(this, true);
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, false);
}
