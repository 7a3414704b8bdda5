/*
 * Shows the result of scanning one or more page photos against a form design as a list of editable
 * rows, with a photo beside it. LoadAndScan or LoadAndScanMultiPage must run first: each stores
 * the photos and design, calls FormScanner, and refills Rows through PopulateRows, and after that
 * tab clicks only change which photo is shown. Confirm collects each row's value under its host
 * field key and raises Confirmed, while Reject raises Rejected without collecting anything.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BubbleSheetStudio.Models;
using BubbleSheetStudio.Scanning;

namespace BubbleSheetStudio.Controls;

/// <summary>
/// One reviewed field whose confidence decides its flag, with 0.25 as the cutoff: a confidence of
/// 0.2 shows "CHECK THIS" in orange-red, while 0.25 shows "OK" in green.
/// </summary>
public class ScanReviewRow
{
    public string BlockId { get; init; } = string.Empty;
    public string? HostFieldKey { get; init; }
    public string Label { get; init; } = string.Empty;
    /// <summary>
    /// This is the only settable property and the value that ConfirmButton_Click reads, so it
    /// starts as the scanned value, or as empty when the scan gave none.
    /// </summary>
    public string EditedValue { get; set; } = string.Empty;
    public double Confidence { get; init; }
    public string? Warning { get; init; }

    public string ConfidenceDisplay => Confidence >= 0.25 ? "OK" : "CHECK THIS";
    public Brush ConfidenceBrush => Confidence >= 0.25 ? Brushes.SeaGreen : Brushes.OrangeRed;
}

/// <summary>
/// Display data for one page tab, where Index is the page's position in the design's page list.
/// </summary>
internal class PagePhotoTabRow
{
    public int Index { get; init; }
    public string Title { get; init; } = string.Empty;
    public Brush TabBackground { get; init; } = Brushes.White;
    public Brush TabForeground { get; init; } = Brushes.Black;
}

public partial class ScanReviewControl : UserControl
{
    /// <summary>
    /// Used to release the GDI bitmap handle that ToBitmapSource creates.
    /// </summary>
    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint hObject);

    public event EventHandler<Dictionary<string, string>>? Confirmed;
    public event EventHandler? Rejected;

    /// <summary>
    /// Holds the photos from the latest load, while _currentPhotoIndex tracks the one on display.
    /// </summary>
    private List<System.Drawing.Bitmap> _photos = new();
    private System.Drawing.Bitmap? _photo;   // current photo
    private FormDesign? _design;
    private int _currentPhotoIndex;

    public ObservableCollection<ScanReviewRow> Rows { get; } = new();

    public ScanReviewControl()
    {
        InitializeComponent();
        FieldsList.ItemsSource = Rows;
    }

    /// <summary>
    /// Runs the scan against the given photo and design, then shows
    /// the results for the teacher to review/correct/confirm.
    /// </summary>
    public void LoadAndScan(System.Drawing.Bitmap photo, FormDesign design)
    {
        _photos = new List<System.Drawing.Bitmap> { photo };
        _currentPhotoIndex = 0;
        _photo = photo;
        _design = design;
        PagePhotoTabsControl.Visibility = Visibility.Collapsed;
        PhotoImage.Source = ToBitmapSource(photo);

        var results = FormScanner.Scan(photo, design);
        // Only blocks on the design's first page, matched by reference, can supply labels here.
        PopulateRows(results, design, page => page == design.Pages[0]);
    }

    /// <summary>
    /// Runs the scan across multiple page photos, then shows the combined
    /// results for the teacher to review/correct/confirm.
    /// </summary>
    public void LoadAndScanMultiPage(IReadOnlyList<System.Drawing.Bitmap> photos, FormDesign design)
    {
        _photos = photos.ToList();
        _currentPhotoIndex = 0;
        _photo = _photos[0];
        _design = design;
        RefreshPhotoTabs();
        PhotoImage.Source = ToBitmapSource(_photos[0]);

        var results = FormScanner.ScanMultiPage(photos, design);
        PopulateRows(results, design, _ => true);
    }

    /// <summary>
    /// Shows page-photo tabs whenever there are multiple photos, so the
    /// teacher can inspect each one; otherwise collapsed.
    /// </summary>
    private void RefreshPhotoTabs()
    {
        if (_photos.Count <= 1)
        {
            PagePhotoTabsControl.Visibility = Visibility.Collapsed;
            return;
        }

        PagePhotoTabsControl.Visibility = Visibility.Visible;
        // The tabs come from the design's pages rather than the photos, and the tab at
        // _currentPhotoIndex is highlighted in steel blue; with three pages and an index of 1, the
        // middle tab is highlighted.
        PagePhotoTabsControl.ItemsSource = _design!.Pages.Select((p, i) => new PagePhotoTabRow
        {
            Index = i,
            Title = string.IsNullOrWhiteSpace(p.Title) ? $"Page {i + 1}" : p.Title,
            TabBackground = i == _currentPhotoIndex ? Brushes.SteelBlue : Brushes.White,
            TabForeground = i == _currentPhotoIndex ? Brushes.White : Brushes.Black
        }).ToList();
    }

    private void PagePhotoTab_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Ignores a click unless its sender is a Border whose int Tag falls inside the range of
        // the photo list.
        if (sender is not Border b || b.Tag is not int index || index < 0 || index >= _photos.Count)
            return;
        _currentPhotoIndex = index;
        PhotoImage.Source = ToBitmapSource(_photos[index]);
        RefreshPhotoTabs();
    }

    private void PopulateRows(List<FieldReadResult> results, FormDesign design, Func<FormPage, bool> pageFilter)
    {
        Rows.Clear();
        var pagesInScope = design.Pages.Where(pageFilter).ToList();
        foreach (var result in results)
        {
            // The label comes from the first in-scope block with a matching Id, and when no block
            // matches, the block id itself is shown.
            var block = pagesInScope.SelectMany(p => p.Blocks).FirstOrDefault(b => b.Id == result.BlockId);
            Rows.Add(new ScanReviewRow
            {
                BlockId = result.BlockId,
                HostFieldKey = result.HostFieldKey,
                Label = block?.Label ?? result.BlockId,
                EditedValue = result.Value ?? string.Empty,
                Confidence = result.Confidence,
                Warning = result.Warning
            });
        }

        // Uses the same 0.25 cutoff as ScanReviewRow, so the count in the summary matches the rows
        // marked "CHECK THIS".
        int flagged = Rows.Count(r => r.Confidence < 0.25);
        SummaryText.Text = flagged == 0
            ? "Everything was read clearly. Review the values below, then confirm."
            : $"{flagged} field(s) need a closer look - marked below. Check and correct them before confirming.";
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        var results = new Dictionary<string, string>();
        foreach (var row in Rows)
        {
            // Rows without a host field key are left out, and when two rows share a key, the value
            // from the later row wins.
            if (string.IsNullOrWhiteSpace(row.HostFieldKey)) continue;
            results[row.HostFieldKey!] = row.EditedValue;
        }
        Confirmed?.Invoke(this, results);
    }

    private void RejectButton_Click(object sender, RoutedEventArgs e)
    {
        Rejected?.Invoke(this, EventArgs.Empty);
    }

    private static BitmapSource ToBitmapSource(System.Drawing.Bitmap bitmap)
    {
        // GetHbitmap creates a GDI handle that the caller owns, and the finally block deletes it
        // even if the conversion throws.
        nint hBitmap = bitmap.GetHbitmap();
        try
        {
            return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                hBitmap, nint.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }
        finally
        {
            DeleteObject(hBitmap);
        }
    }
}
