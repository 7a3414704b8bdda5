/*
 * Lets the user pick a photo of a filled tank dip sheet and passes its file path to the view
 * model's upload command as the parameter.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RetailPOS.Client.Wpf.ViewModels.FuelStation;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class TankDipView : UserControl
{
    public TankDipView()
    {
        InitializeComponent();
    }

    private void UploadBubbleSheetButton_Click(object sender, RoutedEventArgs e)
    {
        // Returns before any dialog opens when no tank dip view model is attached.
        if (DataContext is not TankDipViewModel vm) return;
        var dialog = new OpenFileDialog
        {
            Filter = "Photos|*.jpg;*.jpeg;*.png;*.bmp",
            Title = "Choose a photo of the filled Tank Dip sheet"
        };
        if (dialog.ShowDialog() == true)
            vm.UploadBubbleSheetCommand.Execute(dialog.FileName);
    }
}
