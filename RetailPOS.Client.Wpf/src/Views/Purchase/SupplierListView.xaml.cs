/*
 * Code-behind for the supplier list screen. Its constructor only loads the layout defined in the
 * matching XAML and adds no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels;
using RetailPOS.Client.Wpf.ViewModels.Purchase;

namespace RetailPOS.Client.Wpf.Views.Purchase;

public partial class SupplierListView : UserControl
{
    public SupplierListView()
    {
        InitializeComponent();
    }
}
