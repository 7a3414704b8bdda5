/*
 * Code-behind whose constructor only loads this control's XAML-defined content.
 */
namespace RetailPOS.Client.Wpf.Views.Administration;

using System.Windows.Controls;

public partial class SmsSettingsView : UserControl
{
    public SmsSettingsView()
    {
        this.InitializeComponent();
    }
}
