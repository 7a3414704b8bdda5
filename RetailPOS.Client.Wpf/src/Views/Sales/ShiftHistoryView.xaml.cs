using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.Sales;

public partial class ShiftHistoryView : UserControl
{
    /// <summary>
    /// Code-behind only loads the XAML; the view holds no logic of its own.
    /// </summary>
    public ShiftHistoryView()
    {
        InitializeComponent();
    }
}
