/*
 * Drives a fuel trip screen: it loads either the active trips or a date- and status-filtered list
 * into Trips, and selecting a row fetches that trip's detail into Detail. Dispatch, complete and
 * cancel all go through RunAsync, which checks permission, calls the API with the detail's id,
 * reports the outcome in StatusMessage, then reloads the list and the detail. Cancelling takes two
 * steps: OpenCancelPrompt shows the prompt, and ConfirmCancelAsync requires a reason before it
 * runs. API failures are caught and shown as text rather than thrown.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Core.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelDistribution;

/// <summary>
/// The fuel trip ledger: a filterable list of trips and a detail pane for
/// the selected one, from which it can be dispatched, completed or cancelled
/// and its purchase invoice printed.
/// </summary>
public partial class FuelTripsViewModel : ObservableObject
{
    private readonly IFuelDistributionApiClient _api;
    private readonly PermissionContext _permissions;
    private readonly UserSessionService _session;
    /// <summary>
    /// Optional; when it is null, printing does nothing.
    /// </summary>
    private readonly IA4InvoicePrintService? _print;

    public ObservableCollection<FuelTripListItemDto> Trips { get; } = new();
    /// <summary>
    /// The empty first entry means no status filter; LoadAsync sends null for it.
    /// </summary>
    public IReadOnlyList<string> StatusOptions { get; } = ["", "Loaded", "InTransit",
        "PartiallyDelivered", "FullyDelivered", "Completed", "Cancelled"];

    [ObservableProperty] private DateTime fromDate = DateTime.Today.AddDays(-30);
    [ObservableProperty] private DateTime toDate = DateTime.Today;
    [ObservableProperty] private string statusFilter = string.Empty;
    [ObservableProperty] private bool activeOnly = true;

    [ObservableProperty] private FuelTripListItemDto? selectedTrip;
    [ObservableProperty] private FuelTripDetailDto? detail;
    [ObservableProperty] private string statusMessage = string.Empty;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private bool isCancelPromptOpen;
    [ObservableProperty] private string cancelReason = string.Empty;

    public FuelTripsViewModel(IFuelDistributionApiClient api, PermissionContext permissions,
        UserSessionService session, IA4InvoicePrintService? print = null)
    {
        _api = api;
        _permissions = permissions;
        _session = session;
        _print = print;
        // Starts the first load without awaiting it; errors land in StatusMessage.
        _ = LoadAsync();
    }

    partial void OnActiveOnlyChanged(bool value) => _ = LoadAsync();
    partial void OnSelectedTripChanged(FuelTripListItemDto? value) => _ = LoadDetailAsync(value?.Id);
    /// <summary>
    /// IsDetailActive is computed, so it must be raised by hand whenever Detail changes.
    /// </summary>
    partial void OnDetailChanged(FuelTripDetailDto? value) => OnPropertyChanged(nameof(IsDetailActive));

    /// <summary>
    /// False when there is no detail, or when the trip is Completed or Cancelled.
    /// </summary>
    public bool IsDetailActive => Detail is { Status: not "Completed" and not "Cancelled" };

    private async Task LoadDetailAsync(int? id)
    {
        // A null id clears the pane; on failure the previous Detail stays shown.
        try { Detail = id is null ? null : await _api.GetTripAsync(id.Value); }
        catch (Exception ex) { StatusMessage = $"Could not load the trip: {ex.Message}"; }
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            var selected = SelectedTrip?.Id;
            // With ActiveOnly set, the dates and status filter are not used.
            var rows = ActiveOnly
                ? await _api.GetActiveTripsAsync()
                : await _api.GetTripsAsync(new FuelReportFilterDto(
                    FromDate, ToDate, null, null, null, null, null,
                    string.IsNullOrEmpty(StatusFilter) ? null : StatusFilter));

            Trips.Clear();
            foreach (var t in rows) Trips.Add(t);
            // Keeps the user's row by id across reloads, e.g. trip 7 stays selected if it is still
            // listed; otherwise the first row is selected, or null when the list is empty.
            SelectedTrip = Trips.FirstOrDefault(t => t.Id == selected) ?? Trips.FirstOrDefault();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load trips: {ex.Message}";
        }
        finally { IsBusy = false; }
    }

    private async Task RunAsync(Func<int, Task<FuelTripDetailDto>> action,
        PermissionModule module, bool approve, string done)
    {
        if (Detail is null) return;

        // Dispatch and complete need approve rights, while cancel needs delete rights.
        var allowed = approve ? _permissions.CanApprove(module) : _permissions.CanDelete(module);
        if (!allowed)
        {
            StatusMessage = "You don't have permission to do this.";
            return;
        }

        IsBusy = true;
        try
        {
            var updated = await action(Detail.Id);
            // The message's {0} takes the trip number, so TripNo 42 gives "Trip 42 dispatched."
            StatusMessage = string.Format(done, updated.TripNo);
            await LoadAsync();
            // Loads the updated trip into the detail pane by the id the action returned.
            await LoadDetailAsync(updated.Id);
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private Task DispatchAsync() => RunAsync(id => _api.DispatchTripAsync(id),
        PermissionModule.FuelDistribution, approve: true,
        done: "Trip {0} dispatched.");

    [RelayCommand]
    private Task CompleteAsync() => RunAsync(id => _api.CompleteTripAsync(id),
        PermissionModule.FuelDistribution, approve: true,
        done: "Trip {0} completed - the tanker is available again.");

    [RelayCommand]
    private async Task PrintPurchaseInvoiceAsync()
    {
        if (Detail is null || _print is null) return;
        try { await _print.ShowPurchaseInvoiceAsync(Detail.PurchaseInvoiceId); }
        catch (Exception ex) { StatusMessage = $"Could not print: {ex.Message}"; }
    }

    [RelayCommand]
    private void OpenCancelPrompt()
    {
        if (Detail is null) return;
        // Clears any reason left from an earlier prompt.
        CancelReason = string.Empty;
        IsCancelPromptOpen = true;
    }

    [RelayCommand]
    private void CloseCancelPrompt() => IsCancelPromptOpen = false;

    [RelayCommand]
    private async Task ConfirmCancelAsync()
    {
        if (string.IsNullOrWhiteSpace(CancelReason))
        {
            StatusMessage = "Enter the reason for cancelling the trip.";
            return;
        }
        // The prompt closes before the call, so if the cancel fails, only StatusMessage reports
        // it.
        IsCancelPromptOpen = false;
        // A session without a user id sends 0.
        await RunAsync(id => _api.CancelTripAsync(id, _session.UserId ?? 0, CancelReason),
            PermissionModule.FuelDistribution, approve: false,
            done: "Trip {0} cancelled and its purchase invoice voided.");
    }
}
