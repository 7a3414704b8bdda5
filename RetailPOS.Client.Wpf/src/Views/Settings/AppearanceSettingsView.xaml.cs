/*
 * Code-behind for the appearance settings view; it only loads its markup.
 */
namespace RetailPOS.Client.Wpf.Views.Settings;

using System.Windows.Controls;

public partial class AppearanceSettingsView : UserControl
{
    public AppearanceSettingsView()
    {
        this.InitializeComponent();
    }
}
