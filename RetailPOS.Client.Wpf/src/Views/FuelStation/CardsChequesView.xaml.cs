/*
 * Code-behind whose constructor only loads this control's XAML-defined content.
 */
using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class CardsChequesView : UserControl
{
    public CardsChequesView() => InitializeComponent();
}
