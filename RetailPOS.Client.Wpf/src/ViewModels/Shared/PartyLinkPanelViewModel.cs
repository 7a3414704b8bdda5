using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Shared;

/// <summary>
/// The link panel on a customer or a supplier, and the "set off" that a link makes possible.
///
/// This panel either creates the matching card on the other side or points one party at an existing
/// card on the other side, so that sales and purchases net off.
///
/// One panel serves both masters: on a customer it lets you create or choose a supplier, on a
/// supplier it lets you create or choose a customer. <see cref="IsCustomerSide"/> says which you are.
/// </summary>
public partial class PartyLinkPanelViewModel : ObservableObject
{
    private readonly IPartyLinkApiClient _api;
    private readonly ICustomerApiClient _customers;
    private readonly ISupplierApiClient _suppliers;
    private readonly PermissionContext _permissions;
    private readonly Func<Func<Task>, Task> _runExclusive;

    /// <summary>The existing cards on the other side, offered by <see cref="ChooseExistingCommand"/>.</summary>
    public ObservableCollection<PartyLinkCandidate> Candidates { get; } = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasParty), nameof(IsNewParty))] private int? partyId;

    /// <summary>Create the linked card on the other side along with this one, when this card is saved.</summary>
    [ObservableProperty] private bool alsoOtherSide;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsLinked), nameof(IsNotLinked), nameof(LinkedName), nameof(CanSetOff))]
    private PartyLinkDto? link;

    [ObservableProperty] private PartyLinkCandidate? selectedCandidate;

    [ObservableProperty] private decimal setOffAmount;
    [ObservableProperty] private DateTime setOffDate = DateTime.Today;
    [ObservableProperty] private string? setOffNotes;
    [ObservableProperty] private string? statusMessage;

    /// <summary>While true the panel shows the list of existing cards to link to, instead of the action buttons.</summary>
    [ObservableProperty] private bool isChoosing;

    public PartyLinkPanelViewModel(
        bool customerSide,
        IPartyLinkApiClient api,
        ICustomerApiClient customers,
        ISupplierApiClient suppliers,
        PermissionContext permissions,
        Func<Func<Task>, Task> runExclusive)
    {
        IsCustomerSide = customerSide;
        _api = api;
        _customers = customers;
        _suppliers = suppliers;
        _permissions = permissions;
        _runExclusive = runExclusive;
    }

    public bool IsCustomerSide { get; }
    public bool IsSupplierSide => !IsCustomerSide;

    public bool IsNewParty => !PartyId.HasValue;
    public bool HasParty => PartyId.HasValue;
    public bool IsLinked => Link is not null;
    public bool IsNotLinked => Link is null;

    public string LinkedName => Link is null
        ? string.Empty
        : IsCustomerSide ? $"{Link.SupplierName} ({Link.SupplierCode})" : $"{Link.CustomerName} ({Link.CustomerCode})";

    /// <summary>
    /// False both when there is no link and when nothing can be netted off.
    /// </summary>
    public bool CanSetOff => Link is { MaxSetOff: > 0 };

    /// <summary>
    /// Edit rights on either master are enough to change a link.
    /// </summary>
    private bool CanChangeLink =>
        _permissions.CanEdit(PermissionModule.CustomerManagement) ||
        _permissions.CanEdit(PermissionModule.SupplierManagement);

    /// <summary>
    /// Load the link for the party being edited, or reset the panel for a new one. Call after the
    /// form's own load, and again after saving a new party has given it an id.
    /// </summary>
    public Task LoadAsync(int? partyId)
        => _runExclusive(async () =>
        {
            PartyId = partyId;
            // Only a new party can create its other side on save, so a loaded party never carries
            // the tick over.
            if (partyId.HasValue) AlsoOtherSide = false;
            IsChoosing = false;
            StatusMessage = null;
            await RefreshCoreAsync();
        });

    private async Task RefreshCoreAsync()
    {
        // With no id there is nothing to look up, so the link and amount are reset.
        if (PartyId is not { } id) { Link = null; SetOffAmount = 0; return; }
        Link = IsCustomerSide
            ? await _api.GetForCustomerAsync(id)
            : await _api.GetForSupplierAsync(id);
        // Defaults to the largest amount that can be set off, or 0 when there is no link.
        SetOffAmount = Link?.MaxSetOff ?? 0;
    }

    /// <summary>
    /// Called by the form once a new party has been saved and has an id: if "create the other side"
    /// is ticked, create the linked card now. Returns a message for the save result, or null.
    /// </summary>
    public async Task<string?> CreateOtherSideForNewAsync(int newPartyId)
    {
        if (!AlsoOtherSide) return null;
        // Cleared before the permission check and the call, so one save triggers at most one
        // attempt, and a failure is not retried on a later save.
        AlsoOtherSide = false;

        // The party is already saved at this point, so the outcome is returned as a message
        // instead of being thrown.
        if (!CanChangeLink)
            return $"It was not set up as a {(IsCustomerSide ? "supplier" : "customer")} too - " +
                   "you don't have permission to change customers or suppliers.";
        try
        {
            var created = IsCustomerSide
                ? await _api.CreateSupplierForCustomerAsync(newPartyId)
                : await _api.CreateCustomerForSupplierAsync(newPartyId);
            return IsCustomerSide
                ? $"Also created as supplier {created.SupplierName} ({created.SupplierCode}) and linked."
                : $"Also created as customer {created.CustomerName} ({created.CustomerCode}) and linked.";
        }
        catch (Exception ex)
        {
            return $"It was saved, but could not be set up on the other side: {ex.Message}";
        }
    }

    [RelayCommand]
    private Task CreateOtherSideAsync() => Run(async id =>
    {
        Link = IsCustomerSide
            ? await _api.CreateSupplierForCustomerAsync(id)
            : await _api.CreateCustomerForSupplierAsync(id);
        SetOffAmount = Link.MaxSetOff;
        StatusMessage = IsCustomerSide
            ? $"Supplier {Link.SupplierName} ({Link.SupplierCode}) created and linked."
            : $"Customer {Link.CustomerName} ({Link.CustomerCode}) created and linked.";
    });

    [RelayCommand]
    private Task ChooseExistingAsync() => Run(async _ =>
    {
        Candidates.Clear();
        // Either search client may be null; then the list stays empty for that side.
        if (IsCustomerSide && _suppliers is not null)
        {
            foreach (var s in (await _suppliers.SearchAsync()).Where(s => s.IsActive).OrderBy(s => s.Name))
                Candidates.Add(new PartyLinkCandidate(s.Id, s.Code, s.Name));
        }
        if (IsSupplierSide && _customers is not null)
        {
            foreach (var c in (await _customers.SearchAsync()).Where(c => c.IsActive).OrderBy(c => c.Name))
                Candidates.Add(new PartyLinkCandidate(c.Id, c.Code, c.Name));
        }
        // Set only after the list has loaded, so a failed search leaves the action buttons
        // showing.
        IsChoosing = true;
    });

    [RelayCommand]
    private Task LinkSelectedAsync() => Run(async id =>
    {
        // Without a selection, nothing is called and the list stays open.
        if (SelectedCandidate is null)
        {
            StatusMessage = IsCustomerSide ? "Choose the supplier to link." : "Choose the customer to link.";
            return;
        }

        // The route takes (customerId, supplierId) in that fixed order on both sides.
        Link = IsCustomerSide
            ? await _api.LinkAsync(id, SelectedCandidate.Id)
            : await _api.LinkAsync(SelectedCandidate.Id, id);
        SetOffAmount = Link.MaxSetOff;
        IsChoosing = false;
        StatusMessage = null;
    });

    [RelayCommand]
    private Task UnlinkAsync() => Run(async _ =>
    {
        if (Link is null) return;
        // Links are removed by customer id on both sides.
        await _api.UnlinkAsync(Link.CustomerId);
        Link = null;
        StatusMessage = null;
    });

    [RelayCommand]
    private Task SetOffAsync() => _runExclusive(async () =>
    {
        if (Link is null) return;

        // Both permissions are needed, because a set-off records a receipt and a payment. It
        // deliberately skips Run, so it does not need CanChangeLink.
        if (!_permissions.CanAdd(PermissionModule.CustomerReceipt) ||
            !_permissions.CanAdd(PermissionModule.SupplierPayment))
        {
            StatusMessage = "You don't have permission to record customer receipts and supplier payments.";
            return;
        }

        try
        {
            // Taken before SetOffAmount is replaced by the new maximum, so the message reports the
            // amount sent. For example, if 150.00 is sent and the new maximum is 0, it still says
            // "Set off 150.00".
            var amount = SetOffAmount;
            // Also keyed by customer id on both sides. The result replaces Link, so the balances
            // shown are the ones after the set-off.
            var result = await _api.SetOffAsync(Link.CustomerId, amount, SetOffDate, SetOffNotes);
            Link = result;
            SetOffAmount = result.MaxSetOff;
            SetOffNotes = null;
            StatusMessage = $"Set off {amount:N2}. Now owed to us {result.Receivable:N2}, owed by us {result.Payable:N2}.";
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    });

    /// <summary>
    /// Every link-changing command goes through here. With no id yet (an unsaved party) it returns
    /// silently, and a failure becomes the status message instead of escaping the command.
    /// </summary>
    private Task Run(Func<int, Task> action) => _runExclusive(async () =>
    {
        if (PartyId is not { } id) return;
        if (!CanChangeLink)
        {
            StatusMessage = "You don't have permission to change customers or suppliers.";
            return;
        }

        try { await action(id); }
        catch (Exception ex) { StatusMessage = ex.Message; }
    });
}
