/*
 * Code-behind whose constructor only loads this control's XAML-defined content.
 */
using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.Pharmacy;

public partial class MedicationHistoryView : UserControl
{
    public MedicationHistoryView()
    {
        InitializeComponent();
    }
}
