using BubbleSheetStudio.Models;
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace BubbleSheetStudio.Controls;

/// <summary>
/// Visual drag-and-drop designer for a <see cref="FormDesign"/>. Users drag blocks from the left
/// toolbox onto the page canvas, position and resize them, and edit properties in the right panel.
/// The underlying model is what gets saved - the canvas is just a view onto it.
/// </summary>
public partial class FormDesignerControl : UserControl
{
    // WPF XAML is measured in 1/96 inch (which equals 1 device-independent pixel at 96 DPI). The
    // rest of this designer works in millimetres, so this constant converts between the two.
    private const double MmToPixels = 96.0 / 25.4;

    private FormDesign _design = new FormDesign();
    private int _currentPageIndex;
    private string? _selectedBlockId;

    private readonly Dictionary<string, Border> _blockVisuals = new();

    private bool _isDraggingBlock;
    private Point _dragStartMouse;
    private double _dragStartLeft;
    private double _dragStartTop;
    private Border? _draggingVisual;

    private bool _isResizingBlock;
    private Point _resizeStartMouse;
    private double _resizeStartWidth;
    private double _resizeStartHeight;

    private bool _suppressPropertyEvents;
    private bool _suppressPageSizeEvents;

    // Whether dragging, dropping and duplicating blocks snap to a 5 mm grid. Off by default so
    // hand-positioning stays free.
    private bool _snapToGridEnabled;
    private const double SnapGridMm = 5.0;

    private static readonly Dictionary<string, (double w, double h)> PageSizePresets = new()
    {
        ["A4"] = (210, 297),
        ["A5"] = (148, 210),
        ["Letter"] = (216, 279),
        ["Receipt"] = (80, 200),
    };

    public event EventHandler? DesignChanged;

    /// <summary>
    /// The index is clamped into range, so a stale _currentPageIndex can never throw while at least
    /// one page exists. With zero pages, Clamp(…, 0, -1) throws, which is why
    /// RemovePageButton_Click always keeps one page.
    /// </summary>
    private BubbleSheetStudio.Models.FormPage CurrentPage =>
        _design.Pages[System.Math.Clamp(_currentPageIndex, 0, _design.Pages.Count - 1)];

    private List<FormBlock> CurrentPageBlocks => CurrentPage.Blocks;

    // Undo/redo works by JSON-snapshotting the whole design rather than tracking individual
    // change records (move vs resize vs property-edit vs add vs delete). Each logical edit
    // pushes one snapshot of the state *before* it, so undo is just "restore the last snapshot"
    // and redo is "restore the one undone". This costs more memory per edit, which is fine for
    // a form designer dealing with a handful of blocks per page.
    private const int MaxUndoDepth = 50;
    private readonly List<string> _undoStack = new();
    private readonly List<string> _redoStack = new();

    // Tracks one snapshot per *session* of editing the selected block's properties, not per
    // keystroke - otherwise typing "New Reading" one letter at a time would burn through the
    // whole undo stack's depth on a single logical edit. Selecting a block resets this back to
    // false for the next edit.
    private bool _hasSnapshottedCurrentPropertyEdit;

    public FormDesignerControl()
    {
        InitializeComponent();
        LoadPrinters();
    }

    private void LoadPrinters()
    {
        PrinterComboBox.Items.Clear();
        foreach (string printerName in PrinterSettings.InstalledPrinters)
            PrinterComboBox.Items.Add(printerName);

        if (PrinterComboBox.Items.Count > 0)
            PrinterComboBox.SelectedIndex = 0;
        else
            PrintStatusText.Text = "No printers found on this computer.";
    }

    /// <summary>
    /// Sends the current design to a real printer. WYSIWYG, the exact same geometry the on-screen
    /// canvas shows: page size and block placement both come straight from the model, which is
    /// measured in millimetres and unchanged by how zoomed or resolution-scaled the on-screen view
    /// is.
    /// </summary>
    private void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        if (PrinterComboBox.SelectedItem is not string printerName)
        {
            PrintStatusText.Text = "Pick a printer first.";
            return;
        }

