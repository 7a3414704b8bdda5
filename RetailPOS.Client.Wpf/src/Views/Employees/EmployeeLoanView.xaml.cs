/*
 * Code-behind whose only work is loading the XAML-defined layout on construction.
 */
using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.Employees;

public partial class EmployeeLoanView : UserControl
{
    public EmployeeLoanView() => InitializeComponent();
}
