/*
 * Records fuel corrections against the product balances of an active trip, and lets a user approve
 * or reject corrections that are waiting for approval. Loading fetches the tolerance, the active
 * trips, the storage warehouses and the last 30 days of adjustments. Choosing a trip then loads
 * that trip's balances and seeds the expected reading. Entering both readings sets the kind and
 * quantity. Recording sends a request key, clears the inputs and reloads everything, and every
 * action reports its outcome through StatusMessage.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelDistribution;

/// <summary>
/// Pairs the kind code sent to the server with its display text; ToString returns the label, so
/// controls that render items by ToString show the text.
/// </summary>
public record FuelKindOption(string Code, string Label)
{
    public override string ToString() => Label;
}

/// <summary>
/// Reconciliation of what came back from a trip: Shortage, Excess, ReturnToDepot with a
/// refund mode, and TransferToStorage into a chosen storage location. A correction outside
/// the tolerance is recorded as PendingApproval and waits to be approved or rejected.
/// </summary>
public partial class FuelReconciliationViewModel : ObservableObject
{
    private readonly IFuelDistributionApiClient _api;
    private readonly PermissionContext _permissions;
    private readonly UserSessionService _session;
    /// <summary>
    /// The same key is reused while saves fail and is replaced only after RecordAdjustmentAsync
    /// succeeds, so a retry of one correction carries one key.
    /// </summary>
    private string _requestKey = Guid.NewGuid().ToString("N");

    public ObservableCollection<FuelTripListItemDto> Trips { get; } = [];
    public ObservableCollection<FuelTripProductBalanceDto> TripProducts { get; } = [];
    public ObservableCollection<FuelWarehouseOptionDto> StorageLocations { get; } = [];
    public ObservableCollection<FuelAdjustmentDto> Pending { get; } = [];
    public ObservableCollection<FuelAdjustmentDto> Recent { get; } = [];

    /// <summary>
    /// These codes must match the strings tested in IsTransfer, IsReturn, FillFromMeasurement and
    /// the kind default; each label falls back to the English text when no localized entry is
    /// found.
    /// </summary>
    public IReadOnlyList<FuelKindOption> Kinds { get; } =
    [
        new("Shortage", Text("UI.FuelShortage", "Shortage")),
        new("Excess", Text("UI.FuelKindExcess", "Excess")),
        new("ReturnToDepot", Text("UI.FuelKindReturnToDepot", "Return to depot")),
        new("TransferToStorage", Text("UI.FuelKindTransferToStorage", "Transfer to storage")),
    ];

    public IReadOnlyList<string> RefundModes { get; } = ["CreditNote", "Bank", "Cash"];

    [ObservableProperty] private FuelTripListItemDto? trip;
    [ObservableProperty] private FuelTripProductBalanceDto? product;
    [ObservableProperty] private string kind = "Shortage";
    [ObservableProperty] private decimal quantityLiters;
    [ObservableProperty] private decimal? expectedLiters;
    [ObservableProperty] private decimal? measuredLiters;
    [ObservableProperty] private string reason = string.Empty;
    [ObservableProperty] private string? notes;
    [ObservableProperty] private FuelWarehouseOptionDto? storage;
    [ObservableProperty] private string refundMode = "CreditNote";
    [ObservableProperty] private decimal tolerancePct;
    [ObservableProperty] private FuelAdjustmentDto? selectedPending;
    [ObservableProperty] private string decisionNote = string.Empty;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    public FuelReconciliationViewModel(
        IFuelDistributionApiClient api,
        PermissionContext permissions,
        UserSessionService session)
    {
        _api = api;
        _permissions = permissions;
        _session = session;
        // Started without awaiting, so the constructor returns before data arrives; LoadAsync
        // catches its own failures and shows them in StatusMessage.
        _ = LoadAsync();
    }

    private static string Text(string key, string fallback) =>
        LocalizationService.Current?[key] ?? fallback;

    public bool IsTransfer => Kind == "TransferToStorage";
    public bool IsReturn => Kind == "ReturnToDepot";

    /// <summary>
    /// IsTransfer and IsReturn are computed from Kind and have no setters, so their change
    /// notifications must be raised here for bindings to update.
    /// </summary>
    partial void OnKindChanged(string value)
    {
        OnPropertyChanged(nameof(IsTransfer));
        OnPropertyChanged(nameof(IsReturn));
    }

    partial void OnExpectedLitersChanged(decimal? value) => FillFromMeasurement();
    partial void OnMeasuredLitersChanged(decimal? value) => FillFromMeasurement();

    /// <summary>
    /// If both readings are filled and differ, the kind and the quantity follow the difference.
    /// </summary>
    private void FillFromMeasurement()
    {
        // With expected 1000 and measured 985 this sets Shortage and 15; with measured 1012 it
        // sets Excess and 12. If either reading is empty or both are equal, kind and quantity stay
        // as they are.
        if (ExpectedLiters is not decimal expected || MeasuredLiters is not decimal measured ||
            expected == measured)
            return;

        Kind = measured < expected ? "Shortage" : "Excess";
        QuantityLiters = Math.Abs(expected - measured);
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            TolerancePct = await _api.GetTolerancePctAsync();

            // Remembers the selected trip's id so a reload re-selects it. If that trip is gone,
            // the first trip is chosen, or null when the list is empty.
            var keep = Trip?.Id;
            var trips = await _api.GetActiveTripsAsync();
            Trips.Clear();
            foreach (var item in trips) Trips.Add(item);
            Trip = Trips.FirstOrDefault(t => t.Id == keep) ?? Trips.FirstOrDefault();

            var storages = await _api.GetStorageWarehousesAsync();
            StorageLocations.Clear();
            foreach (var item in storages) StorageLocations.Add(item);

            // Both adjustment lists use the same window, from 30 days before today through today.
            // Pending gets only the pending ones and Recent gets all of them.
            var today = DateTime.Today;
            var filter = new FuelReportFilterDto(today.AddDays(-30), today, null, null, null, null, null, null);

            var pending = await _api.GetAdjustmentsAsync(filter, pendingOnly: true);
            Pending.Clear();
            foreach (var item in pending) Pending.Add(item);

            var all = await _api.GetAdjustmentsAsync(filter, pendingOnly: false);
            Recent.Clear();
            foreach (var item in all) Recent.Add(item);
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load: " + ex.Message;
        }
        finally { IsBusy = false; }
    }

    partial void OnTripChanged(FuelTripListItemDto? value)
    {
        _ = FillProductsAsync(value);
    }

    /// <summary>
    /// Runs unawaited from OnTripChanged. Products are cleared first, so a failed or null trip
    /// leaves the list empty.
    /// </summary>
    private async Task FillProductsAsync(FuelTripListItemDto? trip)
    {
        TripProducts.Clear();
        if (trip is null) return;

        try
        {
            var detail = await _api.GetTripAsync(trip.Id);
            foreach (var product in detail?.Balances ?? [])
                TripProducts.Add(product);

            // Seeding ExpectedLiters runs FillFromMeasurement, so a measured value already entered
            // immediately resets Kind and QuantityLiters against the new product.
            Product = TripProducts.FirstOrDefault();
            if (Product is not null)
                ExpectedLiters = Product.RemainingLiters;
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load the trip: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task RecordAsync()
    {
        // Checks the permission first, then requires a trip and a product, before anything is
        // sent.
        if (!_permissions.CanAdd(PermissionModule.FuelDistribution))
        {
            StatusMessage = "You don't have permission to record fuel corrections.";
            return;
        }
        if (Trip is null || Product is null)
        {
            StatusMessage = "Choose the trip and the product.";
            return;
        }

        IsBusy = true;
        try
        {
            // A warehouse goes only with a transfer, while the refund mode is sent for every kind.
            var recorded = await _api.RecordAdjustmentAsync(new RecordFuelAdjustmentDto(
                _requestKey, Trip.Id, Product.ProductId, Kind, QuantityLiters, Reason,
                ExpectedLiters, MeasuredLiters, Notes,
                ToWarehouseId: IsTransfer ? Storage?.Id : null,
                RefundMode: RefundMode,
                RequestedByUserId: _session.UserId));

            _requestKey = Guid.NewGuid().ToString("N");
            StatusMessage = recorded.Status == "PendingApproval"
                ? $"{recorded.AdjustmentNo} recorded - it is outside the tolerance and waits for approval."
                : $"{recorded.AdjustmentNo} posted.";

            // Clearing the readings after the quantity leaves FillFromMeasurement with a missing
            // value, so it returns early. Kind keeps its last value.
            QuantityLiters = 0;
            MeasuredLiters = null;
            ExpectedLiters = null;
            Reason = string.Empty;
            Notes = null;
            // LoadAsync sets IsBusy back to false itself before this method's finally block runs.
            await LoadAsync();
        }
        catch (Exception ex) { StatusMessage = "Save failed: " + ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task ApproveAsync(FuelAdjustmentDto? item)
    {
        if (item is null) return;
        if (!_permissions.CanApprove(PermissionModule.FuelDistribution))
        {
            StatusMessage = "You don't have permission to approve fuel corrections.";
            return;
        }
        try
        {
            // A missing session user id is sent as 0. The reload below runs whether or not the
            // call succeeded.
            var done = await _api.ApproveAdjustmentAsync(item.Id, _session.UserId ?? 0, DecisionNote);
            StatusMessage = $"{done.AdjustmentNo} approved and posted.";
            DecisionNote = string.Empty;
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
        await LoadAsync();
    }

    [RelayCommand]
    private async Task RejectAsync(FuelAdjustmentDto? item)
    {
        if (item is null) return;
        if (!_permissions.CanApprove(PermissionModule.FuelDistribution))
        {
            StatusMessage = "You don't have permission to approve fuel corrections.";
            return;
        }
        // A rejection needs a note, while an approval accepts an empty one.
        if (string.IsNullOrWhiteSpace(DecisionNote))
        {
            StatusMessage = "Write why it is rejected in the note box first.";
            return;
        }
        try
        {
            var done = await _api.RejectAdjustmentAsync(item.Id, _session.UserId ?? 0, DecisionNote);
            StatusMessage = $"{done.AdjustmentNo} rejected.";
            DecisionNote = string.Empty;
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
        await LoadAsync();
    }

    [RelayCommand]
    private async Task SaveToleranceAsync()
    {
        if (!_permissions.CanEdit(PermissionModule.FuelDistribution))
        {
            StatusMessage = "You don't have permission to change the tolerance.";
            return;
        }
        try
        {
            // Sends the edited TolerancePct as it stands. Nothing is reloaded and IsBusy is not
            // set here.
            await _api.SetTolerancePctAsync(TolerancePct);
            StatusMessage = "Tolerance saved.";
        }
        catch (Exception ex) { StatusMessage = "Save failed: " + ex.Message; }
    }
}