        try
        {
            Rendering.FormRenderer.Print(_design, printerName);
            PrintStatusText.Text = $"Sent to {printerName}.";
        }
        catch (System.Exception ex)
        {
            PrintStatusText.Text = $"Print failed: {ex.Message}";
        }
    }

    public void LoadDesign(FormDesign design, bool clearUndoHistory = true)
    {
        // The canvas and the visual map are cleared before rebuilding, so no Border from the
        // previous design stays wired to a block id. The current page always resets to the first
        // page, including after Undo and Redo.
        _design = design;
        _currentPageIndex = 0;
        _selectedBlockId = null;
        _blockVisuals.Clear();
        PageCanvas.Children.Clear();

        // Only wipe undo history on a genuinely fresh, design-level load - an Undo/Redo restore
        // reuses this same path but must keep the history intact.
        if (clearUndoHistory)
        {
            _undoStack.Clear();
            _redoStack.Clear();
            RefreshUndoRedoButtons();
        }

        // The canvas is sized in device-independent pixels. For example, A4 at 210 mm × 96 / 25.4
        // gives about 793.7 px wide.
        PageCanvas.Width = design.PageWidthMm * MmToPixels;
        PageCanvas.Height = design.PageHeightMm * MmToPixels;

        foreach (var block in CurrentPageBlocks)
            AddBlockVisual(block);

        RefreshPropertiesPanel();
        RefreshBlocksList();
        RefreshPageTabs();
        SyncPageSizeComboBoxToDesign();
    }

    public FormDesign GetDesign() => _design;

    private sealed class PageTabRow
    {
        public int Index { get; init; }
        public string Title { get; init; } = string.Empty;
        public Brush TabBackground { get; init; } = Brushes.White;
        public Brush TabForeground { get; init; } = Brushes.Black;
    }

    private sealed class BlocksListRow
    {
        public string Id { get; init; } = string.Empty;
        public string Label { get; init; } = string.Empty;
        public string Type { get; init; } = string.Empty;
    }

    private void RefreshPageTabs()
    {
        PageTabsControl.ItemsSource = _design.Pages
            .Select((page, i) => new PageTabRow
            {
                Index = i,
                Title = string.IsNullOrWhiteSpace(page.Title) ? $"Page {i + 1}" : page.Title,
                TabBackground = i == _currentPageIndex ? Brushes.SteelBlue : Brushes.White,
                TabForeground = i == _currentPageIndex ? Brushes.White : Brushes.Black,
            })
            .ToList();
        RemovePageButton.IsEnabled = _design.Pages.Count > 1;
    }

    private void PageTab_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is Border { Tag: int index })
            SwitchToPage(index);
    }

    private void SwitchToPage(int index)
    {
        // Out-of-range indexes and re-selecting the current page are ignored, so clicking the
        // active tab never rebuilds the canvas.
        if (index < 0 || index >= _design.Pages.Count || index == _currentPageIndex)
            return;

        // Not its own undo event - just swaps which page's blocks are on screen, and every edit
        // made on each page is already its own snapshot entry, so switching between them never
        // needs muddying the undo stack.
        _currentPageIndex = index;
        _selectedBlockId = null;
        _multiSelectedBlockIds.Clear();
        _blockVisuals.Clear();
        PageCanvas.Children.Clear();

        foreach (var block in CurrentPageBlocks)
            AddBlockVisual(block);

        RefreshPropertiesPanel();
        RefreshBlocksList();
        RefreshAlignButtons();
        RefreshPageTabs();
    }

    private void AddPageButton_Click(object sender, RoutedEventArgs e)
    {
        PushUndoSnapshot();
        // The snapshot is pushed before the page is added, so undo removes the new page. The title
        // is numbered from the count before the add, so a design with 2 pages gets "Page 3".
        var newPage = new FormPage { Title = $"Page {_design.Pages.Count + 1}" };
        _design.Pages.Add(newPage);
        SwitchToPage(_design.Pages.Count - 1);
        DesignChanged?.Invoke(this, System.EventArgs.Empty);
    }

    private void RemovePageButton_Click(object sender, RoutedEventArgs e)
    {
        // Safeguard: a design must always have at least one page, so never let the last page
        // be removed.
        if (_design.Pages.Count <= 1)
            return;

        PushUndoSnapshot();
        // The page at the current index is removed, and the index is then clamped. For example,
        // removing the last of 3 pages (index 2) moves the view to index 1, while removing a
        // middle page shows the page that slid into its slot.
        _design.Pages.RemoveAt(_currentPageIndex);
        var newIndex = System.Math.Min(_currentPageIndex, _design.Pages.Count - 1);
        _currentPageIndex = newIndex;
        _selectedBlockId = null;
        _multiSelectedBlockIds.Clear();
        _blockVisuals.Clear();
        PageCanvas.Children.Clear();

        foreach (var block in CurrentPageBlocks)
            AddBlockVisual(block);

        RefreshPropertiesPanel();
        RefreshBlocksList();
        RefreshAlignButtons();
        RefreshPageTabs();
        DesignChanged?.Invoke(this, System.EventArgs.Empty);
    }

    // Must be called *before* any change is applied to _design (including bulk changes like
    // aligning/deleting a multi-selection) - it snapshots the state as it is right now, so the
    // undo-stack entry always represents the state to go back *to*, not the new state.
    private void PushUndoSnapshot()
    {
        // The whole design is serialized to JSON. Once there are more than MaxUndoDepth (50)
        // entries, the oldest one is dropped from the front. Any new edit empties the redo stack,
        // because the redo entries describe a branch that no longer follows from the current
        // state.
        _undoStack.Add(JsonSerializer.Serialize(_design));
        if (_undoStack.Count > MaxUndoDepth)
            _undoStack.RemoveAt(0);
        _redoStack.Clear();
        RefreshUndoRedoButtons();
    }

    private void Undo()
    {
        if (_undoStack.Count == 0)
            return;

        _redoStack.Add(JsonSerializer.Serialize(_design));
        var previous = JsonSerializer.Deserialize<FormDesign>(_undoStack[^1]);
        _undoStack.RemoveAt(_undoStack.Count - 1);
        if (previous != null)
            LoadDesign(previous, clearUndoHistory: false);
        RefreshUndoRedoButtons();
        DesignChanged?.Invoke(this, System.EventArgs.Empty);
    }

    private void Redo()
    {
        if (_redoStack.Count == 0)
            return;

        _undoStack.Add(JsonSerializer.Serialize(_design));
        var next = JsonSerializer.Deserialize<FormDesign>(_redoStack[^1]);
        _redoStack.RemoveAt(_redoStack.Count - 1);
        if (next != null)
            LoadDesign(next, clearUndoHistory: false);
        RefreshUndoRedoButtons();
        DesignChanged?.Invoke(this, System.EventArgs.Empty);
    }

    private void RefreshUndoRedoButtons()
    {
        UndoButton.IsEnabled = _undoStack.Count > 0;
        RedoButton.IsEnabled = _redoStack.Count > 0;
    }

    // Called by the *start* of a property edit, once per edit session - a no-op on every call
    // after the first until a selection change resets the flag.
    private void SnapshotOncePerPropertyEditSession()
    {
        if (_hasSnapshottedCurrentPropertyEdit)
            return;
        PushUndoSnapshot();
        _hasSnapshottedCurrentPropertyEdit = true;
    }

    private void UndoButton_Click(object sender, RoutedEventArgs e) => Undo();
    private void RedoButton_Click(object sender, RoutedEventArgs e) => Redo();

    private void Root_KeyDown(object sender, KeyEventArgs e)
    {
        if (Keyboard.Modifiers != ModifierKeys.Control)
            return;

        if (e.Key == Key.Z)
        {
            Undo();
            e.Handled = true;
        }
        else if (e.Key == Key.Y)
        {
            Redo();
            e.Handled = true;
        }
    }

    private void SyncPageSizeComboBoxToDesign()
    {
        // SelectionChanged drives an actual design edit, so syncing the picker to the design on
        // a plain LoadDesign must never itself be treated as a user-initiated resize.
        _suppressPageSizeEvents = true;
        try
        {
            // A preset only matches when both sides are within 0.5 mm. FirstOrDefault on a
            // dictionary returns a default pair with a null Key when nothing matches, and that
            // falls through to "Custom".
            var matched = PageSizePresets.FirstOrDefault(p =>
                System.Math.Abs(p.Value.w - _design.PageWidthMm) < 0.5
                && System.Math.Abs(p.Value.h - _design.PageHeightMm) < 0.5);
            var tagToSelect = matched.Key ?? "Custom";

            foreach (ComboBoxItem item in PageSizeComboBox.Items)
            {
                // Every item's Tag is a string set in the XAML, so this cast holds for all the
                // picker's items.
                if ((string)item.Tag == tagToSelect)
                {
                    PageSizeComboBox.SelectedItem = item;
                    break;
                }
            }

            CustomPageSizePanel.Visibility = tagToSelect == "Custom" ? Visibility.Visible : Visibility.Collapsed;
            // The format "0.#" shows at most one decimal place. For example, 215.9 shows as
            // "215.9", and 210 shows as "210".
            CustomWidthTextBox.Text = _design.PageWidthMm.ToString("0.#");
            CustomHeightTextBox.Text = _design.PageHeightMm.ToString("0.#");
        }
        finally
        {
            _suppressPageSizeEvents = false;
        }
    }

    private void PageSizeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressPageSizeEvents)
            return;

        if (PageSizeComboBox.SelectedItem is not ComboBoxItem item)
            return;

        var tag = (string)item.Tag;
        CustomPageSizePanel.Visibility = tag == "Custom" ? Visibility.Visible : Visibility.Collapsed;

        // Choosing Custom only reveals the text boxes, filled with the current size. Nothing
        // changes in the design until one of those boxes is edited.
        if (tag == "Custom")
        {
            CustomWidthTextBox.Text = _design.PageWidthMm.ToString("0.#");
            CustomHeightTextBox.Text = _design.PageHeightMm.ToString("0.#");
            return;
        }

        if (PageSizePresets.TryGetValue(tag, out var size))
            ApplyPageSize(size.w, size.h);
    }

    private void CustomPageSize_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressPageSizeEvents)
            return;

        // Text that does not parse, zero and negative values are all ignored, so a half-typed
        // number leaves the page size as it was. Every accepted keystroke pushes its own undo
        // snapshot.
        if (!double.TryParse(CustomWidthTextBox.Text, out var w) || w <= 0)
            return;
        if (!double.TryParse(CustomHeightTextBox.Text, out var h) || h <= 0)
            return;

        ApplyPageSize(w, h);
    }

    // Blocks keep their own X/Y/Width/Height in millimetres regardless of page size - only the
    // canvas itself resizes.
    private void ApplyPageSize(double widthMm, double heightMm)
    {
        PushUndoSnapshot();
        _design.PageWidthMm = widthMm;
        _design.PageHeightMm = heightMm;
        PageCanvas.Width = widthMm * MmToPixels;
        PageCanvas.Height = heightMm * MmToPixels;
        DesignChanged?.Invoke(this, System.EventArgs.Empty);
    }

    private void SnapToGrid_Changed(object sender, RoutedEventArgs e)
    {
        _snapToGridEnabled = SnapToGridCheckBox.IsChecked == true;
    }

    // Snaps a mm value to the nearest SnapGridMm multiple when snap is on - a no-op otherwise,
    // so every call site can unconditionally route positions through this instead of checking
    // the flag itself.
    private double SnapMm(double valueMm)
    {
        if (!_snapToGridEnabled)
            return valueMm;
        // For example, 12.4 mm snaps to 10 and 12.6 mm snaps to 15. Math.Round uses banker's
        // rounding, so 12.5 mm becomes 2.5 → 2 → 10 mm.
        return System.Math.Round(valueMm / SnapGridMm) * SnapGridMm;
    }

    private void DuplicateBlockButton_Click(object sender, RoutedEventArgs e)
    {
        var source = SelectedBlock;
        if (source == null)
            return;

        PushUndoSnapshot();

        // HostFieldKey is deliberately NOT copied - two blocks bound to the same host field key
        // would both try to overwrite that one value, so a duplicate always starts unbound even
        // if the source was already wired up.
        var copy = new FormBlock
        {
            Label = source.Label + " (copy)",
            Type = source.Type,
            X = SnapMm(source.X + 10),
            Y = SnapMm(source.Y + 10),
            Width = source.Width,
            Height = source.Height,
            DigitCount = source.DigitCount,
            DecimalPlaces = source.DecimalPlaces,
            Choices = new List<string>(source.Choices),
            IsRequired = source.IsRequired,
            HostFieldKey = null,
        };

        CurrentPageBlocks.Add(copy);
        AddBlockVisual(copy);
        SelectBlock(copy.Id);
        RefreshBlocksList();
        DesignChanged?.Invoke(this, System.EventArgs.Empty);
    }

    private void RefreshBlocksList()
    {
        BlocksListControl.ItemsSource = CurrentPageBlocks
            .Select(b => new BlocksListRow
            {
                Id = b.Id,
                Label = string.IsNullOrWhiteSpace(b.Label) ? "(untitled)" : b.Label,
                Type = b.Type.ToString(),
            })
            .ToList();

        BlockCountText.Text = CurrentPageBlocks.Count == 1 ? "1 block" : $"{CurrentPageBlocks.Count} blocks";
    }

    private void BlocksListItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is Border { Tag: string blockId })
            SelectBlock(blockId);
    }

    private void Toolbox_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border { Tag: string typeName })
            return;

        // The block type travels as its enum name in plain string data. PageCanvas_Drop parses it
        // back with Enum.TryParse, which is why the toolbox Tags must match BlockType member names
        // exactly.
        DragDrop.DoDragDrop(sender as DependencyObject, typeName, DragDropEffects.Copy);
    }

    private void PageCanvas_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.StringFormat)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void PageCanvas_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.StringFormat))
            return;

        var typeName = (string)e.Data.GetData(DataFormats.StringFormat);
        // Dropped text that is not a BlockType name, such as text dragged from another
        // application, is silently ignored.
        if (!Enum.TryParse<BlockType>(typeName, out var blockType))
            return;

        var dropPos = e.GetPosition(PageCanvas);

        var block = new FormBlock
        {
            Type = blockType,
            Label = DefaultLabelFor(blockType),
            Width = DefaultWidthMmFor(blockType),
            Height = blockType == BlockType.Label ? 10 : 22,
            X = SnapMm(System.Math.Max(0, System.Math.Round(dropPos.X / MmToPixels - DefaultWidthMmFor(blockType) / 2))),
            Y = SnapMm(System.Math.Max(0, System.Math.Round(dropPos.Y / MmToPixels - 8))),
        };

        if (blockType == BlockType.ChoiceGrid)
            block.Choices = new List<string> { "Option A", "Option B" };

        // The snapshot is pushed only after parsing succeeds, so an ignored drop leaves the undo
        // stack as it was.
        PushUndoSnapshot();
        CurrentPageBlocks.Add(block);
        AddBlockVisual(block);
        SelectBlock(block.Id);
        RefreshBlocksList();
        DesignChanged?.Invoke(this, System.EventArgs.Empty);
    }

    private static string DefaultLabelFor(BlockType type) => type switch
    {
        BlockType.Label => "Section Header",
        BlockType.NumericDigitGrid => "New Reading",
        BlockType.DateGrid => "Date",
        BlockType.ChoiceGrid => "Choose One",
        BlockType.LetterGrid => "New Field",
        _ => "New Block",
    };

    private static double DefaultWidthMmFor(BlockType type) => type switch
    {
        BlockType.Label => 80,
        BlockType.NumericDigitGrid => 55,
        BlockType.DateGrid => 65,
        BlockType.ChoiceGrid => 90,
        BlockType.LetterGrid => 70,
        _ => 60,
    };

    private void AddBlockVisual(FormBlock block)
    {
        var visual = BuildBlockVisual(block);
        Canvas.SetLeft(visual, block.X * MmToPixels);
        Canvas.SetTop(visual, block.Y * MmToPixels);
        PageCanvas.Children.Add(visual);
        // The dictionary is keyed by block id, so rebuilding a block replaces its entry. The
        // caller has to remove the old Border from the canvas itself, as RebuildBlockVisual does.
        _blockVisuals[block.Id] = visual;
    }

    private Border BuildBlockVisual(FormBlock block)
    {
        var stack = new StackPanel { Margin = new Thickness(4) };

        stack.Children.Add(new TextBlock
        {
            Text = block.Label,
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 3),
        });

        stack.Children.Add(BuildBubblePreview(block));

        var resizeHandle = new Border
        {
            Width = 10,
            Height = 10,
            Background = Brushes.SteelBlue,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Cursor = Cursors.SizeNWSE,
            Visibility = Visibility.Collapsed,
            Tag = block.Id,
        };
        resizeHandle.MouseLeftButtonDown += ResizeHandle_MouseLeftButtonDown;

        var grid = new Grid();
        grid.Children.Add(stack);
        // Label blocks never get a resize handle added to the tree. Their hidden handle still sits
        // in the Tag tuple, so selection code can toggle its visibility with no effect.
        if (block.Type != BlockType.Label)
            grid.Children.Add(resizeHandle);

        var container = new Border
        {
            Width = block.Width * MmToPixels,
            Height = block.Height * MmToPixels,
            BorderBrush = Brushes.LightGray,
            BorderThickness = new Thickness(1),
            Background = Brushes.Transparent,
            Child = grid,
        };

        container.MouseLeftButtonDown += BlockVisual_MouseLeftButtonDown;
        // The Tag pairs the block id with its resize handle, so selection can show and hide the
        // handle without searching the visual tree. Every handler that reads this Tag casts to
        // this exact tuple type.
        container.Tag = new System.Tuple<string, Border>(block.Id, resizeHandle);

        return container;
    }

    private static UIElement BuildBubblePreview(FormBlock block)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };

        switch (block.Type)
        {
            case BlockType.Label:
                return new TextBlock
                {
                    Text = "(printed text only, no bubbles)",
                    FontSize = 8,
                    FontStyle = FontStyles.Italic,
                    Foreground = Brushes.Gray,
                };

            case BlockType.NumericDigitGrid:
                // At least one column is always drawn, even if DigitCount is 0.
                for (var i = 0; i < System.Math.Max(1, block.DigitCount); i++)
                {
                    // The decimal point goes in front of the first of the DecimalPlaces trailing
                    // digit columns.
                    if (block.DecimalPlaces > 0 && i == block.DigitCount - block.DecimalPlaces)
                    {
                        row.Children.Add(new TextBlock
                        {
                            Text = ".",
                            FontSize = 10,
                            VerticalAlignment = VerticalAlignment.Bottom,
                            Margin = new Thickness(1, 0, 1, 0),
                        });
                    }
                    row.Children.Add(MiniBubbleColumn());
                }
                return row;

            case BlockType.LetterGrid:
                // LetterGrid reuses DigitCount as its letter count.
                for (var i = 0; i < System.Math.Max(1, block.DigitCount); i++)
                    row.Children.Add(MiniBubbleColumn());
                return row;

            case BlockType.DateGrid:
                // Day / Month / Year is a fixed 2+2+2 slot structure, independent of any other
                // field's DigitCount or DecimalPlaces (those mean something entirely different
                // for numeric reading grids and must never change how a date is laid out).
                foreach (var part in new[] { "DD", "MM", "YY" })
                {
                    row.Children.Add(MiniBubbleColumn());
                    row.Children.Add(MiniBubbleColumn());
                    if (part != "YY")
                    {
                        row.Children.Add(new TextBlock
                        {
                            Text = "/",
                            FontSize = 10,
                            VerticalAlignment = VerticalAlignment.Bottom,
                            Margin = new Thickness(1, 0, 1, 0),
                        });
                    }
                }
                return row;

            case BlockType.ChoiceGrid:
                // An empty choice list still previews as one "?" bubble, so the block never
                // renders with no bubbles at all.
                var choices = block.Choices.Count > 0 ? block.Choices : new List<string> { "?" };
                foreach (var choice in choices)
                {
                    var cell = new StackPanel { Margin = new Thickness(0, 0, 6, 0) };
                    cell.Children.Add(CreateBubbleEllipse(8));
                    cell.Children.Add(new TextBlock
                    {
                        Text = choice,
                        FontSize = 7,
                        Foreground = Brushes.DimGray,
                    });
                    row.Children.Add(cell);
                }
                return row;

            default:
                return row;
        }
    }

    private static StackPanel MiniBubbleColumn()
    {
        var col = new StackPanel { Margin = new Thickness(0, 0, 2, 0) };
        col.Children.Add(CreateBubbleEllipse(9));
        return col;
    }

    private static Ellipse CreateBubbleEllipse(double size) => new Ellipse
    {
        Width = size,
        Height = size,
        Stroke = Brushes.Black,
        StrokeThickness = 1,
        Fill = Brushes.White,
        Margin = new Thickness(1),
    };

    private void PageCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        ClearMultiSelect();
        SelectBlock(null);
    }

    // Ctrl-clicking toggles a block in/out of the multi-selection (for the align buttons); a
    // plain click clears the multi-selection and single-selects the block for editing and
    // dragging.
    private readonly HashSet<string> _multiSelectedBlockIds = new();

    private void BlockVisual_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border { Tag: System.Tuple<string, Border> tag } visual)
            return;

        var (blockId, _) = tag;

        // Ctrl+click only toggles multi-selection. It returns before any drag starts and leaves
        // the single selection as it is.
        if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            ToggleMultiSelect(blockId);
            e.Handled = true;
            return;
        }

        ClearMultiSelect();
        SelectBlock(blockId);

        // The drag start is recorded in canvas pixels, and the visual captures the mouse, so moves
        // keep arriving even when the cursor leaves the block. The move and up handlers are
        // attached per drag and detached on mouse-up.
        _isDraggingBlock = true;
        _draggingVisual = visual;
        _dragStartMouse = e.GetPosition(PageCanvas);
        _dragStartLeft = Canvas.GetLeft(visual);
        _dragStartTop = Canvas.GetTop(visual);

        visual.CaptureMouse();
        visual.MouseMove += BlockVisual_MouseMove;
        visual.MouseLeftButtonUp += BlockVisual_MouseLeftButtonUp;

        e.Handled = true;
    }

    private void BlockVisual_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDraggingBlock || _draggingVisual == null)
            return;

        var pos = e.GetPosition(PageCanvas);
        // The preview is clamped so the block stays fully inside the page: 0 ≤ left ≤ canvas width
        // − block width, and likewise for top.
        var newLeft = System.Math.Max(0, System.Math.Min(PageCanvas.Width - _draggingVisual.Width, _dragStartLeft + (pos.X - _dragStartMouse.X)));
        var newTop = System.Math.Max(0, System.Math.Min(PageCanvas.Height - _draggingVisual.Height, _dragStartTop + (pos.Y - _dragStartMouse.Y)));

        Canvas.SetLeft(_draggingVisual, newLeft);
        Canvas.SetTop(_draggingVisual, newTop);
    }

    private void BlockVisual_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDraggingBlock || _draggingVisual == null)
            return;

        _isDraggingBlock = false;
        _draggingVisual.ReleaseMouseCapture();
        _draggingVisual.MouseMove -= BlockVisual_MouseMove;
        _draggingVisual.MouseLeftButtonUp -= BlockVisual_MouseLeftButtonUp;

        var (blockId, _) = (System.Tuple<string, Border>)_draggingVisual.Tag;
        var block = CurrentPageBlocks.FirstOrDefault(b => b.Id == blockId);
        if (block != null)
        {
            // A movement of 0.5 px or less counts as a click, not a move.
            var moved = System.Math.Abs(Canvas.GetLeft(_draggingVisual) - _dragStartLeft) > 0.5
                || System.Math.Abs(Canvas.GetTop(_draggingVisual) - _dragStartTop) > 0.5;

            // Snapshot-before-mutating, and only when the block actually moved - a plain click
            // that just selects a block leaves the undo stack alone.
            if (moved)
                PushUndoSnapshot();

            // Committed once, on mouse-up only - dragging only rewrites the preview visual's
            // position, not the model block's X/Y.
            block.X = SnapMm(System.Math.Round(Canvas.GetLeft(_draggingVisual) / MmToPixels, 1));
            // Pixels are converted to millimetres rounded to 0.1, then snapped. The visual is then
            // repositioned from the model, so the screen shows the snapped spot rather than the
            // raw drop point.
            block.Y = SnapMm(System.Math.Round(Canvas.GetTop(_draggingVisual) / MmToPixels, 1));
            Canvas.SetLeft(_draggingVisual, block.X * MmToPixels);
            Canvas.SetTop(_draggingVisual, block.Y * MmToPixels);

            if (moved)
                DesignChanged?.Invoke(this, System.EventArgs.Empty);
        }

        _draggingVisual = null;
    }

    private void ResizeHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border { Tag: string blockId })
            return;

        if (!_blockVisuals.TryGetValue(blockId, out var visual))
            return;

        _isResizingBlock = true;
        // The handle captures the mouse rather than the block, so the block's own drag handlers
        // never see this gesture. e.Handled stops the click from bubbling up to
        // BlockVisual_MouseLeftButtonDown.
        _resizingHandle = (Border)sender;
        _resizingVisual = visual;
        _resizingBlockId = blockId;
        _resizeStartMouse = e.GetPosition(PageCanvas);
        _resizeStartWidth = visual.Width;
        _resizeStartHeight = visual.Height;

        _resizingHandle.CaptureMouse();
        _resizingHandle.MouseMove += ResizeHandle_MouseMove;
        _resizingHandle.MouseLeftButtonUp += ResizeHandle_MouseLeftButtonUp;

        e.Handled = true;
    }

    private Border? _resizingHandle;
    private Border? _resizingVisual;
    private string? _resizingBlockId;

    private void ResizeHandle_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isResizingBlock || _resizingVisual == null)
            return;

        var pos = e.GetPosition(PageCanvas);
        // The minimum size while dragging is 20 × 14 px, about 5.3 × 3.7 mm.
        _resizingVisual.Width = System.Math.Max(20, _resizeStartWidth + (pos.X - _resizeStartMouse.X));
        _resizingVisual.Height = System.Math.Max(14, _resizeStartHeight + (pos.Y - _resizeStartMouse.Y));
    }

    private void ResizeHandle_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isResizingBlock || _resizingHandle == null || _resizingVisual == null || _resizingBlockId == null)
            return;

        _isResizingBlock = false;
        _resizingHandle.ReleaseMouseCapture();
        _resizingHandle.MouseMove -= ResizeHandle_MouseMove;
        _resizingHandle.MouseLeftButtonUp -= ResizeHandle_MouseLeftButtonUp;

        var block = CurrentPageBlocks.FirstOrDefault(b => b.Id == _resizingBlockId);
        if (block != null)
        {
            var realChange = System.Math.Abs(_resizingVisual.Width - _resizeStartWidth) > 0.5
                || System.Math.Abs(_resizingVisual.Height - _resizeStartHeight) > 0.5;
            if (realChange)
                PushUndoSnapshot();

            // The model stores the size in millimetres rounded to 0.1. The visual is rebuilt
            // rather than kept, so the bubble preview and the re-selection highlight match the new
            // size.
            block.Width = System.Math.Round(_resizingVisual.Width / MmToPixels, 1);
            block.Height = System.Math.Round(_resizingVisual.Height / MmToPixels, 1);
            RebuildBlockVisual(block);
            if (realChange)
                DesignChanged?.Invoke(this, System.EventArgs.Empty);
        }

        _resizingHandle = null;
        _resizingVisual = null;
        _resizingBlockId = null;
    }

    private void RebuildBlockVisual(FormBlock block)
    {
        if (_blockVisuals.TryGetValue(block.Id, out var old))
            PageCanvas.Children.Remove(old);

        AddBlockVisual(block);

        // A rebuilt Border starts with the plain grey border and a hidden handle, so the selected
        // block is re-selected to restore its highlight. Because this calls SelectBlock, it also
        // refreshes the properties panel, while the property-edit snapshot flag is kept as it was.
        if (_selectedBlockId == block.Id)
        {
            var hadSnapshot = _hasSnapshottedCurrentPropertyEdit;
            SelectBlock(block.Id);
            _hasSnapshottedCurrentPropertyEdit = hadSnapshot;
        }
    }

    private void SelectBlock(string? blockId)
    {
        if (_selectedBlockId != null && _blockVisuals.TryGetValue(_selectedBlockId, out var oldVisual))
        {
            oldVisual.BorderBrush = Brushes.LightGray;
            oldVisual.BorderThickness = new Thickness(1);
            if (oldVisual.Tag is System.Tuple<string, Border> oldTag)
                oldTag.Item2.Visibility = Visibility.Collapsed;
        }

        _selectedBlockId = blockId;
        // Any selection change starts a new property-edit session, so the next edit pushes a
        // fresh undo snapshot.
        _hasSnapshottedCurrentPropertyEdit = false;

        if (blockId != null && _blockVisuals.TryGetValue(blockId, out var visual))
        {
            visual.BorderBrush = Brushes.SteelBlue;
            visual.BorderThickness = new Thickness(2);
            if (visual.Tag is System.Tuple<string, Border> tag)
                tag.Item2.Visibility = Visibility.Visible;
        }

        DeleteBlockButton.IsEnabled = blockId != null;
        DuplicateBlockButton.IsEnabled = blockId != null;
        RefreshPropertiesPanel();
    }

    private void ToggleMultiSelect(string blockId)
    {
        if (!_blockVisuals.TryGetValue(blockId, out var visual))
            return;

        if (_multiSelectedBlockIds.Contains(blockId))
        {
            _multiSelectedBlockIds.Remove(blockId);
            // The single-selected block keeps its blue border when it leaves the multi-selection.
            if (_selectedBlockId != blockId)
            {
                visual.BorderBrush = Brushes.LightGray;
                visual.BorderThickness = new Thickness(1);
            }
        }
        else
        {
            _multiSelectedBlockIds.Add(blockId);
            visual.BorderBrush = Brushes.Orange;
            visual.BorderThickness = new Thickness(2);
        }
        RefreshAlignButtons();
    }

    private void ClearMultiSelect()
    {
        foreach (var id in _multiSelectedBlockIds)
        {
            if (_blockVisuals.TryGetValue(id, out var visual) && id != _selectedBlockId)
            {
                visual.BorderBrush = Brushes.LightGray;
                visual.BorderThickness = new Thickness(1);
            }
        }
        _multiSelectedBlockIds.Clear();
        RefreshAlignButtons();
    }

    // Align buttons operate on the multi-selected set, not the single-selected block - they're
    // deliberately decoupled from the properties panel (which always edits one block at a time)
    // so a user can ctrl+click to pick blocks, align them, then click a normal single-edit mode
    // again for any remaining tweaks.
    private void RefreshAlignButtons()
    {
        var canAlign = _multiSelectedBlockIds.Count >= 2;
        AlignLeftButton.IsEnabled = canAlign;
        AlignRightButton.IsEnabled = canAlign;
        AlignTopButton.IsEnabled = canAlign;
        AlignBottomButton.IsEnabled = canAlign;
        AlignCenterHButton.IsEnabled = canAlign;
        AlignCenterVButton.IsEnabled = canAlign;
        DistributeHButton.IsEnabled = canAlign;
        DistributeVButton.IsEnabled = canAlign;
    }

    private List<FormBlock> SelectedMultiBlocks =>
        CurrentPageBlocks.Where(b => _multiSelectedBlockIds.Contains(b.Id)).ToList();

    private void ApplyToSelectedBlocks(System.Action<List<FormBlock>> apply)
    {
        var blocks = SelectedMultiBlocks;
        // Align and distribute need at least two blocks. With fewer, nothing happens and no
        // snapshot is pushed. Ids from another page are filtered out through CurrentPageBlocks.
        if (blocks.Count < 2)
            return;

        PushUndoSnapshot();
        apply(blocks);
        foreach (var b in blocks)
            RebuildBlockVisual(b);
        // Rebuilding a visual that is also the single selection calls SelectBlock, which can
        // overwrite the orange border with blue. Restoring the highlight last keeps orange for
        // every multi-selected block.
        RestoreMultiSelectHighlight();
        DesignChanged?.Invoke(this, System.EventArgs.Empty);
    }

    // RebuildBlockVisual deliberately doesn't touch border colours itself (AddBlockVisual always
    // draws the plain unselected border), since the normal single-select path reapplies its own
    // highlight separately - but align/distribute calls this directly outside of SelectBlock, so
    // a moved block still needs its orange highlight re-applied here or it visually drops out of
    // the multi-selection even though _multiSelectedBlockIds still believes it's selected.
    private void RestoreMultiSelectHighlight()
    {
        foreach (var id in _multiSelectedBlockIds)
        {
            if (_blockVisuals.TryGetValue(id, out var visual))
            {
                visual.BorderBrush = Brushes.Orange;
                visual.BorderThickness = new Thickness(2);
            }
        }
    }

    private void AlignLeftButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyToSelectedBlocks(blocks =>
        {
            var minX = blocks.Min(b => b.X);
            foreach (var b in blocks)
                b.X = minX;
        });
    }

    private void AlignRightButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyToSelectedBlocks(blocks =>
        {
            var maxRight = blocks.Max(b => b.X + b.Width);
            foreach (var b in blocks)
                b.X = maxRight - b.Width;
        });
    }

    private void AlignTopButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyToSelectedBlocks(blocks =>
        {
            var minY = blocks.Min(b => b.Y);
            foreach (var b in blocks)
                b.Y = minY;
        });
    }

    private void AlignBottomButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyToSelectedBlocks(blocks =>
        {
            var maxBottom = blocks.Max(b => b.Y + b.Height);
            foreach (var b in blocks)
                b.Y = maxBottom - b.Height;
        });
    }

    private void AlignCenterHButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyToSelectedBlocks(blocks =>
        {
            // For example, centres at 30 mm and 50 mm average to 40 mm, so a 20 mm-wide block gets
            // X = 30.
            var avgCenterX = blocks.Average(b => b.X + b.Width / 2);
            foreach (var b in blocks)
                b.X = avgCenterX - b.Width / 2;
        });
    }

    private void AlignCenterVButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyToSelectedBlocks(blocks =>
        {
            var avgCenterY = blocks.Average(b => b.Y + b.Height / 2);
            foreach (var b in blocks)
                b.Y = avgCenterY - b.Height / 2;
        });
    }

    // Evenly distributes the middle blocks between the outermost two along each axis - the two
    // extremes stay exactly where the user left them, only blocks strictly between them move.
    private void DistributeHButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyToSelectedBlocks(blocks =>
        {
            var sorted = blocks.OrderBy(b => b.X + b.Width / 2).ToList();
            var firstCenter = sorted[0].X + sorted[0].Width / 2;
            var lastCenter = sorted[^1].X + sorted[^1].Width / 2;
            // With n blocks there are n − 1 equal gaps between the centres. For example, centres
            // at 10, 17 and 50 with 3 blocks give a step of 20, so the middle block moves to a
            // centre of 30.
            var step = (lastCenter - firstCenter) / (sorted.Count - 1);
            for (var i = 1; i < sorted.Count - 1; i++)
            {
                var targetCenter = firstCenter + step * i;
                sorted[i].X = targetCenter - sorted[i].Width / 2;
            }
        });
    }

    private void DistributeVButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyToSelectedBlocks(blocks =>
        {
            var sorted = blocks.OrderBy(b => b.Y + b.Height / 2).ToList();
            var firstCenter = sorted[0].Y + sorted[0].Height / 2;
            var lastCenter = sorted[^1].Y + sorted[^1].Height / 2;
            var step = (lastCenter - firstCenter) / (sorted.Count - 1);
            for (var i = 1; i < sorted.Count - 1; i++)
            {
                var targetCenter = firstCenter + step * i;
                sorted[i].Y = targetCenter - sorted[i].Height / 2;
            }
        });
    }

    private void DeleteBlockButton_Click(object sender, RoutedEventArgs e)
    {
        // Deletes every multi-selected block at once - if nothing is multi-selected this falls
        // back to deleting just the single selected block.
        var idsToDelete = _multiSelectedBlockIds.Count > 0
            ? _multiSelectedBlockIds.ToList()
            : (_selectedBlockId != null ? new List<string> { _selectedBlockId } : new List<string>());

        if (idsToDelete.Count == 0)
            return;

        PushUndoSnapshot();
        foreach (var id in idsToDelete)
        {
            var block = CurrentPageBlocks.FirstOrDefault(b => b.Id == id);
            if (block != null)
                CurrentPageBlocks.Remove(block);

            if (_blockVisuals.TryGetValue(id, out var visual))
            {
                PageCanvas.Children.Remove(visual);
                _blockVisuals.Remove(id);
            }
        }

        ClearMultiSelect();
        SelectBlock(null);
        RefreshBlocksList();
        DesignChanged?.Invoke(this, System.EventArgs.Empty);
    }

    private void RefreshPropertiesPanel()
    {
        _suppressPropertyEvents = true;
        try
        {
            // All property controls are filled while the event flag is set, so their TextChanged
            // and Checked handlers don't write back to the model or push undo snapshots.
            var block = _selectedBlockId == null
                ? null
                : CurrentPageBlocks.FirstOrDefault(b => b.Id == _selectedBlockId);

            PropertiesPanel.IsEnabled = block != null;

            if (block == null)
            {
                // With no block selected, only the label box is cleared. The other boxes keep
                // stale text, but the panel is disabled, so they cannot be edited.
                LabelTextBox.Text = string.Empty;
                NumericPropertiesPanel.Visibility = Visibility.Collapsed;
                LetterPropertiesPanel.Visibility = Visibility.Collapsed;
                ChoicePropertiesPanel.Visibility = Visibility.Collapsed;
                return;
            }

            LabelTextBox.Text = block.Label;
            RequiredCheckBox.IsChecked = block.IsRequired;
            HostFieldKeyTextBox.Text = block.HostFieldKey ?? string.Empty;
            WidthTextBox.Text = block.Width.ToString("0.#");
            HeightTextBox.Text = block.Height.ToString("0.#");

            NumericPropertiesPanel.Visibility = block.Type == BlockType.NumericDigitGrid ? Visibility.Visible : Visibility.Collapsed;
            LetterPropertiesPanel.Visibility = block.Type == BlockType.LetterGrid ? Visibility.Visible : Visibility.Collapsed;
            ChoicePropertiesPanel.Visibility = block.Type == BlockType.ChoiceGrid ? Visibility.Visible : Visibility.Collapsed;

            if (block.Type == BlockType.NumericDigitGrid)
            {
                DigitCountTextBox.Text = block.DigitCount.ToString();
                DecimalPlacesTextBox.Text = block.DecimalPlaces.ToString();
            }

            if (block.Type == BlockType.LetterGrid)
            {
                LetterCountTextBox.Text = block.DigitCount.ToString();
            }

            // Choices edit as one item per line in a single multi-line box rather than an
            // add/remove/reorder list widget.
            if (block.Type == BlockType.ChoiceGrid)
            {
                // Lines are joined with the platform newline, and ChoicesTextBox_TextChanged
                // splits on both '\r' and '\n', so the text round-trips.
                ChoicesTextBox.Text = string.Join(System.Environment.NewLine, block.Choices);
            }
        }
        finally
        {
            _suppressPropertyEvents = false;
        }
    }

    private void LabelTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressPropertyEvents || SelectedBlock is not FormBlock block)
            return;
        SnapshotOncePerPropertyEditSession();
        block.Label = LabelTextBox.Text;
        // Rebuilding calls SelectBlock, which runs RefreshPropertiesPanel and rewrites the boxes
        // while events are suppressed. Since the text is already equal, typing carries on
        // uninterrupted.
        if (_selectedBlockId != null)
            RebuildBlockVisual(block);
        RefreshBlocksList();
        DesignChanged?.Invoke(this, System.EventArgs.Empty);
    }

    private FormBlock? SelectedBlock => _selectedBlockId == null
        ? null
        : CurrentPageBlocks.FirstOrDefault(b => b.Id == _selectedBlockId);

    private void NumericProperty_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressPropertyEvents || SelectedBlock is not FormBlock block)
            return;
        SnapshotOncePerPropertyEditSession();

        // All three boxes are re-read on every change, and the block type decides which ones
        // apply. Numeric grids take 1 to 12 digits and letter grids take 1 to 20 letters.
        if (int.TryParse(DigitCountTextBox.Text, out var dc) && block.Type == BlockType.NumericDigitGrid)
            block.DigitCount = System.Math.Clamp(dc, 1, 12);

        if (int.TryParse(DecimalPlacesTextBox.Text, out var dp) && block.Type == BlockType.NumericDigitGrid)
            block.DecimalPlaces = System.Math.Clamp(dp, 0, System.Math.Max(0, block.DigitCount - 1));

        if (int.TryParse(LetterCountTextBox.Text, out var lc) && block.Type == BlockType.LetterGrid)
            block.DigitCount = System.Math.Clamp(lc, 1, 20);

        RebuildBlockVisual(block);
        DesignChanged?.Invoke(this, System.EventArgs.Empty);
    }

    private void ChoicesTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressPropertyEvents || SelectedBlock is not FormBlock block)
            return;
        SnapshotOncePerPropertyEditSession();

        // Blank lines and whitespace-only lines are dropped, and each choice is trimmed.
        // Duplicates are kept.
        block.Choices = ChoicesTextBox.Text
            .Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries)
            .Select(c => c.Trim())
            .Where(c => c.Length > 0)
            .ToList();

        RebuildBlockVisual(block);
        DesignChanged?.Invoke(this, System.EventArgs.Empty);
    }

    private void RequiredCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressPropertyEvents || SelectedBlock is not FormBlock block)
            return;
        SnapshotOncePerPropertyEditSession();

        // A null (indeterminate) check state is stored as required.
        block.IsRequired = RequiredCheckBox.IsChecked ?? true;
        DesignChanged?.Invoke(this, System.EventArgs.Empty);
    }

    private void HostFieldKeyTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressPropertyEvents || SelectedBlock is not FormBlock block)
            return;
        SnapshotOncePerPropertyEditSession();

        // A blank key is stored as null, meaning unbound. Any other key is trimmed.
        block.HostFieldKey = string.IsNullOrWhiteSpace(HostFieldKeyTextBox.Text) ? null : HostFieldKeyTextBox.Text.Trim();
        DesignChanged?.Invoke(this, System.EventArgs.Empty);
    }

    private void SizeProperty_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressPropertyEvents || SelectedBlock is not FormBlock block)
            return;
        SnapshotOncePerPropertyEditSession();

        // Values that don't parse are ignored. Parsed values are clamped to at least 10 mm wide
        // and 8 mm high, and the boxes keep the raw text while typing.
        if (double.TryParse(WidthTextBox.Text, out var w))
            block.Width = System.Math.Max(10, w);

        if (double.TryParse(HeightTextBox.Text, out var h))
            block.Height = System.Math.Max(8, h);

        var widthText = WidthTextBox.Text;
        var widthCaret = WidthTextBox.CaretIndex;
        var heightText = HeightTextBox.Text;
        var heightCaret = HeightTextBox.CaretIndex;
        RebuildBlockVisual(block);
        _suppressPropertyEvents = true;
        try
        {
            WidthTextBox.Text = widthText;
            WidthTextBox.CaretIndex = widthCaret;
            HeightTextBox.Text = heightText;
            HeightTextBox.CaretIndex = heightCaret;
        }
        finally
        {
            _suppressPropertyEvents = false;
        }
        DesignChanged?.Invoke(this, System.EventArgs.Empty);
    }
}
