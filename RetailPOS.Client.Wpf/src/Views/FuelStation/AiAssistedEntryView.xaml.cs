/*
 * Lets the user pick a photo from disk and passes its bytes, a media type and its file name to the
 * bound AiAssistedEntryViewModel.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.FuelStation;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class AiAssistedEntryView : UserControl
{
    public AiAssistedEntryView()
    {
        InitializeComponent();
    }

    private void OnSelectPhotoClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select a photo of the document",
            Filter = "Image files (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png|All files (*.*)|*.*"
        };
        if (dialog.ShowDialog() != true) return;
        // If the DataContext is not that view model, the chosen file is silently ignored.
        if (DataContext is not AiAssistedEntryViewModel vm) return;
        try
        {
            // Read failures, such as a missing or locked file, are caught below and shown as an
            // error instead of crashing the view.
            var bytes = File.ReadAllBytes(dialog.FileName);
            var extension = Path.GetExtension(dialog.FileName).ToLowerInvariant();
            // Only ".png" maps to image/png. Every other extension, including files picked under
            // "All files", is labelled image/jpeg; for example "Scan.JPEG" lowercases to ".jpeg"
            // and gets image/jpeg.
            var mediaType = extension == ".png" ? "image/png" : "image/jpeg";
            vm.SetSelectedImage(bytes, mediaType, Path.GetFileName(dialog.FileName));
        }
        catch (Exception ex)
        {
            AppDialog.Show("Could not read that file: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
