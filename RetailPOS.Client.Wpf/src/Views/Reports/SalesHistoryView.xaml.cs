/*
 * Sales-history view code-behind; its constructor only builds the XAML-declared layout.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace RetailPOS.Client.Wpf.Views.Reports;

public partial class SalesHistoryView : UserControl
{
    public SalesHistoryView()
    {
        InitializeComponent();
    }
}
