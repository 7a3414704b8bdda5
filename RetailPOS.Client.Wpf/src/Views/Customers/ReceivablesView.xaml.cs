/*
 * Code-behind for the receivables user control; its constructor only loads the XAML layout, and no
 * other logic runs here.
 */
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Customers;
using System.Windows;
using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.Customers;

public partial class ReceivablesView : UserControl
{
    public ReceivablesView()
    {
        InitializeComponent();
    }
}
