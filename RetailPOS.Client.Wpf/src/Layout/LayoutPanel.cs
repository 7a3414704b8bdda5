/*
 * Lets the Sales layout model restyle tagged WPF elements and show an edit adorner over them while
 * customizing. Setting any of the attached properties runs OnChanged, which gives each element
 * carrying Key, ResizeEdge, Item or CartColumns one private PanelState. That state subscribes
 * weakly to the host's LayoutChanged and PropertyChanged events, and re-applies item, cart column
 * and panel styling whenever they fire. Every property it overrides is first recorded in a table
 * of original local values. When a style value goes away, the original value, binding or unset
 * state is put back.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace RetailPOS.Client.Wpf.Layout;

/// <summary>
/// Attached properties that let the Sales grid customize itself. Attach
/// <c>Host</c> to a section so the designer can show an edit adorner over it,
/// key a layout panel with <c>Key</c>, and tag a sub-panel's DataGrid with
/// <c>CartColumns</c> to get user-configurable columns.
/// </summary>
public static class LayoutPanel
{
    /// <summary>Edge identifier for the right-side (cart) panel.</summary>
    public const string RightPanelEdge = "RightPanel";

    /// <summary>Edge identifier for the main (product) area.</summary>
    public const string ProductAreaEdge = "ProductArea";

    /// <summary>
    /// Registered with Inherits, so a Host set on a container flows down to every descendant, and
    /// each of them gets the OnChanged callback.
    /// </summary>
    public static readonly DependencyProperty HostProperty =
        DependencyProperty.RegisterAttached("Host", typeof(SalesLayoutViewModel), typeof(LayoutPanel),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits, OnChanged));

    public static readonly DependencyProperty KeyProperty =
        DependencyProperty.RegisterAttached("Key", typeof(string), typeof(LayoutPanel),
            new PropertyMetadata(null, OnChanged));

    public static readonly DependencyProperty ResizeEdgeProperty =
        DependencyProperty.RegisterAttached("ResizeEdge", typeof(string), typeof(LayoutPanel),
            new PropertyMetadata(null, OnChanged));

    public static readonly DependencyProperty ItemProperty =
        DependencyProperty.RegisterAttached("Item", typeof(string), typeof(LayoutPanel),
            new PropertyMetadata(null, OnChanged));

    public static readonly DependencyProperty CartColumnsProperty =
        DependencyProperty.RegisterAttached("CartColumns", typeof(bool), typeof(LayoutPanel),
            new PropertyMetadata(false, OnChanged));

    /// <summary>
    /// No change callback: ApplyColumns reads this tag on each DataGrid column whenever the grid's
    /// state applies.
    /// </summary>
    public static readonly DependencyProperty ColumnProperty =
        DependencyProperty.RegisterAttached("Column", typeof(string), typeof(LayoutPanel));

    /// <summary>Marks the element whose area the dock places are measured in.</summary>
    public static readonly DependencyProperty DockRootProperty =
        DependencyProperty.RegisterAttached("DockRoot", typeof(bool), typeof(LayoutPanel), new PropertyMetadata(false));

    public static bool GetDockRoot(DependencyObject d) => (bool)d.GetValue(DockRootProperty);
    public static void SetDockRoot(DependencyObject d, bool value) => d.SetValue(DockRootProperty, value);

    /// <summary>
    /// Private slot holding the single PanelState created for an element, so later property changes
    /// reuse it instead of subscribing again.
    /// </summary>
    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached("State", typeof(PanelState), typeof(LayoutPanel));

    public static SalesLayoutViewModel GetHost(DependencyObject d) => (SalesLayoutViewModel)d.GetValue(HostProperty);
    public static void SetHost(DependencyObject d, SalesLayoutViewModel value) => d.SetValue(HostProperty, value);

    public static string? GetKey(DependencyObject d) => (string?)d.GetValue(KeyProperty);
    public static void SetKey(DependencyObject d, string? value) => d.SetValue(KeyProperty, value);

    public static string? GetResizeEdge(DependencyObject d) => (string?)d.GetValue(ResizeEdgeProperty);
    public static void SetResizeEdge(DependencyObject d, string? value) => d.SetValue(ResizeEdgeProperty, value);

    public static string? GetItem(DependencyObject d) => (string?)d.GetValue(ItemProperty);
    public static void SetItem(DependencyObject d, string? value) => d.SetValue(ItemProperty, value);

    public static bool GetCartColumns(DependencyObject d) => (bool)d.GetValue(CartColumnsProperty);
    public static void SetCartColumns(DependencyObject d, bool value) => d.SetValue(CartColumnsProperty, value);

    public static string? GetColumn(DependencyObject d) => (string?)d.GetValue(ColumnProperty);
    public static void SetColumn(DependencyObject d, string? value) => d.SetValue(ColumnProperty, value);

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element) return;
        // Elements that only inherit Host, with none of these tags, are skipped, so ordinary
        // descendants never get a PanelState.
        if (GetKey(element) is null && GetResizeEdge(element) is null && GetItem(element) is null
            && !GetCartColumns(element))
            return;

        if (element.GetValue(StateProperty) is not PanelState state)
        {
            state = new PanelState(element);
            element.SetValue(StateProperty, state);
        }

        // Runs on every tagged property change, not only Host changes, so a new Key or Item takes
        // effect at once through Attach's same-host path.
        state.Attach(GetHost(element));
    }

    /// <summary>
    /// True when the event came from the customization chrome itself (an
    /// <see cref="LayoutAdorner"/>), so the designer doesn't hijack clicks
    /// meant for the adorner by selecting the panel under it.
    /// </summary>
    public static bool IsFromLayoutChrome(object? source)
    {
        DependencyObject? d = source as DependencyObject;
        while (d != null)
        {
            if (d is LayoutAdorner) return true;
            // Visuals and 3D visuals climb the visual tree, which is how an adorner's parts reach
            // the LayoutAdorner. Other objects, such as text content elements, have no visual
            // parent and climb the logical tree instead.
            d = d is Visual || d is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(d)
                : LogicalTreeHelper.GetParent(d);
        }
        return false;
    }

    /// <summary>Tracks one element's placement and the host's edit state.</summary>
    private sealed class PanelState
    {
        private readonly FrameworkElement _el;
        private readonly Dictionary<(DependencyObject Target, DependencyProperty Property), object> _originals = new();
        private readonly List<object> _addedResources = new();
        private SalesLayoutViewModel? _host;
        private LayoutAdorner? _adorner;
        private bool? _bare;

        /// <summary>
        /// Tracks one element's overrides and its adorner. It exists for the element's lifetime
        /// once created.
        /// </summary>
        public PanelState(FrameworkElement el)
        {
            _el = el;
            // The adorner layer is usually not found before the element is loaded, so
            // UpdateAdorner is retried here after an earlier call gave up.
            _el.Loaded += (_, _) => UpdateAdorner();
            // Keeps the adorner hidden while its element is collapsed or inside a hidden ancestor.
            _el.IsVisibleChanged += (_, _) =>
            {
                if (_adorner != null)
                    _adorner.Visibility = _el.IsVisible ? Visibility.Visible : Visibility.Collapsed;
            };
        }

        public void Attach(SalesLayoutViewModel? host)
        {
            // Same host, or both null: nothing to resubscribe. Styling is simply re-run, since a
            // tag on the element may have changed.
            if (ReferenceEquals(host, _host))
            {
                Apply();
                return;
            }

            if (_host != null)
            {
                // Weak managers keep the host from holding this element alive. Empty string with
                // PropertyChangedEventManager means every property change is delivered.
                WeakEventManager<SalesLayoutViewModel, EventArgs>.RemoveHandler(_host, nameof(SalesLayoutViewModel.LayoutChanged), OnLayoutChanged);
                PropertyChangedEventManager.RemoveHandler(_host, OnHostPropertyChanged, string.Empty);
            }

            _host = host;

            if (_host != null)
            {
                WeakEventManager<SalesLayoutViewModel, EventArgs>.AddHandler(_host, nameof(SalesLayoutViewModel.LayoutChanged), OnLayoutChanged);
                PropertyChangedEventManager.AddHandler(_host, OnHostPropertyChanged, string.Empty);
            }

            Apply();
            UpdateAdorner();
        }

        private void OnLayoutChanged(object? sender, EventArgs e) => Apply();

        private void OnHostPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // An empty property name means all properties changed, so it is treated as a match for
            // either case.
            if (e.PropertyName is nameof(SalesLayoutViewModel.IsCustomizing)
                               or "")
                UpdateAdorner();

            if (e.PropertyName is nameof(SalesLayoutViewModel.SelectedPanel)
                               or "")
                _adorner?.InvalidateVisual();
        }

        private void UpdateAdorner()
        {
            // Also true when there is no host at all, so detaching a host removes any existing
            // adorner.
            if (_host is not { IsCustomizing: true })
            {
                if (_adorner != null)
                {
                    AdornerLayer.GetAdornerLayer(_el)?.Remove(_adorner);
                    _adorner = null;
                }
                return;
            }

            // Creates at most one adorner. If there is no adorner layer yet, it returns and the
            // Loaded handler tries again.
            if (_adorner != null || _host == null) return;

            AdornerLayer? layer = AdornerLayer.GetAdornerLayer(_el);
            if (layer == null) return;

            // Key and ResizeEdge are read once here, so changing them later does not rebuild an
            // existing adorner.
            _adorner = new LayoutAdorner(_el, _host, GetKey(_el), GetResizeEdge(_el))
            {
                Visibility = _el.IsVisible ? Visibility.Visible : Visibility.Collapsed,
            };
            layer.Add(_adorner);
        }

        private void Apply()
        {
            ApplyItem();
            ApplyColumns();
            ApplyPanel();
        }

        /// <summary>
        /// Applies per-item overrides looked up by the Item id. Each setting needs both a style
        /// value and permission from the item catalog entry; otherwise the property is restored.
        /// </summary>
        private void ApplyItem()
        {
            string? id = GetItem(_el);
            if (id == null) return;

            ItemStyle? style = _host?.Current.FindItem(id);
            SalesItemInfo? info = SalesItems.Find(id);

            if (style is { Hidden: true } && info is { CanHide: true })
                Set(_el, UIElement.VisibilityProperty, Visibility.Collapsed);
            else
                Restore(_el, UIElement.VisibilityProperty);

            if (_el is Control && style?.Height is { } height && info is { CanResize: true })
                Set(_el, FrameworkElement.HeightProperty, height);
            else
                Restore(_el, FrameworkElement.HeightProperty);

            // For a Panel, the text styling goes to its TextBlock and Control children,
            // snapshotted into a list. Any other element is styled itself.
            IEnumerable<FrameworkElement> targets = _el is Panel panel
                ? panel.Children.OfType<FrameworkElement>().Where(c => c is TextBlock or Control).ToList()
                : new[] { _el };

            // Font settings are dropped entirely when the catalog entry does not allow styling, so
            // each target falls back to its original values.
            ItemStyle? text = info is { CanStyle: true } ? style : null;
            foreach (FrameworkElement target in targets)
            {
                if (text?.FontSize is { } size) Set(target, TextElement.FontSizeProperty, size);
                else Restore(target, TextElement.FontSizeProperty);

                if (text?.Bold is { } bold) Set(target, TextElement.FontWeightProperty, bold ? FontWeights.Bold : FontWeights.Normal);
                else Restore(target, TextElement.FontWeightProperty);

                if (text != null && LayoutColors.TryParse(text.Color, out Color color))
                    Set(target, TextElement.ForegroundProperty, LayoutColors.Brush(color));
                else
                    Restore(target, TextElement.ForegroundProperty);
            }
        }

        /// <summary>
        /// Applies visibility, width and order to the grid columns tagged with Column. Untagged
        /// columns are left alone.
        /// </summary>
        private void ApplyColumns()
        {
            if (!GetCartColumns(_el) || _el is not DataGrid grid) return;

            List<DataGridColumn> columns = grid.Columns.Where(c => GetColumn(c) != null).ToList();
            // Without a host, the order falls back to every known cart column in catalog order,
            // with no visibility or width settings.
            List<CartColumnOption> order = _host?.Current.CartColumnsInOrder()
                ?? SalesCartColumns.All.Select(c => new CartColumnOption { Key = c.Key }).ToList();

            foreach (DataGridColumn column in columns)
            {
                string key = GetColumn(column)!;
                CartColumnOption? option = order.FirstOrDefault(o => o.Key == key);
                bool hideable = SalesCartColumns.Find(key)?.CanHide == true;

                if (option is { Visible: false } && hideable)
                    Set(column, DataGridColumn.VisibilityProperty, Visibility.Collapsed);
                else
                    Restore(column, DataGridColumn.VisibilityProperty);

                // The column keyed "Product" never takes a stored width and keeps its original
                // one.
                if (option?.Width is { } width && key != "Product")
                    Set(column, DataGridColumn.WidthProperty, new DataGridLength(width));
                else
                    Restore(column, DataGridColumn.WidthProperty);
            }

            // Columns missing from the order sort last. OrderBy is stable, so they keep their grid
            // order. Example: order Qty, Product, Price and columns Product, Price, Qty, Extra
            // give Qty 0, Product 1, Price 2, Extra 3.
            List<DataGridColumn> sorted = columns.OrderBy(c =>
            {
                int index = order.FindIndex(o => o.Key == GetColumn(c));
                return index < 0 ? int.MaxValue : index;
            }).ToList();
            try
            {
                // DisplayIndex is only written when it differs, because each assignment makes the
                // grid shift the other columns.
                for (int i = 0; i < sorted.Count; i++)
                    if (sorted[i].DisplayIndex != i) sorted[i].DisplayIndex = i;
            }
            catch (ArgumentOutOfRangeException) { }
        }

        /// <summary>
        /// Applies a panel style looked up by Key: background, text, accent and font settings on
        /// the element, plus brush resources for its children.
        /// </summary>
        private void ApplyPanel()
        {
            string? key = GetKey(_el);
            if (key == null) return;

            PanelStyle? style = _host?.Current.Find(key);

            // Worked out only on the first apply, before any padding or corner radius has been
            // overridden, so it describes the markup: a Border with no padding and a square
            // top-left corner.
            if (_bare == null)
            {
                _bare = _el is Border border
                        && border.Padding == default
                        && border.CornerRadius.TopLeft == 0;
            }
            // Such a bare border gets default padding and rounding only while the style supplies a
            // background it can parse.
            bool bare = _bare == true
                        && style is not null
                        && LayoutColors.TryParse(style.Background, out _);

            // Resources this state added last time are cleared first. A color no longer set in the
            // style, such as the accent, therefore leaves no stale brush behind.
            foreach (object resource in _addedResources)
                _el.Resources.Remove(resource);
            _addedResources.Clear();

            DependencyProperty? background = BackgroundProperty(_el);
            if (style != null && LayoutColors.TryParse(style.Background, out Color fill))
            {
                SolidColorBrush brush = LayoutColors.Brush(fill);
                if (background != null) Set(background, brush);
                // Resource lookups inside the element find these keys before any set further up
                // the tree, so children using the shared brush names pick up the panel's colors.
                AddResource("CardBackgroundBrush", brush);
                AddResource("SurfaceAltBrush",
                    LayoutColors.Brush(LayoutColors.Shade(fill, fill.R + fill.G + fill.B > 380 ? 0.94 : 1.25)));
            }
            else if (background != null) Restore(background);

            if (style != null && LayoutColors.TryParse(style.TextColor, out Color text))
            {
                Set(TextElement.ForegroundProperty, LayoutColors.Brush(text));
                AddResource("TextPrimaryBrush", LayoutColors.Brush(text));
                AddResource("TextSecondaryBrush", LayoutColors.Brush(text, 0.72));
            }
            else Restore(TextElement.ForegroundProperty);

            if (style != null && LayoutColors.TryParse(style.AccentColor, out Color accent))
            {
                AddResource("PrimaryAccentBrush", LayoutColors.Brush(accent));
                AddResource("PrimaryAccentDarkBrush", LayoutColors.Brush(LayoutColors.Shade(accent, 0.8)));
            }

            if (!string.IsNullOrWhiteSpace(style?.FontFamily))
                Set(TextElement.FontFamilyProperty, new FontFamily(style.FontFamily));
            else Restore(TextElement.FontFamilyProperty);

            // A scale within 0.001 of 1 counts as none, so no transform is set for it.
            if (style is not null && Math.Abs(style.TextScale - 1d) > 0.001d)
                Set(FrameworkElement.LayoutTransformProperty, new ScaleTransform(style.TextScale, style.TextScale));
            else Restore(FrameworkElement.LayoutTransformProperty);

            // Only Border and Control have a padding property. Panels and other elements skip this
            // block.
            if (PaddingProperty(_el) is { } padding)
            {
                if (style?.Padding is { } inset)
                    Set(padding, new Thickness(inset));
                else if (bare)
                    Set(padding, new Thickness(10, 8, 10, 8));
                else Restore(padding);
            }

            if (_el is Border)
            {
                if (style?.CornerRadius is { } radius)
                    Set(Border.CornerRadiusProperty, new CornerRadius(radius));
                else if (bare)
                    Set(Border.CornerRadiusProperty, new CornerRadius(6));
                else Restore(Border.CornerRadiusProperty);
            }

            if (BorderThicknessProperty(_el) is { } border2)
            {
                // A set ShowBorder gives a 1 or 0 thickness. If it is unset, the original
                // thickness is restored.
                if (style?.ShowBorder is { } show)
                    Set(border2, new Thickness(show ? 1 : 0));
                else Restore(border2);
            }
        }

        /// <summary>
        /// The key, not the brush, is recorded, because removal on the next ApplyPanel goes by key.
        /// </summary>
        private void AddResource(string key, object value)
        {
            _el.Resources[key] = value;
            _addedResources.Add(key);
        }

        private void Set(DependencyProperty dp, object value) => Set(_el, dp, value);
        private void Restore(DependencyProperty dp) => Restore(_el, dp);

        /// <summary>
        /// The original local value is captured only on the first override. Repeated applies cannot
        /// replace it with an applied value. ReadLocalValue yields a binding expression for bound
        /// properties and UnsetValue when nothing was set locally.
        /// </summary>
        private void Set(DependencyObject target, DependencyProperty dp, object value)
        {
            if (!_originals.ContainsKey((target, dp)))
                _originals[(target, dp)] = target.ReadLocalValue(dp);
            target.SetValue(dp, value);
        }

        /// <summary>
        /// Does nothing unless Set recorded an original. Removing the entry lets a later Set
        /// capture the value afresh.
        /// </summary>
        private void Restore(DependencyObject target, DependencyProperty dp)
        {
            if (!_originals.Remove((target, dp), out object? original)) return;

            // A captured binding is re-created from its binding definition, so the property is
            // bound again rather than frozen at its last value.
            if (original is BindingExpressionBase expression)
                BindingOperations.SetBinding(target, dp, expression.ParentBindingBase);
            else if (original == DependencyProperty.UnsetValue)
                target.ClearValue(dp);
            else
                target.SetValue(dp, original);
        }

        /// <summary>
        /// These helpers map an element type to its matching property. Null means the element type
        /// has no such property, and callers skip the setting.
        /// </summary>
        private static DependencyProperty? BackgroundProperty(FrameworkElement e) => e switch
        {
            Border => Border.BackgroundProperty,
            Control => Control.BackgroundProperty,
            Panel => Panel.BackgroundProperty,
            _ => null,
        };

        private static DependencyProperty? PaddingProperty(FrameworkElement e) => e switch
        {
            Border => Border.PaddingProperty,
            Control => Control.PaddingProperty,
            _ => null,
        };

        private static DependencyProperty? BorderThicknessProperty(FrameworkElement e) => e switch
        {
            Border => Border.BorderThicknessProperty,
            Control => Control.BorderThicknessProperty,
            _ => null,
        };
    }
}
