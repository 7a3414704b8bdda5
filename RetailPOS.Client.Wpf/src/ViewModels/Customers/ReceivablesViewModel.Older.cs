/*
 * Loads customers with outstanding balances into an observable list, totals their balances, counts
 * those over their credit limit, and sends due-balance SMS reminders. Loading and sending both run
 * through RunExclusiveAsync, so only one runs at a time and a reminder requested during a load
 * waits for it. The constructor starts the first load without awaiting it. Failures go to
 * StatusMessage, and failed reminders also bump ShakeSignal.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.ViewModels.Customers;

public partial class ReceivablesViewModel : ObservableObject
{
    private readonly ICustomerApiClient _api;
    private readonly ISmsApiClient _smsApi;
    /// <summary>
    /// A single permit serializes every load and send.
    /// </summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    public ObservableCollection<CustomerListItemDto> Receivables { get; } = new();

    [ObservableProperty] private decimal totalReceivable;
    [ObservableProperty] private int overLimitCount;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string? statusMessage;

    // Bumped on a failed reminder so the view can shake the button.
    [ObservableProperty] private int shakeSignal;

    public ReceivablesViewModel(ICustomerApiClient api, ISmsApiClient smsApi)
    {
        _api = api;
        _smsApi = smsApi;
        // The task is discarded, but LoadCoreAsync catches its own errors and reports them through
        // StatusMessage.
        _ = RunExclusiveAsync(LoadCoreAsync);
    }

    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        await _dbGate.WaitAsync();
        // Releasing in finally keeps a throwing operation from holding the gate forever.
        try { await operation(); }
        finally { _dbGate.Release(); }
    }

    [RelayCommand]
    private Task LoadAsync() => RunExclusiveAsync(LoadCoreAsync);

    private async Task LoadCoreAsync()
    {
        IsBusy = true;
        try
        {
            var list = await _api.GetReceivablesAsync();
            // The list is cleared only after the fetch succeeds, so a failed refresh keeps the
            // previous rows.
            Receivables.Clear();
            foreach (var r in list) Receivables.Add(r);
            TotalReceivable = list.Sum(r => r.CurrentBalance);
            // A limit of zero counts as no limit: balance 600 with limit 500 counts, balance 600
            // with limit 0 does not.
            OverLimitCount = list.Count(r => r.CreditLimit > 0 && r.CurrentBalance > r.CreditLimit);
            StatusMessage = null;
        }
        catch (Exception ex)
        {
            // Surface a load failure instead of silently showing an empty list.
            StatusMessage = $"Could not load receivables: {ex.Message} - press Refresh to try again.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task SendReminderAsync(CustomerListItemDto customer)
        => RunExclusiveAsync(() => SendReminderCoreAsync(customer));

    private async Task SendReminderCoreAsync(CustomerListItemDto customer)
    {
        // Returns before IsBusy is set, so no busy state appears for this case.
        if (string.IsNullOrWhiteSpace(customer.Phone))
        {
            StatusMessage = $"{customer.Name} has no phone number on file.";
            ShakeSignal++;
            return;
        }

        IsBusy = true;
        try
        {
            // Load the shop's chosen sender label from the server settings.
            var settings = await _smsApi.GetSettingsAsync();
            // Missing settings fall back to an empty sender label.
            var label = settings?.SenderLabel ?? string.Empty;
            var message = SmsMessageComposer.DueBalanceReminder(label, customer.Name, customer.CurrentBalance);
            var sendError = await _smsApi.SendTextMessageAsync(customer.Phone, message);
            // A non-null result is the send error text; null means success.
            if (sendError is not null)
            {
                StatusMessage = sendError;
                ShakeSignal++;
            }
            else
            {
                StatusMessage = $"Reminder sent to {customer.Name}.";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not send reminder: {ex.Message}";
            ShakeSignal++;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
