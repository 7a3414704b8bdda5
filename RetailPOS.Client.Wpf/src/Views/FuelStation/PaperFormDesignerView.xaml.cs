/*
 * Hands the view's designer control to each PaperFormDesignerViewModel that becomes the
 * DataContext, so the view model can drive the control directly.
 */
using System.Windows.Controls;
using BubbleSheetStudio.Controls;
using RetailPOS.Client.Wpf.ViewModels.FuelStation;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class PaperFormDesignerView : UserControl
{
    public PaperFormDesignerView()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is PaperFormDesignerViewModel vm)
            {
                vm.DesignerControl = Designer;
            }
        };
    }
}
