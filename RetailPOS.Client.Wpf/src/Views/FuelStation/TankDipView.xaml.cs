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

    /// <summary>
    /// Photo upload: the user picks a photo of the filled sheet and its path is handed to
    /// <see cref="TankDipViewModel.UploadBubbleSheetCommand"/>. If no TankDipViewModel is
    /// the DataContext the click is a no-op.
    /// </summary>
    private void UploadBubbleSheetButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not TankDipViewModel vm)
            return;

        var dialog = new OpenFileDialog
        {
            Filter = "Photos|*.jpg;*.jpeg;*.png;*.bmp",
            Title = "Choose a photo of the filled Tank Dip sheet",
        };

        // ShowDialog returns a nullable bool, so comparing with true skips both cancel and null,
        // and the command only receives a chosen file path.
        if (dialog.ShowDialog() == true)
            vm.UploadBubbleSheetCommand.Execute(dialog.FileName);
    }
}
