/*
 * Code-behind whose constructor does nothing but load this control's XAML-defined content.
 */
namespace RetailPOS.Client.Wpf.Views.Administration;

using System.Windows.Controls;

public partial class TaxComplianceModulesView : UserControl
{
    public TaxComplianceModulesView()
    {
        this.InitializeComponent();
    }
}
