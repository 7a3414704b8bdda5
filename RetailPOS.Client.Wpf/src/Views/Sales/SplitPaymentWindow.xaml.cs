/*
 * Modal dialog whose view model collects payment parts for a given total. Ask builds the view
 * model and window and picks an owner. It returns the view model's Result only when the dialog
 * closes with a true result.
 */
using System.Windows;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Wpf.ViewModels.Sales;

namespace RetailPOS.Client.Wpf.Views.Sales;

/// <summary>
/// Dialog for splitting a payment across several tenders.
/// </summary>
public partial class SplitPaymentWindow : Window
{
    public SplitPaymentWindow(SplitPaymentViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // Setting DialogResult on a window shown by ShowDialog closes it, so the view model ends
        // the dialog by raising CloseRequested with true or false.
        viewModel.CloseRequested += (_, ok) => DialogResult = ok;
    }

    /// <summary>Shows the dialog modally: the payment parts on OK, or null on Cancel.</summary>
    public static IReadOnlyList<PaymentPartDto>? Ask(
        decimal total,
        bool isPurchase,
        IEnumerable<PaymentPartDto>? existing = null,
        IReadOnlyList<BankAccountOptionDto>? bankAccounts = null)
    {
        var viewModel = new SplitPaymentViewModel(total, isPurchase, existing, bankAccounts);
        var window = new SplitPaymentWindow(viewModel);
        // The owner is the active window, falling back to the main window when no window is active
        // or no Application exists.
        var owner = System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                    ?? System.Windows.Application.Current?.MainWindow;
        // The new window is never made its own owner, and with no candidate it is shown without an
        // owner.
        if (owner is not null && owner != window)
            window.Owner = owner;
        // A false or null dialog result, such as closing the window directly, returns null just
        // like Cancel.
        return window.ShowDialog() == true ? viewModel.Result : null;
    }
}
