/*
 * Statement tree view code-behind; its constructor only builds the XAML layout.
 */
using System.Windows.Controls;
using Microsoft.Win32;

namespace RetailPOS.Client.Wpf.Views.Reports;

public partial class StatementTreeView : UserControl
{
    public StatementTreeView()
    {
        InitializeComponent();
    }
}
