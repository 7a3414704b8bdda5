/*
 * Wires the review control and photo picker to the PaperFormScanViewModel in the DataContext:
 * confirmed values go to its async handler, rejection runs its cancel-review command, and a chosen
 * file sets its photo path.
 */
using System.Windows;
using System.Windows.Controls;
using BubbleSheetStudio.Controls;
using Microsoft.Win32;
using RetailPOS.Client.Wpf.ViewModels.FuelStation;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class PaperFormScanView : UserControl
{
    public PaperFormScanView()
    {
        InitializeComponent();
        // Each handler reads DataContext when the event fires, so it follows the current view
        // model and ignores events when another type is bound.
        Review.Confirmed += async (_, values) =>
        {
            if (DataContext is PaperFormScanViewModel current)
            {
                await current.HandleConfirmedAsync(values);
            }
        };
        Review.Rejected += (_, _) =>
        {
            if (DataContext is PaperFormScanViewModel current)
            {
                current.CancelReviewCommand.Execute(null);
            }
        };
        // Every newly assigned view model receives the review control so it can drive the review.
        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is PaperFormScanViewModel vm)
            {
                vm.ReviewControl = Review;
            }
        };
    }

    private void ChoosePhotoButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Photos|*.jpg;*.jpeg;*.png;*.bmp",
            Title = "Choose a photo of the filled form",
        };
        // Cancelling the dialog leaves PhotoPath unchanged.
        if (dialog.ShowDialog() == true && DataContext is PaperFormScanViewModel vm)
        {
            vm.PhotoPath = dialog.FileName;
        }
    }
}
