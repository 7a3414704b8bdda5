/*
 * Loads a per-customer statement summary for a date range and shows the rows, their summed closing
 * balance and a status line. The range defaults to the first of the current month through today
 * and loads unawaited at construction; the Load command reloads it. Opening a row creates a
 * customer statement view model in a new scope, copies the range to it, starts its generation and
 * shows it through shell navigation.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.ViewModels.Shell;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

public partial class StatementSummaryViewModel : ObservableObject
{
    private readonly IStatementApiClient _statementApi;
    private readonly IShellNavigationService _nav;

    [ObservableProperty] private DateTime fromDate;
    [ObservableProperty] private DateTime toDate;
    [ObservableProperty] private decimal totalOutstanding;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    public ObservableCollection<StatementSummaryRowDto> Rows { get; } = new();

    public StatementSummaryViewModel(IStatementApiClient statementApi, IShellNavigationService nav)
    {
        _statementApi = statementApi;
        _nav = nav;

        FromDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        ToDate = DateTime.Today;
        _ = LoadAsync();
    }

    /// <summary>
    /// Not tied to collection changes, so LoadAsync raises its notification by hand after each
    /// change to Rows.
    /// </summary>
    public bool HasNoRows => Rows.Count == 0;

    [RelayCommand]
    private async Task LoadAsync()
    {
        // A reversed range clears the rows without calling the API; TotalOutstanding keeps its
        // previous value.
        if (FromDate > ToDate)
        {
            StatusMessage = "'From' date is after 'To' date - swap them to see results.";
            Rows.Clear();
            OnPropertyChanged(nameof(HasNoRows));
            return;
        }

        IsBusy = true;
        try
        {
            var summary = await _statementApi.GetStatementSummaryAsync(FromDate, ToDate);
            Rows.Clear();
            foreach (var row in summary) Rows.Add(row);
            // E.g. closing balances of 120.00 and -20.00 give an outstanding total of 100.00.
            TotalOutstanding = summary.Sum(r => r.ClosingBalance);
            StatusMessage = summary.Count == 0
                ? "No credit customer activity in this period."
                : $"{summary.Count} customer(s) with activity this period.";
            OnPropertyChanged(nameof(HasNoRows));
        }
        catch (Exception ex)
        {
            // On failure the rows and total from the previous load stay on screen.
            StatusMessage = $"Could not load this report: {DescribeException(ex)}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    // Show the full message chain in the banner, not just the outermost one.
    private static string DescribeException(Exception ex)
    {
        // E.g. an exception "A" wrapping an inner exception "B" gives "A -> B".
        var parts = new List<string>();
        var current = ex;
        while (current != null)
        {
            parts.Add(current.Message);
            current = current.InnerException;
        }
        return string.Join(" -> ", parts);
    }

    [RelayCommand]
    private void OpenStatement(StatementSummaryRowDto? row)
    {
        if (row == null) return;

        var vm = _nav.CreateInNewScope<CustomerStatementViewModel>();
        vm.FromDate = FromDate;
        vm.ToDate = ToDate;
        // Generation is started unawaited before the view is shown, so the statement can appear
        // while it is still loading.
        _ = vm.GenerateForCustomerAsync(row.CustomerId);
        _nav.ShowViewModel(vm, $"Customer Statement - {row.CustomerName}");
    }
}
