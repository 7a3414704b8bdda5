/*
 * Lists, edits and deletes entries of one station register kind at a time through the routine API
 * client, with tanks, pumps and staff fetched once at construction to fill a link chooser.
 * Changing the kind rebuilds the chooser, clears the form and reloads. A version counter lets only
 * the newest load fill Entries and DueSoon. Save and delete check permissions first, then clear
 * the form and reload. Attachments go through AttachmentStore and are opened with the shell.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>
/// One logbook the station keeps on paper: what was done, what happened, what happens next, with
/// an attachment a paper book can never hold. Most kinds watch a date; the ones that also move cash
/// may post to Accounts.
/// </summary>
public partial class StationRegistersViewModel : ObservableObject
{
    private readonly IPumpRoutineApiClient _routine;
    private readonly IFuelStationApiClient _fuel;
    private readonly IUserManagementApiClient _users;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;
    private readonly Func<string, bool> _confirm;
    private List<TankDto> _tanks = [];
    private List<PumpDto> _pumps = [];
    private List<UserListItemDto> _staff = [];
    /// <summary>
    /// Raised by every LoadAsync call; a load whose number no longer matches has been overtaken and
    /// stops writing to the lists.
    /// </summary>
    private int _loadVersion;

    [ObservableProperty]
    private RegisterKindChoice selectedKind;

    [ObservableProperty]
    private DateTime fromDate = DateTime.Today.AddMonths(-3);

    [ObservableProperty]
    private DateTime toDate = DateTime.Today;

    [ObservableProperty]
    private StationRegisterDto? selectedEntry;

    [ObservableProperty]
    private int? editId;

    [ObservableProperty]
    private DateTime entryDate = DateTime.Today;

    [ObservableProperty]
    private string title = string.Empty;

    [ObservableProperty]
    private string? refNo;

    [ObservableProperty]
    private LinkChoice? link;

    [ObservableProperty]
    private string amountText = string.Empty;

    [ObservableProperty]
    private string quantityText = string.Empty;

    [ObservableProperty]
    private DateTime? dueDate;

    [ObservableProperty]
    private string? status;

    [ObservableProperty]
    private string? notes;

    [ObservableProperty]
    private string? photoPath;

    [ObservableProperty]
    private bool postToAccounts;

    [ObservableProperty]
    private string paymentMode = "Cash";

    [ObservableProperty]
    private string? statusMessage;

    [ObservableProperty]
    private bool isBusy;

    /// <summary>The kinds, in the order a paper book would put them.</summary>
    public static readonly string[] Kinds =
    [
        "TankCleaning", "Repair", "NozzleDown",
        "FireExtinguisher", "Licence", "Generator",
        "Electricity", "SafetyCheck", "Incident",
        "Asset", "Counterfeit", "CashPickup",
        "Attendance", "Roster", "Leave", "Training",
        "Uniform", "StaffAdvance", "StaffLoan",
        "ServiceJob", "TankTransfer"
    ];

    /// <summary>
    /// These sets pick both which list fills the link chooser and which id slot of the saved entry
    /// gets the link; a kind in none of them, such as Generator, has no chooser and saves no link.
    /// </summary>
    private static readonly HashSet<string> TankKinds = ["TankCleaning", "TankTransfer"];
    private static readonly HashSet<string> PumpKinds = ["Repair", "NozzleDown"];
    private static readonly HashSet<string> StaffKinds =
    [
        "Attendance", "Roster", "Leave", "Training",
        "Uniform", "StaffAdvance", "StaffLoan",
        "CashPickup", "Counterfeit"
    ];

    public StationRegistersViewModel(IPumpRoutineApiClient routine, IFuelStationApiClient fuel,
        IUserManagementApiClient users, PermissionContext permissions, LocalizationService loc,
        Func<string, bool>? confirm = null)
    {
        _routine = routine;
        _fuel = fuel;
        _users = users;
        _permissions = permissions;
        _loc = loc;
        // A delegate passed in replaces the prompt asked before a delete.
        _confirm = confirm ?? ConfirmPrompt.Ask;
        // Each key looks up its label and hint under the Register.Kind. and Register.Hint.
        // prefixes, so KindChoices keeps the order of Kinds.
        KindChoices = Kinds.Select(k => new RegisterKindChoice(k, loc["Register.Kind." + k], loc["Register.Hint." + k]))
            .ToList();
        // Setting the field bypasses the generated setter, so OnSelectedKindChanged does not run
        // here; the first load comes from InitAsync instead.
        selectedKind = KindChoices[0];
        // Not awaited: the constructor returns before the lists arrive, and InitAsync reports its
        // own failures through StatusMessage.
        InitAsync();
    }

    /// <summary>The kind a window was opened on.</summary>
    public string? PreselectKind
    {
        set
        {
            // A null or unknown key leaves the current kind; a match goes through the property, so
            // links, form and entries all refresh.
            var match = KindChoices.FirstOrDefault(k => k.Key == value);
            if (match is not null)
            {
                SelectedKind = match;
            }
        }
    }

    public IReadOnlyList<RegisterKindChoice> KindChoices { get; }
    public ObservableCollection<StationRegisterDto> Entries { get; } = [];
    public ObservableCollection<StationRegisterDto> DueSoon { get; } = [];
    public ObservableCollection<LinkChoice> LinkChoices { get; } = [];

    /// <summary>The ways a payment can be asked and answered; cash is the default.</summary>
    public IReadOnlyList<string> PaymentModes { get; } = ["Cash", "Bank", "Cheque", "Wallet"];

    /// <summary>Only a kind that names an amount may offer to post to Accounts.</summary>
    public bool CanPost => SelectedKind.Key is "Counterfeit" or "Electricity" or "Repair" or "TankCleaning"
        or "StaffAdvance" or "FireExtinguisher" or "Licence" or "Uniform" or "Training" or "Incident"
        or "StaffLoan" or "CashPickup" or "ServiceJob" or "Asset";

    /// <summary>True where the kind is read against a tank, a pump or staff.</summary>
    public bool HasLink => LinkChoices.Count > 0;

    private async Task InitAsync()
    {
        try
        {
            var tanks = await _fuel.GetTanksAsync();
            // Only active tanks and users are offered; every pump is kept.
            _tanks = tanks.Where(t => t.IsActive).ToList();
            var pumps = await _fuel.GetPumpsAsync();
            _pumps = pumps.ToList();
            var users = await _users.GetUsersAsync();
            _staff = users.Where(u => u.IsActive).OrderBy(u => u.FullName).ToList();
            // Runs only after all three lists are set, so until then the chooser for the first
            // kind is empty.
            FillLinks();
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    /// <summary>The chooser holds the one register the picked kind can be read against.</summary>
    private void FillLinks()
    {
        // Cleared first so switching from a tank kind to a staff kind leaves no tanks behind.
        LinkChoices.Clear();
        var kind = SelectedKind.Key;
        if (TankKinds.Contains(kind))
        {
            foreach (var tank in _tanks)
            {
                LinkChoices.Add(new LinkChoice(tank.Id, tank.Name));
            }
        }
        else if (PumpKinds.Contains(kind))
        {
            foreach (var pump in _pumps)
            {
                LinkChoices.Add(new LinkChoice(pump.Id, pump.Name));
            }
        }
        else if (StaffKinds.Contains(kind))
        {
            foreach (var user in _staff)
            {
                LinkChoices.Add(new LinkChoice(user.Id, user.FullName));
            }
        }
        // HasLink is computed from the count and has no notification of its own, so it is raised
        // here.
        OnPropertyChanged(nameof(HasLink));
    }

    partial void OnSelectedKindChanged(RegisterKindChoice value)
    {
        // CanPost depends only on the kind, so it must be raised on every kind change.
        OnPropertyChanged(nameof(CanPost));
        FillLinks();
        // The form is cleared so an entry of the old kind is not left open for saving under the
        // new one.
        New();
        // Not awaited; the version check in LoadAsync keeps an older load from overwriting this
        // one.
        LoadAsync();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        // Example: load A takes version 1, a kind switch starts load B with version 2; when A
        // resumes, 1 differs from 2, so A returns without adding rows and leaves IsBusy for B to
        // clear.
        var version = ++_loadVersion;
        try
        {
            // Cleared before the await, so the list stays empty while rows are fetched.
            Entries.Clear();
            var rows = await _routine.GetRegisterAsync(SelectedKind.Key, FromDate, ToDate);
            if (version != _loadVersion)
            {
                return;
            }
            foreach (var row in rows)
            {
                Entries.Add(row);
            }
            DueSoon.Clear();
            // The due list is fetched without the selected kind or the date range.
            var due = await _routine.GetRegisterDueAsync(30);
            if (version != _loadVersion)
            {
                return;
            }
            foreach (var row in due)
            {
                DueSoon.Add(row);
            }
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            // A stale load must not clear IsBusy while the newer one is still running.
            if (version == _loadVersion)
            {
                IsBusy = false;
            }
        }
    }

    [RelayCommand]
    private void New()
    {
        EditId = null;
        SelectedEntry = null;
        EntryDate = DateTime.Today;
        Title = string.Empty;
        // The chained assignment sets all four to null.
        RefNo = PhotoPath = Notes = Status = null;
        Link = null;
        AmountText = QuantityText = string.Empty;
        DueDate = null;
        PostToAccounts = false;
    }

    /// <summary>Loads the entry back for a correction.</summary>
    partial void OnSelectedEntryChanged(StationRegisterDto? value)
    {
        // Null arrives when New clears the selection; returning keeps the blank form.
        if (value is null)
        {
            return;
        }
        EditId = value.Id;
        EntryDate = value.EntryDate;
        Title = value.Title;
        RefNo = value.RefNo;
        // Matches the first non-null of tank, pump and user id against the current choices; an id
        // missing from them, such as an inactive tank's, leaves Link null.
        Link = LinkChoices.FirstOrDefault(l => l.Id == (value.TankId ?? value.PumpId ?? value.UserId));
        // Zero shows as an empty box, and an empty box saves back as zero; 12.50 shows as 12.5 and
        // 40 as 40.
        AmountText = value.Amount == 0 ? string.Empty : value.Amount.ToString("0.##");
        QuantityText = value.Quantity == 0 ? string.Empty : value.Quantity.ToString("0.##");
        DueDate = value.DueDate;
        Status = value.Status;
        Notes = value.Notes;
        PhotoPath = value.PhotoPath;
        // An entry that already carries a voucher number shows as posted.
        PostToAccounts = value.VoucherNo is not null;
    }

    /// <summary>
    /// Takes a receipt, a report or a certificate into the station's own files, so the logbook keeps
    /// the proof and not just a line to say it existed.
    /// </summary>
    [RelayCommand]
    private void AttachPhoto()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Pictures and PDF|*.jpg;*.jpeg;*.png;*.bmp;*.pdf|All files|*.*"
        };
        // ShowDialog returns a nullable bool, so both cancel (false) and null end here.
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        try
        {
            // On failure the previous path is kept and only the message changes.
            PhotoPath = AttachmentStore.Save(dialog.FileName, "Registers");
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void OpenPhoto()
    {
        // A missing file is ignored without any message.
        if (string.IsNullOrEmpty(PhotoPath) || !File.Exists(PhotoPath))
        {
            return;
        }
        // Shell execute opens the file with whatever program is associated with its extension.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(PhotoPath) { UseShellExecute = true });
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // A new entry needs the add right; an existing one needs the edit right.
        if (!(EditId is null ? _permissions.CanAdd(PermissionModule.FuelStation) : _permissions.CanEdit(PermissionModule.FuelStation)))
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        decimal amount = 0, quantity = 0;
        // A blank box means zero; TryParse reads the text with the current culture.
        if (!string.IsNullOrWhiteSpace(AmountText) && !decimal.TryParse(AmountText, out amount))
        {
            StatusMessage = "Enter a valid amount.";
            return;
        }
        if (!string.IsNullOrWhiteSpace(QuantityText) && !decimal.TryParse(QuantityText, out quantity))
        {
            StatusMessage = _loc["Register.BadQuantity"];
            return;
        }
        var kind = SelectedKind.Key;
        var linkId = Link?.Id;
        try
        {
            // The link id goes only into the slot matching the kind's set, and the fourth id slot
            // is always null; posting needs both the tick and CanPost, so a tick is ignored for
            // other kinds. PaymentMode is not reset by New and carries over to the next entry.
            await _routine.SaveRegisterEntryAsync(new SaveStationRegisterDto(
                EditId, kind, EntryDate, Title, RefNo,
                TankKinds.Contains(kind) ? linkId : null,
                PumpKinds.Contains(kind) ? linkId : null,
                null,
                StaffKinds.Contains(kind) ? linkId : null,
                amount, quantity, DueDate, Status, Notes, PhotoPath,
                PostToAccounts && CanPost, PaymentMode, null));
            // The reload is awaited so the saved row is listed before the message is set.
            New();
            await LoadAsync();
            StatusMessage = _loc["CashDrops.Saved"];
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        // Nothing happens unless an entry is loaded for editing; the id is captured here.
        if (EditId is not { } id)
        {
            return;
        }
        if (!_permissions.CanDelete(PermissionModule.FuelStation))
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        // The title is placed into the localized prompt; declining leaves the entry and form
        // untouched.
        if (!_confirm(string.Format(_loc["Register.ConfirmDelete"], Title)))
        {
            return;
        }
        try
        {
            await _routine.DeleteRegisterEntryAsync(id);
            // As after a save, the form is cleared and the list reloaded so the deleted row
            // disappears.
            New();
            await LoadAsync();
            StatusMessage = "Deleted.";
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }
}
