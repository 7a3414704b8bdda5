/*
 * Gives each view model set as DataContext a reference to the view's Designer control, so it can
 * drive that control directly.
 */
using System.Windows;
using System.Windows.Controls;
using RetailPOS.Client.Wpf.ViewModels.FuelStation;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class PaperFormDesignerView : UserControl
{
    public PaperFormDesignerView()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is PaperFormDesignerViewModel vm) vm.DesignerControl = Designer;
        };
    }
}
