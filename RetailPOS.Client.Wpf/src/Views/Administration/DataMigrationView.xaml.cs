/*
 * Code-behind whose constructor only loads this control's XAML-defined content.
 */
using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.Administration;

public partial class DataMigrationView : UserControl
{
    public DataMigrationView()
    {
        InitializeComponent();
    }
}
