/*
 * Runs a pharmacy expiry screen. On construction it loads the warehouses, picks the main one or
 * else the first, then fetches batches expiring within DaysAhead days, optionally including
 * already-expired ones, and wraps each batch in a row view model. Ticked rows become action lines
 * through Chosen, which checks the Pharmacy delete permission, that something is ticked and that a
 * warehouse is chosen. After a Yes in the confirmation dialog, the write-off or supplier-return
 * call runs and the list reloads. A separate row type holds reorder suggestions with an editable
 * quantity and cost.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Pharmacy;

public partial class ExpiryManagerViewModel : ObservableObject
{
    private readonly IPharmacyApiClient _api;
    private readonly IStockTransferApiClient _warehouses;
    private readonly PermissionContext _permissions;
    private readonly UserSessionService _session;

    public ExpiryManagerViewModel(IPharmacyApiClient api, IStockTransferApiClient warehouses,
        PermissionContext permissions, UserSessionService session)
    {
        _api = api;
        _warehouses = warehouses;
        _permissions = permissions;
        _session = session;
        // InitAsync is started without being awaited, so the constructor returns before any data
        // arrives.
        _ = InitAsync();
    }

    public ObservableCollection<ExpiryRowViewModel> Rows { get; } = new();
    public ObservableCollection<WarehouseDto> Warehouses { get; } = new();

    [ObservableProperty] private WarehouseDto? selectedWarehouse;
    [ObservableProperty] private int daysAhead = 90;
    [ObservableProperty] private bool includeExpired = true;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    /// <summary>
    /// Uses each ticked row's own Quantity times the cost per base unit, so a partly chosen batch
    /// counts partly: 30 units at 0.50 adds 15.00. TotalValue instead sums the server-given Value
    /// of every row, ticked or not.
    /// </summary>
    public decimal SelectedValue => Rows.Where(r => r.IsSelected).Sum(r => r.Quantity * r.Dto.CostPerBaseUnit);
    public decimal TotalValue => Rows.Sum(r => r.Dto.Value);
    public bool CanAct => _permissions.CanDelete(PermissionModule.Pharmacy);

    private async Task InitAsync()
    {
        try
        {
            foreach (var w in await _warehouses.GetWarehousesAsync())
                Warehouses.Add(w);
            SelectedWarehouse = Warehouses.FirstOrDefault(w => w.IsMainWarehouse) ?? Warehouses.FirstOrDefault();
        }
        catch { }
        await LoadAsync();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            Rows.Clear();
            foreach (var dto in await _api.GetExpiryListAsync(DaysAhead, IncludeExpired))
            {
                var row = new ExpiryRowViewModel(dto);
                // Any change notification from a row re-raises SelectedValue, so the total follows
                // both ticking and edits.
                row.PropertyChanged += (_, _) => OnPropertyChanged(nameof(SelectedValue));
                Rows.Add(row);
            }
            OnPropertyChanged(nameof(TotalValue));
            OnPropertyChanged(nameof(SelectedValue));
            // An empty result is reported as a message rather than an error.
            StatusMessage = Rows.Count == 0 ? "Nothing expired or expiring in this window." : null;
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void SelectExpired()
    {
        // Ticks rows whose DaysLeft is below zero and unticks every other row, replacing any
        // manual selection.
        foreach (var r in Rows)
            r.IsSelected = r.Dto.DaysLeft < 0;
    }

    private List<ExpiryActionLineDto>? Chosen()
    {
        if (!CanAct)
        {
            StatusMessage = "You need the Pharmacy Delete permission to write off or return stock.";
            return null;
        }
        // Rows with a zero quantity are dropped, and each quantity is capped at the batch's
        // base-unit stock: 150 entered on a batch holding 120 sends 120.
        var lines = Rows.Where(r => r.IsSelected && r.Quantity > 0)
            .Select(r => new ExpiryActionLineDto(r.Dto.BatchId, Math.Min(r.Quantity, r.Dto.QuantityBaseUnit)))
            .ToList();
        if (lines.Count == 0)
        {
            StatusMessage = "Tick the batches first.";
            return null;
        }
        if (SelectedWarehouse is null)
        {
            StatusMessage = "Choose the warehouse.";
            return null;
        }
        return lines;
    }

    [RelayCommand]
    private async Task WriteOffAsync()
    {
        var lines = Chosen();
        if (lines is null) return;
        // Any answer but Yes returns before the server is called.
        if (AppDialog.Show(MessageTranslator.Translate($"Write off {lines.Count} batch(es) worth {SelectedValue:N2}? Stock goes down and it cannot be sold."),
                LocalizationService.Current?["Pharmacy.ExpiryManager"] ?? "Expiry", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        try
        {
            // The null-forgiving access relies on Chosen having returned null when no warehouse
            // was chosen. A missing session user id is sent as 0.
            var result = await _api.WriteOffAsync(new ExpiryWriteOffDto(SelectedWarehouse!.Id, lines, null), _session.UserId ?? 0);
            StatusMessage = "Written off: " + string.Join(", ", result.DocumentNos) + ".";
            await LoadAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task ReturnAsync()
    {
        var lines = Chosen();
        if (lines is null) return;
        if (AppDialog.Show(MessageTranslator.Translate($"Return {lines.Count} batch(es) to their distributors? A purchase return (credit note) is made for each purchase invoice."),
                LocalizationService.Current?["Pharmacy.ExpiryManager"] ?? "Expiry", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        try
        {
            var result = await _api.ReturnToSupplierAsync(new ExpiryReturnDto(SelectedWarehouse!.Id, lines, null), _session.UserId ?? 0);
            // The server may skip some batches; their reasons are appended after the document
            // numbers so the user sees what was not returned.
            StatusMessage = "Purchase returns made: " + string.Join(", ", result.DocumentNos) + "." +
                            (result.Skipped.Count > 0 ? " Not returned: " + string.Join("; ", result.Skipped) : "");
            await LoadAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }
}

public partial class ReorderRowViewModel : ObservableObject
{
    /// <summary>Starts at the suggested quantity in the purchase unit and the last cost, ticked when something is suggested.</summary>
    public ReorderRowViewModel(ReorderSuggestionDto dto)
    {
        Dto = dto;
        // Assigns the backing fields directly, so no change notifications fire while the row is
        // being built.
        orderQty = dto.SuggestedPurchaseQty;
        unitCost = dto.LastCost;
        isSelected = dto.SuggestedPurchaseQty > 0;
    }

    [ObservableProperty] private bool isSelected;
    [ObservableProperty] private decimal orderQty;
    [ObservableProperty] private decimal unitCost;

    public ReorderSuggestionDto Dto { get; }
}
