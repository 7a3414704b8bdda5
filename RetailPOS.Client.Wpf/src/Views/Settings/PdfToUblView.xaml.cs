using System.Windows;
using System.Windows.Controls;
using RetailPOS.Client.Wpf.ViewModels.Settings;

namespace RetailPOS.Client.Wpf.Views.Settings;

public partial class PdfToUblView : UserControl
{
    public PdfToUblView()
    {
        InitializeComponent();
    }

    // Drop target: accept dropped files and offer a copy cursor; the files are
    // handed to the VM as they are.
    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Only a file drop offers a copy cursor; text or any other payload shows the no-drop
        // cursor. Marking the event handled keeps the control's default drag handling from
        // overriding this effect.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (DataContext is not PdfToUblViewModel vm) return;
        // A drop without a file list, or without the settings VM as context, is ignored, so the VM
        // never sees an empty path list from a non-file drop.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
        vm.AddFiles(paths);
    }
}
