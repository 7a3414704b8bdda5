/*
 * Code-behind for the general settings view; it only loads its markup.
 */
namespace RetailPOS.Client.Wpf.Views.Settings;

using System.Windows.Controls;

public partial class GeneralSettingsView : UserControl
{
    public GeneralSettingsView()
    {
        this.InitializeComponent();
    }
}
