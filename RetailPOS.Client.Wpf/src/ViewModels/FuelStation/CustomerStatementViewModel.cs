/*
 * Loads active customers, sorted by name, into the picker list when the view model is built. It
 * then fetches a statement for the chosen customer and date range, and can download the same range
 * as PDF bytes to a temp file that the shell opens. Statement, StatusMessage and IsBusy are shared
 * by both operations. Printing needs a generated Statement but reads FromDate and ToDate again at
 * print time. Every failure is reported through StatusMessage instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>
/// Generates an account statement for one customer over a date range
/// (fill-ups and payments received) and can open it as a PDF in the client
/// machine's default PDF viewer.
/// </summary>
public partial class CustomerStatementViewModel : ObservableObject
{
    private readonly ICustomerApiClient _customerApi;
    private readonly IStatementApiClient _statementApi;

    public ObservableCollection<CustomerListItemDto> CustomerOptions { get; } = new();

    [ObservableProperty] private CustomerListItemDto? selectedCustomer;
    [ObservableProperty] private DateTime fromDate;
    [ObservableProperty] private DateTime toDate;
    [ObservableProperty] private CustomerStatementDto? statement;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    public CustomerStatementViewModel(ICustomerApiClient customerApi, IStatementApiClient statementApi)
    {
        _customerApi = customerApi;
        _statementApi = statementApi;

        // A useful default range: this month so far.
        FromDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        ToDate = DateTime.Today;

        // The task is discarded, so the constructor returns before the list is filled;
        // InitializeAsync catches its own exceptions so a failed load still shows as a message.
        _ = InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        try
        {
            var customers = await _customerApi.SearchAsync();
            CustomerOptions.Clear();
            // Inactive customers are left out here, so the lookup after generating a statement can
            // find no match.
            foreach (var c in customers.Where(c => c.IsActive).OrderBy(c => c.Name))
                CustomerOptions.Add(c);
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load customers: " + DescribeException(ex);
        }
    }

    [RelayCommand]
    private async Task GenerateAsync()
    {
        if (SelectedCustomer is null)
        {
            StatusMessage = "Select a customer first.";
            return;
        }
        await GenerateForCustomerAsync(SelectedCustomer.Id);
    }

    /// <summary>
    /// Loads a statement for the given customer using the current From/To dates.
    /// </summary>
    public async Task GenerateForCustomerAsync(int customerId)
    {
        // Equal dates pass, giving a one-day range; Statement is cleared so printing cannot reuse
        // an earlier result.
        if (FromDate > ToDate)
        {
            StatusMessage = "'From' date is after 'To' date - swap them to generate a statement.";
            Statement = null;
            return;
        }

        IsBusy = true;
        try
        {
            var result = await _statementApi.GetCustomerStatementAsync(customerId, FromDate, ToDate);
            Statement = result;
            // Re-selects the matching option, or sets null if the id is not in CustomerOptions,
            // such as an inactive customer or a list still loading.
            SelectedCustomer = CustomerOptions.FirstOrDefault(c => c.Id == customerId);
            // A message shows only when both lists are empty; otherwise any earlier message is
            // cleared.
            StatusMessage = result.FillUps.Count == 0 && result.Payments.Count == 0
                ? "No fill-ups or payments for this customer in the selected period."
                : null;
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not generate statement: " + DescribeException(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task PrintStatementAsync()
    {
        if (Statement is null)
        {
            StatusMessage = "Generate a statement first.";
            return;
        }

        IsBusy = true;
        try
        {
            var pdfBytes = await _statementApi.GenerateStatementPdfAsync(
                Statement.CustomerId, FromDate, ToDate);

            // Splitting on invalid characters and concatenating the pieces removes them, so "A/B"
            // becomes "AB"; a null name gives "Statement--<timestamp>.pdf".
            var safeName = string.Concat((Statement.CustomerName ?? string.Empty).Split(Path.GetInvalidFileNameChars()));
            // The second-level timestamp keeps repeated prints from overwriting each other unless
            // they fall in the same second.
            var tempPath = Path.Combine(Path.GetTempPath(),
                $"Statement-{safeName}-{DateTime.Now:yyyyMMddHHmmss}.pdf");

            await File.WriteAllBytesAsync(tempPath, pdfBytes);

            // UseShellExecute must be true so Windows opens the file with its associated PDF
            // viewer instead of trying to run it as a program.
            Process.Start(new ProcessStartInfo(tempPath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not generate PDF: " + DescribeException(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private static string DescribeException(Exception ex)
    {
        var messages = new List<string>();
        // Walks the InnerException chain, so a wrapped error reads as "outer message -> inner
        // message".
        for (var current = ex; current is not null; current = current.InnerException)
            messages.Add(current.Message);
        return string.Join(" -> ", messages);
    }
}
