/*
 * Code-behind whose constructor only loads this control's XAML-defined content.
 */
using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.Catering;

public partial class CateringKitchenView : UserControl
{
    public CateringKitchenView()
    {
        InitializeComponent();
    }
}
