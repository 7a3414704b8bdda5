/*
 * Code-behind whose constructor only calls InitializeComponent to build the XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.Expenses;

public partial class ExpenseListView : UserControl
{
    public ExpenseListView() => InitializeComponent();
}
