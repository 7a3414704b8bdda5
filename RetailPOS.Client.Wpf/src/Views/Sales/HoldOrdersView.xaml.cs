using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RetailPOS.Client.Wpf.Views.Sales;

/// <summary>The checkout's inline Hold Orders panel.</summary>
public partial class HoldOrdersView : UserControl
{
    public HoldOrdersView()
    {
        InitializeComponent();
    }
}

/// <summary>The invoice-history picker — the invoices of the active shift,
/// searchable; double-click or Open returns the picked row.</summary>
public partial class InvoiceHistoryWindow : Window
{
    private readonly IReadOnlyList<RetailPOS.Application.DTOs.ShiftInvoiceDto> _all;

    /// <summary>The invoice the cashier picked, when the dialog closed with a pick
    /// (Open / double-click); null on cancel.</summary>
    public RetailPOS.Application.DTOs.ShiftInvoiceDto? Selected { get; private set; }

    public InvoiceHistoryWindow(IReadOnlyList<RetailPOS.Application.DTOs.ShiftInvoiceDto> invoices)
    {
        InitializeComponent();
        // Dialog chrome shares the cashier's LTR/RTL language (the window is a root,
        // so the shell's flip doesn't reach it).
        if (Services.LocalizationService.Current is { } lz) FlowDirection = lz.FlowDirection;
        _all = invoices;
        Show(_all);
    }

    // Shows the given rows; the summary line and the empty note always refer to all
    // sales of the shift, not to the filtered rows.
    private void Show(IReadOnlyList<RetailPOS.Application.DTOs.ShiftInvoiceDto> rows)
    {
        Grid.ItemsSource = rows;
        // The first row is preselected so Open works without clicking; when no rows match, the
        // selection is left as it is.
        if (rows.Count > 0) Grid.SelectedIndex = 0;
        EmptyText.Visibility = _all.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        CountText.Text = string.Format(
            Services.LocalizationService.Current?["UI.History.Count"] ?? "{0} sale(s) in this shift",
            _all.Count);
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Free-text match across the visible columns: every space-separated word must
        // appear somewhere in the row (invoice no, customer, or net total).
        var words = SearchBox.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Show(words.Length == 0 ? _all
            : _all.Where(i => words.All(w =>
                    i.InvoiceNo.Contains(w, StringComparison.OrdinalIgnoreCase)
                    || i.CustomerName.Contains(w, StringComparison.OrdinalIgnoreCase)
                    || i.NetTotal.ToString("0.##").Contains(w, StringComparison.OrdinalIgnoreCase)))
                .ToList());
    }

    private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The double-click opens only when a row is selected; a double-click that leaves no row
        // selected, such as on the header of an empty grid, does nothing.
        if (Grid.SelectedItem is RetailPOS.Application.DTOs.ShiftInvoiceDto) Open_Click(sender, e);
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not RetailPOS.Application.DTOs.ShiftInvoiceDto picked) return;
        Selected = picked;
        // Setting DialogResult closes the modal dialog, and Selected is set first so the caller
        // reads the pick.
        DialogResult = true;
    }
}
