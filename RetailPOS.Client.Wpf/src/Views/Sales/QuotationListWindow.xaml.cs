/*
 * Searches quotations between two dates by a text filter through the quotation API client, and
 * lets the cashier open, convert, print or cancel the selected row. Changing a date picker or the
 * search box re-runs the search through Filter_Changed once the window is loaded. Open and convert
 * close the dialog with a true result, leaving Selected and ConvertToSale for the caller to read.
 * Print and cancel keep the window open and report failures in the status line.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.Views.Sales;

/// <summary>
/// The quotation register: search past quotations, then open one to
/// edit, print, convert to a sale or cancel.
/// </summary>
public partial class QuotationListWindow : Window
{
    private readonly IQuotationApiClient _api;
    /// <summary>
    /// Called with the selected quotation's Id; what printing means is left to the caller.
    /// </summary>
    private readonly Func<int, Task> _print;
    /// <summary>
    /// Raised only while the constructor sets the default dates, so the picker change events this
    /// causes don't start a search.
    /// </summary>
    private bool _loading;

    /// <summary>The quotation the cashier opened, or null.</summary>
    public QuotationListItemDto? Selected { get; private set; }

    /// <summary>True when the cashier chose to convert <see cref="Selected"/> to a sale.</summary>
    public bool ConvertToSale { get; private set; }

    public QuotationListWindow(IQuotationApiClient api, Func<int, Task> print)
    {
        InitializeComponent();
        _api = api;
        _print = print;
        _loading = true;
        FromPicker.SelectedDate = DateTime.Today.AddDays(-30);
        ToPicker.SelectedDate = DateTime.Today;
        _loading = false;
        // The first search runs on Loaded, over the default range of the last 30 days up to today.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            // A cleared picker falls back to the same defaults the constructor sets.
            var results = await _api.SearchAsync(FromPicker.SelectedDate ?? DateTime.Today.AddDays(-30),
                ToPicker.SelectedDate ?? DateTime.Today, SearchBox.Text);
            Grid.ItemsSource = results;
            StatusText.Text = string.Format(LocalizationService.Current?["UI.Quotation.Count"] ?? "{0} quotation(s)", results.Count);
            // Selecting the first row lets Open, Print or Cancel act at once without a click.
            if (results.Count > 0)
                Grid.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            StatusText.Text = MessageTranslator.Translate("Could not load the quotations: " + ex.Message);
        }
    }

    private async void Filter_Changed(object sender, RoutedEventArgs e)
    {
        if (!_loading && IsLoaded)
            await LoadAsync();
    }

    /// <summary>
    /// Every action handler starts here; on no selection it shows a prompt and returns null, and
    /// the handler stops.
    /// </summary>
    private QuotationListItemDto? Current()
    {
        var row = Grid.SelectedItem as QuotationListItemDto;
        if (row == null)
            StatusText.Text = MessageTranslator.Translate("Select a quotation first.");
        return row;
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if (Current() is not { } row)
            return;
        Selected = row;
        DialogResult = true;
    }

    /// <summary>
    /// A double-click on a row acts as Open.
    /// </summary>
    private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Open_Click(sender, e);

    private void Convert_Click(object sender, RoutedEventArgs e)
    {
        if (Current() is not { } row)
            return;
        // Closed quotations are refused here, before the dialog closes, so the caller never gets
        // one to convert.
        if (!row.IsOpen)
        {
            StatusText.Text = MessageTranslator.Translate("Only an open quotation can become a sale.");
            return;
        }
        Selected = row;
        ConvertToSale = true;
        DialogResult = true;
    }

    private async void Print_Click(object sender, RoutedEventArgs e)
    {
        if (Current() is not { } row)
            return;
        try
        {
            await _print(row.Id);
        }
        catch (Exception ex)
        {
            StatusText.Text = MessageTranslator.Translate("The quotation could not be printed: " + ex.Message);
        }
    }

    private async void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (Current() is not { } row)
            return;
        if (!row.IsOpen)
        {
            StatusText.Text = MessageTranslator.Translate("Only an open quotation can be cancelled.");
            return;
        }
        // Any answer but Yes returns without calling the server.
        if (AppDialog.Show(string.Format(LocalizationService.Current?["UI.Quotation.CancelConfirm"]
                ?? "Cancel quotation {0}?", row.QuotationNo),
            Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            await _api.CancelAsync(row.Id);
            // Reloads the list after a successful cancel so it shows the refreshed results.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = MessageTranslator.Translate("Could not cancel: " + ex.Message);
        }
    }
}
