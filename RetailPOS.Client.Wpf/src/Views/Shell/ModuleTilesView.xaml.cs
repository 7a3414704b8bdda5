using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.Shell;

/// <summary>The tile page the modern tabs and the screen search open (ModuleTilesViewModel).</summary>
public partial class ModuleTilesView : UserControl
{
    public ModuleTilesView() => InitializeComponent();
}
