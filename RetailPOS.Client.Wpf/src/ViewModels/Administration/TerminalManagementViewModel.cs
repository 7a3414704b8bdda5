/*
 * Lists terminals from the API client and renames the selected one, reloading the list afterwards.
 * Every load and rename runs through one semaphore, so only one server operation is in flight at a
 * time. Picking a terminal copies its name into the editable NewName, which RenameAsync trims and
 * sends.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Administration;

/// <summary>
/// Drives the Administration → Terminal Management screen. Loads the terminal
/// list, lets the admin rename the selected one, and refreshes the list after a
/// successful rename.
/// </summary>
public partial class TerminalManagementViewModel : ObservableObject
{
    private readonly ITerminalApiClient _api;
    private readonly PermissionContext _permissions;
    /// <summary>
    /// Initial count 1 and maximum 1, so it acts as an async lock around the API calls.
    /// </summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    public ObservableCollection<TerminalDto> Terminals { get; } = new();

    [ObservableProperty] private TerminalDto? selectedTerminal;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string newName = string.Empty;

    public TerminalManagementViewModel(ITerminalApiClient api, PermissionContext permissions)
    {
        _api = api; _permissions = permissions;
        _ = LoadAsync();
    }

    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        await _dbGate.WaitAsync();
        // Release sits in finally, so a throwing operation still frees the gate for the next
        // caller.
        try { await operation(); }
        finally { _dbGate.Release(); }
    }

    private Task LoadAsync() => RunExclusiveAsync(LoadCoreAsync);

    private async Task LoadCoreAsync()
    {
        IsBusy = true;
        try
        {
            // If this call throws, the existing list is kept, because Clear has not run yet.
            var rows = await _api.GetTerminalsAsync();
            Terminals.Clear();
            foreach (var r in rows) Terminals.Add(r);
        }
        catch (Exception ex) { StatusMessage = $"Could not load terminals: {ex.Message}"; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Clearing the selection empties the edit box, since null maps to an empty string.
    /// </summary>
    partial void OnSelectedTerminalChanged(TerminalDto? value) => NewName = value?.Name ?? string.Empty;

    [RelayCommand]
    private Task RefreshAsync() => LoadAsync();

    [RelayCommand]
    private async Task RenameAsync()
    {
        // Ignores a second rename while a load or rename has IsBusy set.
        if (IsBusy) return;

        // Terminal rename is an Edit action under SystemSettings.
        if (!_permissions.CanEdit(PermissionModule.SytemSetting))
        {
            StatusMessage = "You don't have permission to rename terminals.";
            return;
        }

        // Snapshot before any await — selection/text can change while we talk to the server.
        if (SelectedTerminal is null) { StatusMessage = "Select a terminal first."; return; }
        if (string.IsNullOrWhiteSpace(NewName)) { StatusMessage = "Terminal name cannot be blank."; return; }
        var terminalId = SelectedTerminal.Id;
        var newName = NewName.Trim();

        IsBusy = true;
        try
        {
            // The captured id and trimmed name are passed in, so edits made while waiting for the
            // gate are not used.
            await RunExclusiveAsync(() => RenameCoreAsync(terminalId, newName));
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RenameCoreAsync(int terminalId, string newName)
    {
        try
        {
            await _api.RenameTerminalAsync(terminalId, newName);
            StatusMessage = "Terminal renamed.";
            // Calls LoadCoreAsync rather than LoadAsync because the gate is already held, and
            // SemaphoreSlim is not reentrant. A failed rename skips this reload.
            await LoadCoreAsync();
        }
        catch (Exception ex) { StatusMessage = $"Rename failed: {ex.Message}"; }
    }
}
