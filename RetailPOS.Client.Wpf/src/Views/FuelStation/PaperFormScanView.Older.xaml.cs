/*
 * Connects the photo-scan view to its view model. Each new view model receives the Review control.
 * That control's confirm and reject events are forwarded to the view model. A file dialog writes
 * the chosen photo's path into the view model.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RetailPOS.Client.Wpf.ViewModels.FuelStation;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class PaperFormScanView : UserControl
{
    public PaperFormScanView()
    {
        InitializeComponent();
        // Confirmed values are passed to the current view model's async handler, and a reject is
        // routed to the same cancel command it exposes.
        Review.Confirmed += async (_, values) => { if (DataContext is PaperFormScanViewModel vm) await vm.HandleConfirmedAsync(values); };
        Review.Rejected += (_, _) => (DataContext as PaperFormScanViewModel)?.CancelReviewCommand.Execute(null);
        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is PaperFormScanViewModel vm)
            {
                // This runs on every DataContext change, so a replacement view model also gets the
                // control.
                vm.ReviewControl = Review;
            }
        };
    }

    private void ChoosePhotoButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Photos|*.jpg;*.jpeg;*.png;*.bmp",
            Title = "Choose a photo of the filled form"
        };
        // ShowDialog returns a nullable bool, so only an explicit OK with a view model attached
        // sets PhotoPath; cancelling leaves it unchanged.
        if (dialog.ShowDialog() == true && DataContext is PaperFormScanViewModel vm)
            vm.PhotoPath = dialog.FileName;
    }
}
