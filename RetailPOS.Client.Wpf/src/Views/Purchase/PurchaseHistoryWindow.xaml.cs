using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Converters;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.Views.Purchase;

/// <summary>
/// Standalone purchase history window: pick the invoice, not who you bought from.
///
/// Deliberately read-only. Double-click or the Open button closes the window with the chosen invoice in
/// <see cref="Selected"/>.
/// </summary>
public partial class PurchaseHistoryWindow : Window
{
    private readonly IPurchaseInvoiceApiClient _purchaseApi;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private System.Threading.CancellationTokenSource? _delay;
    private bool _ready;

    public PurchaseHistoryItemDto? Selected { get; private set; }

    public PurchaseHistoryWindow(IPurchaseInvoiceApiClient purchaseApi)
    {
        InitializeComponent();
        if (LocalizationService.Current is { } localization) FlowDirection = localization.FlowDirection;
        _purchaseApi = purchaseApi;

        // Default to this month: a purchase history spanning the company's whole life is rarely what is wanted,
        // and an empty-looking screen on first open is a worse first impression than a focused one.
        var today = DateTime.Today;
        FromPicker.SelectedDate = new DateTime(today.Year, today.Month, 1);
        ToPicker.SelectedDate = today;

        // Set only after the default dates, so the constructor's picker changes queue nothing.
        // Loaded does the first refresh.
        _ready = true;
        Loaded += async (_, _) => await RefreshAsync();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        QueueRefresh();
    }

    private void Dates_Changed(object sender, SelectionChangedEventArgs e) => QueueRefresh();

    private void Range_Click(object sender, RoutedEventArgs e)
    {
        var today = DateTime.Today;
        var firstOfMonth = new DateTime(today.Year, today.Month, 1);
        var (from, to) = (sender as Button)?.Tag as string switch
        {
            "Today" => (today, today),
            "Week" => (today.AddDays(-6), today),
            "LastMonth" => (firstOfMonth.AddMonths(-1), firstOfMonth.AddDays(-1)),
            _ => (firstOfMonth, today)                       // "Month", the default
        };
        // Suppress the two SelectedDateChanged events so that one preset queues a single refresh
        // instead of three.
        _ready = false;
        FromPicker.SelectedDate = from;
        ToPicker.SelectedDate = to;
        _ready = true;
        QueueRefresh();
    }

    private void QueueRefresh()
    {
        if (!_ready) return;
        // Each keystroke or date change cancels the pending wait and restarts it, so only input
        // followed by 300 ms of quiet reaches the server.
        _delay?.Cancel();
        var delay = _delay = new CancellationTokenSource();
        // The continuation runs on the UI context because RefreshAsync reads and writes controls.
        // A cancelled delay skips the refresh.
        Task.Delay(300, delay.Token).ContinueWith(async t =>
        {
            if (!t.IsCanceled) await RefreshAsync();
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private async Task RefreshAsync()
    {
        // An empty picker is treated as today.
        var from = FromPicker.SelectedDate ?? DateTime.Today;
        var to = ToPicker.SelectedDate ?? DateTime.Today;
        // A reversed range clears the grid and calls nothing.
        if (to < from)
        {
            CountText.Text = MessageTranslator.Translate("The 'To' date is before the 'From' date.");
            Grid.ItemsSource = null;
            return;
        }

        // An out-of-order second refresh finishing first would otherwise show results for a stale search.
        await _gate.WaitAsync();
        try
        {
            var search = SearchBox.Text;
            var rows = await _purchaseApi.SearchHistoryAsync(from, to, search);

            // Leaving without touching the grid is fine here; the newer refresh is queued behind
            // the gate and will fill it.
            if (search != SearchBox.Text) return;            // the user typed on; that refresh supersedes this one

            Grid.ItemsSource = rows;
            if (rows.Count > 0) Grid.SelectedIndex = 0;
            EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // The count includes cancelled rows, but the total does not.
            var total = rows.Where(r => r.Status != "Cancelled").Sum(r => r.TotalAmount);
            // At 500 rows the count shows "500+".
            CountText.Text = string.Format(
                LocalizationService.Current?["Purchase.History.Count"] ?? "{0} purchase(s) · {1}",
                rows.Count + (rows.Count >= 500 ? "+" : ""),        // cap on the server's search
                $"{CurrencyDisplay.Symbol} {total:N2}");
        }
        catch (Exception ex)
        {
            CountText.Text = MessageTranslator.Translate("Could not load purchases: " + ex.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    private void SearchBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Down arrow moves from the search box into the invoices.
        if (e.Key == Key.Down && Grid.Items.Count > 0)
        {
            e.Handled = true;
            Grid.Focus();
            if (Grid.SelectedIndex < 0) Grid.SelectedIndex = 0;
            // The row container can be null when it has not been generated. In that case only the
            // grid gets focus.
            if (Grid.ItemContainerGenerator.ContainerFromIndex(Grid.SelectedIndex)
                    is DataGridRow row)
                row.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }
    }

    private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Grid.SelectedItem is PurchaseHistoryItemDto) Open_Click(sender, e);
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not PurchaseHistoryItemDto row) return;
        Selected = row;
        // Setting DialogResult closes the window, and it needs the window to have been shown with
        // ShowDialog.
        DialogResult = true;
    }
}
