/*
 * Hosts a statement print preview that binds to its view model and follows the current
 * localization's flow direction.
 */
using System.Windows;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Reports;

namespace RetailPOS.Client.Wpf.Views.Reports;

/// <summary>
/// In-app print preview of a statement, driven by <see cref="StatementPrintViewModel"/>.
/// </summary>
public partial class StatementPrintWindow : Window
{
    public StatementPrintWindow(StatementPrintViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
		// With no current localization, the flow direction set in XAML stays as it is.
		FlowDirection? flow = LocalizationService.Current?.FlowDirection;
		if (flow.HasValue)
		{
			FlowDirection = flow.GetValueOrDefault();
		}
		// The refresh starts from Loaded, after the window's content is built, rather than in the
		// constructor.
		Loaded += async delegate
        {
            await viewModel.RefreshAsync();
        };
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
