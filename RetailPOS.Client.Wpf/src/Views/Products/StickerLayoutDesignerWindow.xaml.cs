/*
 * Runs an interactive canvas editor for one sticker layout. It clones the caller's elements and
 * draws a Border for each enabled one at its millimetre position, scaled by _pixelsPerMm. Every
 * drag, resize, property edit, add, delete, alignment or reset is written back into the _elements
 * list. _visuals ties each element id to its on-canvas Border, and _selectedId plus
 * _multiSelectedIds drive both the border highlighting and what the properties panel shows. Each
 * mutating action first calls PushUndoSnapshot, which stores the whole list as JSON so Undo and
 * Redo can rebuild the canvas from a saved copy. Save hands the working list out through
 * ResultLayout; Cancel leaves ResultLayout as the empty list it starts with.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using RetailPOS.Client.Wpf.Barcoding;
using RetailPOS.Client.Wpf.Converters;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Products;
using System.Text.Json;

namespace RetailPOS.Client.Wpf.Views.Products;

/// <summary>
/// Modal visual editor for a barcode sticker's layout. The caller
/// supplies the label size, a starting layout, and the live
/// BarcodeStickerViewModel/queue item - the former decides which
/// elements are enabled, the latter supplies the sample text shown
/// on the design canvas.
/// </summary>
public partial class StickerLayoutDesignerWindow : Window
{
    /// <summary>
    /// Label size in millimetres. Together with _pixelsPerMm it fixes the canvas size and bounds
    /// the placement of newly added text elements.
    /// </summary>
    private readonly double _labelWidthMm;
    private readonly double _labelHeightMm;
    /// <summary>
    /// Screen pixels per label millimetre, fixed at construction. Every mm-to-pixel conversion in
    /// the window multiplies or divides by this value.
    /// </summary>
    private readonly double _pixelsPerMm;
    private readonly BarcodeStickerViewModel _vm;
    private readonly StickerQueueItem? _sample;
    /// <summary>
    /// Only enabled elements get an entry here, so every lookup goes through TryGetValue and
    /// quietly skips ids without a visual.
    /// </summary>
    private readonly Dictionary<string, Border> _visuals = new();
    /// <summary>
    /// Ctrl+click selection set, kept apart from _selectedId, which is the primary selection that
    /// feeds the properties panel.
    /// </summary>
    private readonly HashSet<string> _multiSelectedIds = new();
    private List<StickerLayoutElement> _elements;
    private string? _selectedId;
    /// <summary>
    /// Raised while code writes element values into the property controls, so their change handlers
    /// return early instead of treating those writes as user edits.
    /// </summary>
    private bool _suppressPropertyEvents;
    private bool _isDragging;
    /// <summary>
    /// Drag start state captured on mouse-down. During the drag each position is the start position
    /// plus the mouse offset from _dragStartMouse.
    /// </summary>
    private Point _dragStartMouse;
    private double _dragStartLeft;
    private double _dragStartTop;
    private Border? _draggingVisual;
    private bool _isResizing;
    /// <summary>
    /// Resize start state, used the same way as the drag fields but applied to the border's Width
    /// and Height.
    /// </summary>
    private Point _resizeStartMouse;
    private double _resizeStartWidth;
    private double _resizeStartHeight;
    private bool _snapToGridEnabled;
    private const double SnapGridMm = 1.0;
    private const int MaxUndoDepth = 50;
    /// <summary>
    /// Each entry is the entire element list serialized to JSON, taken before a change was applied.
    /// </summary>
    private readonly List<string> _undoStack = new();
    private readonly List<string> _redoStack = new();
    /// <summary>
    /// True once the current selection's property edits have already pushed their one undo
    /// snapshot; SelectElement resets it.
    /// </summary>
    private bool _hasSnapshottedCurrentPropertyEdit;
    /// <summary>
    /// Only grows, and it drives the cascading start offset of each new custom text element.
    /// </summary>
    private int _customTextAddCount;
    /// <summary>
    /// Assigned only by SaveButton_Click, so a cancelled dialog leaves this as the empty list it is
    /// initialised with.
    /// </summary>
    public List<StickerLayoutElement> ResultLayout { get; private set; } = new();

    public StickerLayoutDesignerWindow(StickerSize size,
        List<StickerLayoutElement> initialLayout,
        BarcodeStickerViewModel vm, StickerQueueItem? sample)
    {
        InitializeComponent();
        _labelWidthMm = size.WidthMm;
        _labelHeightMm = size.HeightMm;
        // Scales the label height to about 450 px and clamps the result to 3-20 px per mm. A 30 mm
        // tall label gives 15. A 10 mm label gives 45, which is clamped to 20. A 200 mm label
        // gives 2.25, which is raised to 3. Math.Max(…, 1) keeps a zero height from dividing by
        // zero.
        _pixelsPerMm = Math.Clamp(450.0 / Math.Max(size.HeightMm, 1), 3.0, 20.0);
        _vm = vm;
        _sample = sample;
        // Works on copies so edits never reach the caller's objects unless Save hands this list
        // back.
        _elements = initialLayout.Select(Clone).ToList();
        DesignCanvas.Width = _labelWidthMm * _pixelsPerMm;
        DesignCanvas.Height = _labelHeightMm * _pixelsPerMm;

        // Disabled elements stay in _elements, and so in the saved layout, but get no visual and
        // cannot be selected.
        foreach (var element in _elements.Where(IsCurrentlyEnabled))
            AddElementVisual(element);

        // An empty _visuals here means no element in the starting layout passed
        // IsCurrentlyEnabled.
        if (_visuals.Count == 0)
            SelectedElementTitle.Text = MessageTranslator.Translate(
                "Nothing is enabled - check a box under Label Content first, then reopen this designer.");

        // Both stacks are empty at this point, so Undo and Redo start disabled.
        RefreshUndoRedoButtons();
    }

    /// <summary>
    /// Copies each listed property into a new instance. A property not named here is not carried
    /// into the designer's copy.
    /// </summary>
    private static StickerLayoutElement Clone(StickerLayoutElement e) => new()
    {
        Id = e.Id,
        Kind = e.Kind,
        CustomText = e.CustomText,
        XMm = e.XMm,
        YMm = e.YMm,
        WidthMm = e.WidthMm,
        HeightMm = e.HeightMm,
        FontPt = e.FontPt,
        Bold = e.Bold,
        FontFamily = e.FontFamily,
        Align = e.Align,
        Color = e.Color,
        RotationDegrees = e.RotationDegrees
    };

    /// <summary>
    /// Maps each kind to its matching view model checkbox. Barcode and CustomText are always drawn,
    /// and any kind not listed is never drawn.
    /// </summary>
    private bool IsCurrentlyEnabled(StickerLayoutElement element) => element.Kind switch
    {
        StickerElementKind.ProductName => _vm.ShowProductName,
        StickerElementKind.Barcode => true,
        StickerElementKind.BarcodeText => _vm.ShowBarcodeText,
        StickerElementKind.Price => _vm.ShowPrice,
        StickerElementKind.ExpiryDate => _vm.ShowExpiryDate,
        StickerElementKind.ManufacturingDate => _vm.ShowManufacturingDate,
        StickerElementKind.CompanyName => _vm.ShowCompanyName,
        StickerElementKind.CustomText => true,
        _ => false
    };

    /// <summary>
    /// Canvas placeholder text. Values come from the sample queue item when one is given, and fixed
    /// fallback strings are used otherwise. Price is formatted with N2, so a sale price of 12.5
    /// shows as "12.50" after the currency symbol. Blank sample dates fall back to the fixed
    /// EXP/MFG strings.
    /// </summary>
    private string SampleTextFor(StickerLayoutElement element) => element.Kind switch
    {
        StickerElementKind.ProductName => _sample?.Product.Name ?? "Product Name",
        StickerElementKind.BarcodeText => _sample?.Product.Barcode ?? "0000000000000",
        StickerElementKind.Price => _sample is null
            ? $"{CurrencyDisplay.Symbol} 100.00"
            : $"{CurrencyDisplay.Symbol} {_sample.Product.SalePrice:N2}",
        StickerElementKind.ExpiryDate => "EXP: " + (string.IsNullOrWhiteSpace(_sample?.ExpiryDate) ? "01/2027" : _sample!.ExpiryDate),
        StickerElementKind.ManufacturingDate => "MFG: " + (string.IsNullOrWhiteSpace(_sample?.ManufacturingDate) ? "01/2026" : _sample!.ManufacturingDate),
        StickerElementKind.CompanyName => string.IsNullOrWhiteSpace(_vm.CompanyName) ? "Your Company" : _vm.CompanyName,
        StickerElementKind.CustomText => string.IsNullOrWhiteSpace(element.CustomText) ? "(empty text)" : element.CustomText!,
        _ => string.Empty
    };

    /// <summary>
    /// Any name other than the four listed falls back to black.
    /// </summary>
    private static System.Windows.Media.Brush ColorFor(string color) => color switch
    {
        "Gray" => System.Windows.Media.Brushes.Gray,
        "Red" => System.Windows.Media.Brushes.Red,
        "Blue" => System.Windows.Media.Brushes.Blue,
        "Green" => System.Windows.Media.Brushes.Green,
        _ => System.Windows.Media.Brushes.Black
    };

    /// <summary>
    /// Anything other than Center or Right renders left-aligned.
    /// </summary>
    private static System.Windows.TextAlignment TextAlignFor(string align) => align switch
    {
        "Center" => System.Windows.TextAlignment.Center,
        "Right" => System.Windows.TextAlignment.Right,
        _ => System.Windows.TextAlignment.Left
    };

    /// <summary>
    /// Places the new Border from the element's mm coordinates and registers it under the element
    /// id. The indexer overwrites an existing entry but does not remove the old Border from the
    /// canvas, so callers that rebuild remove or clear the old visual first.
    /// </summary>
    private void AddElementVisual(StickerLayoutElement element)
    {
        var visual = BuildElementVisual(element);
        Canvas.SetLeft(visual, element.XMm * _pixelsPerMm);
        Canvas.SetTop(visual, element.YMm * _pixelsPerMm);
        DesignCanvas.Children.Add(visual);
        _visuals[element.Id] = visual;
    }

    /// <summary>
    /// Builds a Border holding a Grid holding the content. Barcode elements get a fixed placeholder
    /// text and a resize handle; every other kind gets its sample text styled from the element's
    /// font, weight, colour and alignment.
    /// </summary>
    private Border BuildElementVisual(StickerLayoutElement element)
    {
        FrameworkElement content;
        if (element.Kind == StickerElementKind.Barcode)
        {
            content = new TextBlock
            {
                Text = "|||| BARCODE ||||",
                FontSize = 9,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = System.Windows.TextAlignment.Center
            };
        }
        else
        {
            content = new TextBlock
            {
                Text = SampleTextFor(element),
                FontSize = DisplayFontSize(element.FontPt),
                FontFamily = new System.Windows.Media.FontFamily(element.FontFamily),
                FontWeight = element.Bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
                Foreground = ColorFor(element.Color),
                TextAlignment = TextAlignFor(element.Align),
                Margin = new Thickness(2)
            };
        }

        // Starts collapsed. ApplySelectionVisual shows it only while this element is the primary
        // selection and is a barcode.
        var resizeHandle = new Border
        {
            Width = 10,
            Height = 10,
            Background = System.Windows.Media.Brushes.SteelBlue,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            Cursor = System.Windows.Input.Cursors.SizeNWSE,
            Visibility = Visibility.Collapsed
        };
        resizeHandle.MouseLeftButtonDown += ResizeHandle_MouseLeftButtonDown;

        var grid = new Grid();
        grid.Children.Add(content);
        // Only barcodes receive the handle, so only barcode elements can be resized on the canvas.
        if (element.Kind == StickerElementKind.Barcode)
            grid.Children.Add(resizeHandle);

        // Width is at least 20 px, so a 40 mm width at 15 px/mm gives 600 px and a 1 mm width
        // gives 20 px. Barcodes get an explicit height of at least 14 px, while text elements use
        // NaN so the Border sizes to its text. Tag carries the element id and its resize handle
        // for the mouse handlers. Rotation is applied about the centre and skipped for multiples
        // of 360: 360 gives 0 and no transform, while -90 gives an absolute value of 90 and is
        // rotated.
        var border = new Border
        {
            Width = Math.Max(element.WidthMm * _pixelsPerMm, 20),
            Height = element.Kind == StickerElementKind.Barcode
                ? Math.Max(element.HeightMm * _pixelsPerMm, 14)
                : double.NaN,
            BorderBrush = System.Windows.Media.Brushes.LightGray,
            BorderThickness = new Thickness(1),
            Background = System.Windows.Media.Brushes.Transparent,
            Child = grid,
            Tag = new Tuple<string, Border>(element.Id, resizeHandle),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = Math.Abs(element.RotationDegrees % 360) > 0.01
                ? new System.Windows.Media.RotateTransform(element.RotationDegrees)
                : null
        };
        // Every element visual starts a selection or drag through this handler.
        border.MouseLeftButtonDown += ElementVisual_MouseLeftButtonDown;
        return border;
    }

    /// <summary>
    /// Scaled to the designer's own screen zoom - deliberately not
    /// actual print-output scale, which would be too small to show
    /// text legibly at the current screen mm-to-pixel ratio.
    /// </summary>
    private double DisplayFontSize(double fontPt)
    {
        // Ratio of the designer zoom to true 96-dpi scale, which is about 3.78 px per mm. At 15
        // px/mm the ratio is about 3.97.
        double screenPxPerMm = _pixelsPerMm / (96.0 / 25.4);
        // Converts points to 96-dpi pixels and then applies the zoom ratio, with a 4 pt floor. At
        // 15 px/mm a 7 pt font gives 7 × 1.333 × 3.97 ≈ 37 px.
        return Math.Max(fontPt, 4) * (96.0 / 72.0) * screenPxPerMm;
    }

    /// <summary>
    /// Replaces an element's visual after a property change. First throws if no element has this
    /// id, and the method returns silently when the element has no visual.
    /// </summary>
    private void RebuildVisual(string id)
    {
        var element = _elements.First(e => e.Id == id);
        if (!_visuals.TryGetValue(id, out var old)) return;

        // The new Border keeps the old one's canvas position rather than recomputing it from the
        // element's mm values.
        double left = Canvas.GetLeft(old);
        double top = Canvas.GetTop(old);
        DesignCanvas.Children.Remove(old);
        var visual = BuildElementVisual(element);
        Canvas.SetLeft(visual, left);
        Canvas.SetTop(visual, top);
        DesignCanvas.Children.Add(visual);
        _visuals[id] = visual;

        // A freshly built Border has the default light gray border, so any selection styling has
        // to be applied again.
        if (_selectedId == id || _multiSelectedIds.Contains(id))
            ApplySelectionVisual(id);
    }

    /// <summary>
    /// The primary selection gets a 2 px steel blue border, a multi-selected element gets 2 px
    /// orange, and everything else gets 1 px light gray. An element that is both primary and
    /// multi-selected shows as primary.
    /// </summary>
    private void ApplySelectionVisual(string id)
    {
        if (!_visuals.TryGetValue(id, out var border)) return;
        bool primary = _selectedId == id;
        bool multi = _multiSelectedIds.Contains(id);
        border.BorderBrush = primary
            ? System.Windows.Media.Brushes.SteelBlue
            : multi
                ? System.Windows.Media.Brushes.Orange
                : System.Windows.Media.Brushes.LightGray;
        border.BorderThickness = new Thickness(primary || multi ? 2 : 1);
        if (border.Tag is Tuple<string, Border> tag)
            tag.Item2.Visibility = primary
                && _elements.First(e => e.Id == id).Kind == StickerElementKind.Barcode
                    ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Makes id the primary selection and loads its values into the properties panel. The
    /// Ctrl+click multi-selection is left unchanged.
    /// </summary>
    private void SelectElement(string id)
    {
        // Re-apply the border of every previously highlighted element
        // (the old primary and any multi-selected ones) - the call to
        // ApplySelectionVisual(id) below only knows about the new primary.
        var previousIds = new List<string>(_multiSelectedIds) { _selectedId ?? string.Empty };
        _selectedId = id;
        foreach (string? prev in previousIds.Where(p => !string.IsNullOrEmpty(p)))
            ApplySelectionVisual(prev!);
        ApplySelectionVisual(id);
        var element = _elements.First(e => e.Id == id);
        // Setting values such as RotationSlider.Value raises their change events. Without the flag
        // those handlers would snapshot and rebuild the element. The finally block resets the flag
        // even if populating a control throws.
        _suppressPropertyEvents = true;
        try
        {
            PropertiesPanel.IsEnabled = true;
            SelectedElementTitle.Text = MessageTranslator.Translate(element.Kind switch
            {
                StickerElementKind.ProductName => "Product Name",
                StickerElementKind.Barcode => "Barcode",
                StickerElementKind.BarcodeText => "Barcode Text",
                StickerElementKind.Price => "Price",
                StickerElementKind.ExpiryDate => "Expiry Date",
                StickerElementKind.ManufacturingDate => "Manufacturing Date",
                StickerElementKind.CompanyName => "Company Name",
                StickerElementKind.CustomText => "Custom Text",
                _ => element.Kind.ToString()
            });

            bool isBarcode = element.Kind == StickerElementKind.Barcode;
            bool isCustomText = element.Kind == StickerElementKind.CustomText;
            CustomTextPanel.Visibility = isCustomText ? Visibility.Visible : Visibility.Collapsed;
            FontSizePanel.Visibility = isBarcode ? Visibility.Collapsed : Visibility.Visible;
            // Only custom text can be deleted. With a multi-selection, every selected element must
            // be CustomText for the button to be enabled; otherwise the primary alone decides.
            DeleteButton.IsEnabled = _multiSelectedIds.Count > 0
                ? _multiSelectedIds.All(mid => _elements.First(e => e.Id == mid).Kind == StickerElementKind.CustomText)
                : isCustomText;

            CustomTextTextBox.Text = element.CustomText ?? string.Empty;
            // Shows at most one decimal, so 7.0 appears as "7" and 10.66 as "10.7".
            FontSizeTextBox.Text = element.FontPt.ToString("0.#");
            BoldCheckBox.IsChecked = element.Bold;
            RotationSlider.Value = element.RotationDegrees;
            XTextBox.Text = element.XMm.ToString("0.#");
            YTextBox.Text = element.YMm.ToString("0.#");
            // If no item matches the stored name, the combo keeps whatever it had selected before.
            SelectComboItem(FontFamilyComboBox, element.FontFamily);
            SelectComboItem(ColorComboBox, element.Color);
            AlignLeftToggle.IsChecked = element.Align == "Left";
            AlignCenterToggle.IsChecked = element.Align == "Center";
            AlignRightToggle.IsChecked = element.Align == "Right";
        }
        finally
        {
            _suppressPropertyEvents = false;
        }
        // Starts a new edit session, so the next property change on this element pushes exactly
        // one snapshot.
        _hasSnapshottedCurrentPropertyEdit = false;
    }

    /// <summary>
    /// Matches items by their string Content. The casts require every item to be a ComboBoxItem
    /// with string content.
    /// </summary>
    private static void SelectComboItem(ComboBox combo, string content)
    {
        foreach (ComboBoxItem item in combo.Items)
            if ((string)item.Content == content) { combo.SelectedItem = item; break; }
    }

    /// <summary>
    /// Clears both the primary and the multi-selection, restores their borders, and disables the
    /// properties panel and the delete button.
    /// </summary>
    private void DeselectAll()
    {
        var previousIds = new List<string>(_multiSelectedIds) { _selectedId ?? string.Empty };
        _selectedId = null;
        _multiSelectedIds.Clear();
        foreach (string? id in previousIds.Where(x => !string.IsNullOrEmpty(x)))
            ApplySelectionVisual(id!);
        PropertiesPanel.IsEnabled = false;
        SelectedElementTitle.Text = MessageTranslator.Translate("(nothing selected)");
        DeleteButton.IsEnabled = false;
        RefreshAlignButtons();
    }

    /// <summary>
    /// Adds or removes id from the multi-selection without changing the primary selection.
    /// </summary>
    private void ToggleMultiSelect(string id)
    {
        if (_multiSelectedIds.Contains(id)) _multiSelectedIds.Remove(id);
        else _multiSelectedIds.Add(id);
        ApplySelectionVisual(id);
        RefreshAlignButtons();
    }

    private void ClearMultiSelect()
    {
        var previous = _multiSelectedIds.ToList();
        _multiSelectedIds.Clear();
        foreach (string id in previous)
            ApplySelectionVisual(id);
        RefreshAlignButtons();
    }

    /// <summary>
    /// Alignment and distribution need at least two multi-selected elements; ApplyToSelected
    /// enforces the same minimum.
    /// </summary>
    private void RefreshAlignButtons()
    {
        bool enabled = _multiSelectedIds.Count >= 2;
        AlignLeftButton.IsEnabled = enabled;
        AlignRightButton.IsEnabled = enabled;
        AlignTopButton.IsEnabled = enabled;
        AlignBottomButton.IsEnabled = enabled;
        AlignCenterHButton.IsEnabled = enabled;
        AlignCenterVButton.IsEnabled = enabled;
        DistributeHButton.IsEnabled = enabled;
    }

    private void DesignCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only clicks on bare canvas deselect. A click on an element has an OriginalSource inside
        // that element's Border and is marked handled by the element handler.
        if (e.OriginalSource == DesignCanvas)
            DeselectAll();
    }

    private void ElementVisual_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border border) return;
        // The tuple comes from BuildElementVisual and supplies the element id.
        var (id, _) = (Tuple<string, Border>)border.Tag;

        // Ctrl+click is multi-select only - a plain click/drag stays
        // single-select, so move/resize behave the same as before once
        // something's multi-selected.
        if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            ToggleMultiSelect(id);
            e.Handled = true;
            return;
        }

        // A plain click drops any multi-selection before making this element primary.
        ClearMultiSelect();
        SelectElement(id);
        _isDragging = true;
        _draggingVisual = border;
        _dragStartMouse = e.GetPosition(DesignCanvas);
        _dragStartLeft = Canvas.GetLeft(border);
        _dragStartTop = Canvas.GetTop(border);
        // Mouse capture keeps move and up events coming even when the pointer leaves the Border.
        // The two handlers are attached per drag and detached on release.
        border.CaptureMouse();
        border.MouseMove += ElementVisual_MouseMove;
        border.MouseLeftButtonUp += ElementVisual_MouseLeftButtonUp;
        // Marking the event handled stops it bubbling to the canvas handler.
        e.Handled = true;
    }

    private void ElementVisual_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDragging || _draggingVisual is null) return;
        var pos = e.GetPosition(DesignCanvas);
        // Keeps the visual inside the canvas: left stays between 0 and the canvas width minus the
        // visual's width. If the visual is wider than the canvas, Min goes negative and Max forces
        // 0.
        double newLeft = Math.Max(0, Math.Min(DesignCanvas.Width - _draggingVisual.ActualWidth, _dragStartLeft + (pos.X - _dragStartMouse.X)));
        double newTop = Math.Max(0, Math.Min(DesignCanvas.Height - _draggingVisual.ActualHeight, _dragStartTop + (pos.Y - _dragStartMouse.Y)));
        Canvas.SetLeft(_draggingVisual, newLeft);
        Canvas.SetTop(_draggingVisual, newTop);
    }

    /// <summary>
    /// Rounds to the nearest SnapGridMm only when the checkbox is on, and is used only at the end
    /// of a drag. Math.Round's default rounding sends exact halves to even, so 10.5 snaps to 10.
    /// </summary>
    private double SnapMm(double valueMm) =>
        _snapToGridEnabled ? Math.Round(valueMm / SnapGridMm) * SnapGridMm : valueMm;

    /// <summary>
    /// Also runs for a click with no movement, because mouse-down always starts a drag.
    /// </summary>
    private void ElementVisual_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDragging || _draggingVisual is null) return;
        _isDragging = false;
        _draggingVisual.ReleaseMouseCapture();
        _draggingVisual.MouseMove -= ElementVisual_MouseMove;
        _draggingVisual.MouseLeftButtonUp -= ElementVisual_MouseLeftButtonUp;

        // A plain click without movement lands here too - don't push
        // an undo step unless the element's actually moved.
        var (id, _) = (Tuple<string, Border>)_draggingVisual.Tag;
        var element = _elements.First(el => el.Id == id);
        // Converts pixels to mm rounded to 0.1 and then snaps. At 15 px/mm, a left of 160 px
        // becomes 10.67, then 10.7, then 11 with snapping on.
        double snappedX = SnapMm(Math.Round(Canvas.GetLeft(_draggingVisual) / _pixelsPerMm, 1));
        double snappedY = SnapMm(Math.Round(Canvas.GetTop(_draggingVisual) / _pixelsPerMm, 1));
        // The snapshot must be taken before XMm and YMm are assigned, so Undo restores the
        // pre-drag position.
        if (Math.Abs(snappedX - element.XMm) > 0.05 || Math.Abs(snappedY - element.YMm) > 0.05)
            PushUndoSnapshot();
        element.XMm = snappedX;
        element.YMm = snappedY;

        // Moves the visual to the snapped position so the canvas matches the stored mm values.
        Canvas.SetLeft(_draggingVisual, element.XMm * _pixelsPerMm);
        Canvas.SetTop(_draggingVisual, element.YMm * _pixelsPerMm);
        if (_selectedId == id)
        {
            // The flag stops PositionTextBox_TextChanged from opening an edit snapshot for these
            // programmatic writes.
            _suppressPropertyEvents = true;
            XTextBox.Text = element.XMm.ToString("0.#");
            YTextBox.Text = element.YMm.ToString("0.#");
            _suppressPropertyEvents = false;
        }
        _draggingVisual = null;
    }

    private void ResizeHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Always resizes the primary selection's Border, because the handle is only visible on a
        // primary barcode.
        if (sender is not Border handle || _selectedId is null) return;
        if (!_visuals.TryGetValue(_selectedId, out var border)) return;
        _isResizing = true;
        _resizeStartMouse = e.GetPosition(DesignCanvas);
        _resizeStartWidth = border.Width;
        _resizeStartHeight = border.Height;
        handle.CaptureMouse();
        handle.MouseMove += ResizeHandle_MouseMove;
        handle.MouseLeftButtonUp += ResizeHandle_MouseLeftButtonUp;
        // Handled keeps the press from bubbling to the enclosing Border's drag handler.
        e.Handled = true;
    }

    private void ResizeHandle_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isResizing || _selectedId is null) return;
        if (!_visuals.TryGetValue(_selectedId, out var border)) return;
        var pos = e.GetPosition(DesignCanvas);
        // Minimum size is 10 mm wide by 4 mm high, converted to pixels; at 15 px/mm that is 150 ×
        // 60 px.
        border.Width = Math.Max(10 * _pixelsPerMm, _resizeStartWidth + (pos.X - _resizeStartMouse.X));
        border.Height = Math.Max(4 * _pixelsPerMm, _resizeStartHeight + (pos.Y - _resizeStartMouse.Y));
    }

    private void ResizeHandle_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isResizing || sender is not Border handle || _selectedId is null) return;
        _isResizing = false;
        handle.ReleaseMouseCapture();
        handle.MouseMove -= ResizeHandle_MouseMove;
        handle.MouseLeftButtonUp -= ResizeHandle_MouseLeftButtonUp;
        if (_visuals.TryGetValue(_selectedId, out var border))
        {
            var element = _elements.First(el => el.Id == _selectedId);
            // A snapshot is pushed only for a change larger than half a pixel, and it is taken
            // before the new size is written to the element.
            if (Math.Abs(border.Width - _resizeStartWidth) > 0.5 || Math.Abs(border.Height - _resizeStartHeight) > 0.5)
                PushUndoSnapshot();
            // Stored in mm rounded to 0.1, so 600 px at 15 px/mm becomes 40.0 mm.
            element.WidthMm = Math.Round(border.Width / _pixelsPerMm, 1);
            element.HeightMm = Math.Round(border.Height / _pixelsPerMm, 1);
        }
    }

    // Snapshots once per "property edit session" (the first time any
    // property/position/rotation value actually changes after a given
    // SelectElement) rather than on every single keystroke or slider-
    // drag event - otherwise one undo would only revert the very last
    // change out of a whole session of incremental edits to the same
    // element, not the whole session itself.
    private void SnapshotOncePerPropertyEditSession()
    {
        if (_hasSnapshottedCurrentPropertyEdit) return;
        PushUndoSnapshot();
        _hasSnapshottedCurrentPropertyEdit = true;
    }

    // The handlers below deliberately don't snapshot per keystroke at all
    // - SnapshotOncePerPropertyEditSession's own _hasSnapshottedCurrent-
    // PropertyEdit flag, cleared by SelectElement, is what bounds an
    // entire typing session to one single undo step instead.

    private void CustomTextTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_suppressPropertyEvents || _selectedId is null) return;
        SnapshotOncePerPropertyEditSession();
        var element = _elements.First(el => el.Id == _selectedId);
        element.CustomText = CustomTextTextBox.Text;
        // Rebuilds the visual on every keystroke so the canvas shows the typed text straight away.
        RebuildVisual(_selectedId);
    }

    private void FontSizeTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_suppressPropertyEvents || _selectedId is null) return;
        // Text that does not parse, or a value of zero or below, is ignored. The previous size is
        // kept and no snapshot is taken, so typing "" or "0" changes nothing.
        if (!double.TryParse(FontSizeTextBox.Text, out var size) || size <= 0) return;
        SnapshotOncePerPropertyEditSession();
        var element = _elements.First(el => el.Id == _selectedId);
        element.FontPt = size;
        RebuildVisual(_selectedId);
    }

    private void FontFamilyComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_suppressPropertyEvents || _selectedId is null) return;
        if (FontFamilyComboBox.SelectedItem is not ComboBoxItem item) return;
        SnapshotOncePerPropertyEditSession();
        var element = _elements.First(el => el.Id == _selectedId);
        // The item's Content is used directly as the font family name.
        element.FontFamily = (string)item.Content;
        RebuildVisual(_selectedId);
    }

    private void ColorComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_suppressPropertyEvents || _selectedId is null) return;
        if (ColorComboBox.SelectedItem is not ComboBoxItem item) return;
        SnapshotOncePerPropertyEditSession();
        var element = _elements.First(el => el.Id == _selectedId);
        element.Color = (string)item.Content;
        RebuildVisual(_selectedId);
    }

    private void AlignToggle_Click(object sender, RoutedEventArgs e)
    {
        if (_suppressPropertyEvents || _selectedId is null) return;
        if (sender is not ToggleButton clicked) return;

        // Keeps the three alignment toggles behaving like an actual
        // radio group - clicking one unchecks the other two.
        _suppressPropertyEvents = true;
        // The flag stays raised while the sibling toggles are set, so none of the property
        // handlers treats these changes as an edit.
        AlignLeftToggle.IsChecked = clicked == AlignLeftToggle;
        AlignCenterToggle.IsChecked = clicked == AlignCenterToggle;
        AlignRightToggle.IsChecked = clicked == AlignRightToggle;
        _suppressPropertyEvents = false;

        SnapshotOncePerPropertyEditSession();
        var element = _elements.First(el => el.Id == _selectedId);
        // Any clicked toggle other than Left or Center maps to "Right".
        element.Align = clicked == AlignLeftToggle ? "Left"
            : clicked == AlignCenterToggle ? "Center" : "Right";
        RebuildVisual(_selectedId);
    }

    private void BoldCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressPropertyEvents || _selectedId is null) return;
        SnapshotOncePerPropertyEditSession();
        var element = _elements.First(el => el.Id == _selectedId);
        // A null (indeterminate) check state counts as not bold.
        element.Bold = BoldCheckBox.IsChecked == true;
        RebuildVisual(_selectedId);
    }

    private void RotationSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressPropertyEvents || _selectedId is null) return;
        SnapshotOncePerPropertyEditSession();
        var element = _elements.First(el => el.Id == _selectedId);
        element.RotationDegrees = RotationSlider.Value;
        RebuildVisual(_selectedId);
    }

    private void PositionTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_suppressPropertyEvents || _selectedId is null) return;
        // Only an element with a visual can be moved this way, since its Border is repositioned
        // directly instead of rebuilt.
        if (!_visuals.TryGetValue(_selectedId, out var border)) return;
        SnapshotOncePerPropertyEditSession();
        var element = _elements.First(el => el.Id == _selectedId);
        // Both boxes are parsed on every change to either one. An unparsable box leaves that axis
        // unchanged, and negative values are clamped to 0.
        if (double.TryParse(XTextBox.Text, out var x))
        {
            element.XMm = Math.Max(0, x);
            Canvas.SetLeft(border, element.XMm * _pixelsPerMm);
        }
        if (double.TryParse(YTextBox.Text, out var y))
        {
            element.YMm = Math.Max(0, y);
            Canvas.SetTop(border, element.YMm * _pixelsPerMm);
        }
    }

    private void AddTextButton_Click(object sender, RoutedEventArgs e)
    {
        // The snapshot comes first so a single Undo removes the added element.
        PushUndoSnapshot();
        _customTextAddCount++;
        // Cascade each new text box's starting position down by 3 mm per
        // add, so repeated clicks don't stack exactly on top of each
        // other.
        double offset = (_customTextAddCount - 1) * 3.0 % Math.Max(_labelWidthMm / 2, 1);
        var newElement = new StickerLayoutElement
        {
            Kind = StickerElementKind.CustomText,
            CustomText = "New Text",
            XMm = Math.Min(offset, Math.Max(_labelWidthMm - 10, 0)),
            YMm = Math.Min(offset, Math.Max(_labelHeightMm - 4, 0)),
            WidthMm = Math.Max(_labelWidthMm * 0.6, 10),
            FontPt = 7,
            Align = "Left"
        };
        _elements.Add(newElement);
        AddElementVisual(newElement);
        // SelectElement fills the text box with the flag raised, so focusing and selecting the
        // text lets the user type over it without an extra snapshot.
        SelectElement(newElement.Id);
        CustomTextTextBox.Focus();
        CustomTextTextBox.SelectAll();
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        // A multi-selection takes precedence over the primary selection as the delete target.
        var idsToDelete = _multiSelectedIds.Count > 0
            ? _multiSelectedIds.ToList()
            : _selectedId is not null ? new List<string> { _selectedId } : new List<string>();
        // Anything other than CustomText is filtered out. If nothing remains, the method returns
        // before any snapshot is pushed.
        idsToDelete = idsToDelete.Where(id =>
            _elements.First(el => el.Id == id).Kind == StickerElementKind.CustomText).ToList();
        if (idsToDelete.Count == 0) return;

        PushUndoSnapshot();
        foreach (string id in idsToDelete)
        {
            _elements.RemoveAll(el => el.Id == id);
            if (_visuals.TryGetValue(id, out var visual))
            {
                DesignCanvas.Children.Remove(visual);
                _visuals.Remove(id);
            }
        }
        // Deleted ids may still be in the selection sets, so everything is cleared.
        DeselectAll();
    }

    /// <summary>
    /// Resolved at click time (not tracked across selection changes) so
    /// the alignment operations below always work on the current
    /// multi-selection.
    /// </summary>
    private List<StickerLayoutElement> SelectedMultiElements =>
        _elements.Where(el => _multiSelectedIds.Contains(el.Id)).ToList();

    /// <summary>
    /// Actual rendered width/height in mm - not just raw font size - via
    /// the live visual's own ActualWidth/ActualHeight, so a text
    /// element's edge-aligning alignment math uses how big its text
    /// actually renders after this window's own screen-zoom/font pt
    /// conversion rather than a rough guess.
    /// </summary>
    private (double widthMm, double heightMm) VisualSizeMm(StickerLayoutElement el)
    {
        // An element without a visual falls back to its stored width and a 4 mm height.
        if (!_visuals.TryGetValue(el.Id, out var border))
            return (el.WidthMm, 4);
        // A zero or NaN actual size, as before layout has run, falls back to WidthMm and 4 mm. A
        // laid-out Border 300 px wide at 15 px/mm reports 20 mm.
        return (border.ActualWidth > 0 && !double.IsNaN(border.ActualWidth)
            ? border.ActualWidth : el.WidthMm * _pixelsPerMm,
            border.ActualHeight > 0 && !double.IsNaN(border.ActualHeight)
            ? border.ActualHeight : 4 * _pixelsPerMm) is (var w, var h)
            ? (w / _pixelsPerMm, h / _pixelsPerMm) : (el.WidthMm, 4);
    }

    /// <summary>
    /// Does nothing with fewer than two elements, and pushes no snapshot in that case. After the
    /// callback changes mm values, each Border is moved to match.
    /// </summary>
    private void ApplyToSelected(Action<List<StickerLayoutElement>> apply)
    {
        var elements = SelectedMultiElements;
        if (elements.Count < 2) return;
        PushUndoSnapshot();
        apply(elements);
        foreach (var el in elements)
        {
            if (!_visuals.TryGetValue(el.Id, out var border)) continue;
            Canvas.SetLeft(border, el.XMm * _pixelsPerMm);
            Canvas.SetTop(border, el.YMm * _pixelsPerMm);
        }
    }

    private void AlignLeftButton_Click(object sender, RoutedEventArgs e) =>
        ApplyToSelected(elements =>
        {
            // Every left edge moves to the smallest X in the group.
            double minX = elements.Min(el => el.XMm);
            foreach (var el in elements) el.XMm = minX;
        });

    private void AlignRightButton_Click(object sender, RoutedEventArgs e) =>
        ApplyToSelected(elements =>
        {
            // An element at X 5 and 20 mm wide ends at 25; another at X 10 and 10 mm wide ends at
            // 20. Both then end at 25, so the second moves to X 15.
            double maxRightEdge = elements.Max(el => el.XMm + VisualSizeMm(el).widthMm);
            foreach (var el in elements) el.XMm = maxRightEdge - VisualSizeMm(el).widthMm;
        });

    private void AlignTopButton_Click(object sender, RoutedEventArgs e) =>
        ApplyToSelected(elements =>
        {
            double minY = elements.Min(el => el.YMm);
            foreach (var el in elements) el.YMm = minY;
        });

    private void AlignBottomButton_Click(object sender, RoutedEventArgs e) =>
        ApplyToSelected(elements =>
        {
            double maxBottomEdge = elements.Max(el => el.YMm + VisualSizeMm(el).heightMm);
            foreach (var el in elements) el.YMm = maxBottomEdge - VisualSizeMm(el).heightMm;
        });

    private void AlignCenterHButton_Click(object sender, RoutedEventArgs e) =>
        ApplyToSelected(elements =>
        {
            // Centres at 10 and 20 mm average to 15, and each element is placed so its own centre
            // lands there.
            double avgCenterX = elements.Average(el => el.XMm + VisualSizeMm(el).widthMm / 2);
            foreach (var el in elements) el.XMm = avgCenterX - VisualSizeMm(el).widthMm / 2;
        });

    private void AlignCenterVButton_Click(object sender, RoutedEventArgs e) =>
        ApplyToSelected(elements =>
        {
            double avgCenterY = elements.Average(el => el.YMm + VisualSizeMm(el).heightMm / 2);
            foreach (var el in elements) el.YMm = avgCenterY - VisualSizeMm(el).heightMm / 2;
        });

    private void DistributeHButton_Click(object sender, RoutedEventArgs e) =>
        ApplyToSelected(elements =>
        {
            // Elements are ordered by centre. The first and last stay put and the inner ones are
            // spaced evenly: centres 10, 14 and 40 give a step of 15, so the middle centre moves
            // to 25.
            var ordered = elements.OrderBy(el => el.XMm + VisualSizeMm(el).widthMm / 2).ToList();
            double firstCenterX = ordered[0].XMm + VisualSizeMm(ordered[0]).widthMm / 2;
            double lastCenterX = ordered[^1].XMm + VisualSizeMm(ordered[^1]).widthMm / 2;
            // ApplyToSelected guarantees at least two elements, so the divisor is at least 1. With
            // exactly two, the loop below does not run.
            double step = (lastCenterX - firstCenterX) / (ordered.Count - 1);
            for (int i = 1; i < ordered.Count - 1; i++)
            {
                double targetCenterX = firstCenterX + step * i;
                ordered[i].XMm = targetCenterX - VisualSizeMm(ordered[i]).widthMm / 2;
            }
        });

    /// <summary>
    /// Full-list JSON snapshot rather than incremental change-journaling
    /// - small lists + tiny element records make whole-list serialization
    /// far simpler and cheap enough that a per-element diff-based undo
    /// stored alongside wouldn't be worth the added bookkeeping here.
    /// Called BEFORE each mutating operation, not after, so Undo can just
    /// pop the last saved state back.
    /// </summary>
    private void PushUndoSnapshot()
    {
        _undoStack.Add(JsonSerializer.Serialize(_elements));
        // Past MaxUndoDepth the oldest entry is dropped, so at most 50 steps can be undone.
        if (_undoStack.Count > MaxUndoDepth)
            _undoStack.RemoveAt(0);
        // Any new change makes the redo history unreachable, so it is discarded.
        _redoStack.Clear();
        RefreshUndoRedoButtons();
    }

    private void Undo()
    {
        if (_undoStack.Count == 0) return;
        // The current state goes onto the redo stack before the undo entry is loaded, so Redo can
        // return to it.
        _redoStack.Add(JsonSerializer.Serialize(_elements));
        string snapshot = _undoStack[^1];
        _undoStack.RemoveAt(_undoStack.Count - 1);
        LoadElementsFromSnapshot(snapshot);
        RefreshUndoRedoButtons();
    }

    private void Redo()
    {
        if (_redoStack.Count == 0) return;
        // Mirrors Undo: the current state goes back onto the undo stack before the redo entry is
        // loaded.
        _undoStack.Add(JsonSerializer.Serialize(_elements));
        string snapshot = _redoStack[^1];
        _redoStack.RemoveAt(_redoStack.Count - 1);
        LoadElementsFromSnapshot(snapshot);
        RefreshUndoRedoButtons();
    }

    private void LoadElementsFromSnapshot(string json)
    {
        var restored = JsonSerializer.Deserialize<List<StickerLayoutElement>>(json);
        if (restored is null) return;
        _elements = restored;
        // _visuals and the canvas are emptied before DeselectAll, so its restyling finds no stale
        // Borders and skips the old ids.
        _visuals.Clear();
        DesignCanvas.Children.Clear();
        DeselectAll();
        // Enablement is checked again on restore, so only elements enabled in the view model are
        // redrawn from the restored positions.
        foreach (var element in _elements.Where(IsCurrentlyEnabled))
            AddElementVisual(element);
    }

    private void RefreshUndoRedoButtons()
    {
        UndoButton.IsEnabled = _undoStack.Count > 0;
        RedoButton.IsEnabled = _redoStack.Count > 0;
    }

    private void UndoButton_Click(object sender, RoutedEventArgs e) => Undo();

    private void RedoButton_Click(object sender, RoutedEventArgs e) => Redo();

    /// <summary>
    /// Ctrl+Z undoes, Ctrl+Y redoes.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Requires Ctrl alone, so Ctrl+Shift+Z is not treated as undo.
        if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            if (e.Key == Key.Z)
            {
                Undo();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Y)
            {
                Redo();
                e.Handled = true;
            }
        }
    }

    private void SnapToGrid_Changed(object sender, RoutedEventArgs e) =>
        _snapToGridEnabled = SnapToGridCheckBox.IsChecked == true;

    private void ResetButton_Click(object sender, RoutedEventArgs e)
    {
        // The snapshot is taken first, so a reset can be undone back to the prior layout.
        PushUndoSnapshot();
        _elements = StickerLayoutElement.DefaultLayout(_labelWidthMm, _labelHeightMm);
        // Uses the same rebuild order as LoadElementsFromSnapshot: the visuals map and canvas are
        // cleared before DeselectAll, and then enabled elements are redrawn.
        _visuals.Clear();
        DesignCanvas.Children.Clear();
        DeselectAll();
        foreach (var element in _elements.Where(IsCurrentlyEnabled))
            AddElementVisual(element);
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Hands out the working list itself, including disabled elements that were kept but never
        // drawn.
        ResultLayout = _elements;
        DialogResult = true;
        Close();
    }
}
