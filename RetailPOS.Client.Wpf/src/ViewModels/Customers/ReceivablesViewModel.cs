using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.ViewModels.Customers;

/// <summary>
/// The receivables dashboard — every customer that currently owes the shop money, with the total owed and how many
/// are over their credit limit. Each row has a "send reminder" that texts the customer a due-balance SMS.
/// </summary>
public partial class ReceivablesViewModel : ObservableObject
{
    private readonly RetailPOS.Client.Core.ApiClient.ICustomerApiClient _api;
    private readonly ISmsApiClient _smsApi;

    /// <summary>
    /// Serialises this view model's own API calls, so the startup load fired from the constructor, a manual Refresh
    /// and a reminder never run at the same time.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _dbGate = new(1, 1);

    [ObservableProperty] private decimal totalReceivable;
    [ObservableProperty] private int overLimitCount;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string? statusMessage;
    // Bumped when a reminder *can't* be sent (no phone on file, or the SMS failed) so the view can react to each
    // failure, even when the status text is unchanged.
    [ObservableProperty] private int shakeSignal;

    public ObservableCollection<CustomerListItemDto> Receivables { get; } = new();

    public ReceivablesViewModel(RetailPOS.Client.Core.ApiClient.ICustomerApiClient api, ISmsApiClient smsApi)
    {
        _api = api;
        _smsApi = smsApi;
        // Fire-and-forget, but it goes through the gate like any other call. LoadCoreAsync catches
        // its own exceptions, so none surface from the discarded task.
        _ = RunExclusiveAsync(LoadCoreAsync);
    }

    /// <summary>Runs one operation at a time on this view model — waits for any in-flight call to finish before
    /// this request's own client call.</summary>
    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        await _dbGate.WaitAsync();
        try
        {
            await operation();
        }
        finally
        {
            // Released in finally so a failed load or send never leaves later calls waiting
            // forever.
            _dbGate.Release();
        }
    }

    [RelayCommand]
    private Task LoadAsync() => RunExclusiveAsync(LoadCoreAsync);

    private async Task LoadCoreAsync()
    {
        IsBusy = true;
        try
        {
            var rows = await _api.GetReceivablesAsync();
            // Cleared only after the fetch succeeds, so a failed refresh keeps the previous rows
            // on screen.
            Receivables.Clear();
            foreach (var r in rows)
            {
                Receivables.Add(r);
            }
            TotalReceivable = rows.Sum(r => r.CurrentBalance);
            // A credit limit of 0 counts as no limit. With a limit of 500, a balance of 620 counts
            // and a balance of exactly 500 does not.
            OverLimitCount = rows.Count(r => r.CreditLimit > 0 && r.CurrentBalance > r.CreditLimit);
            StatusMessage = null;
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load receivables: " + ex.Message + " - press Refresh to try again.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task SendReminderAsync(CustomerListItemDto customer) => RunExclusiveAsync(() => SendReminderCoreAsync(customer));

    private async Task SendReminderCoreAsync(CustomerListItemDto customer)
    {
        // Rejected before IsBusy is set and before any SMS call. The check still runs inside the
        // gate.
        if (string.IsNullOrWhiteSpace(customer.Phone))
        {
            StatusMessage = customer.Name + " has no phone number on file.";
            ShakeSignal++;
            return;
        }
        IsBusy = true;
        try
        {
            var message = SmsMessageComposer.DueBalanceReminder(
                (await _smsApi.GetSettingsAsync())?.SenderLabel ?? string.Empty, customer.Name, customer.CurrentBalance);
            var error = await _smsApi.SendTextMessageAsync(customer.Phone, message);
            // A non-null string means the send failed. It is shown as the status text as given.
            if (error != null) { StatusMessage = error; ShakeSignal++; return; }
            StatusMessage = "Reminder sent to " + customer.Name + ".";
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not send reminder: " + ex.Message;
            ShakeSignal++;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
