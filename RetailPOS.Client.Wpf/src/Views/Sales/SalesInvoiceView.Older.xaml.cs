using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Wpf.Layout;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Sales;

namespace RetailPOS.Client.Wpf.Views.Sales
{
    public partial class SalesInvoiceView : UserControl
    {
        private SalesLayoutViewModel? _layout;
        private SalesLayoutEditorWindow? _editor;

        private void InitializeLayoutEditing()
        {
            // When the view model is replaced, the handler on the old layout is removed first so
            // it no longer opens editors for this view.
            DataContextChanged += (_, _) =>
            {
                if (_layout != null)
                    _layout.CustomizeStarted -= OnCustomizeStarted;
                _layout = (DataContext as SalesInvoiceViewModel)?.Layout;
                if (_layout != null)
                {
                    _layout.CustomizeStarted += OnCustomizeStarted;
                    _layout.CapturePreview = CapturePreview;
                }
            };

            // Leaving the page finishes a running customization first;
            // if that fails, the editor stays open.
            Unloaded += (_, _) =>
            {
                // If finishing fails, nothing is unhooked and the editor stays open with the
                // customization still running.
                if (_layout is { IsCustomizing: true } && !_layout.Finish())
                    return;
                _editor?.Close();
                if (_layout != null)
                {
                    _layout.CustomizeStarted -= OnCustomizeStarted;
                    _layout.CapturePreview = null;
                }
            };

            // Coming back to the page, hook the layout up again.
            Loaded += (_, _) =>
            {
                if (_layout == null)
                    return;
                // Loaded can be raised more than once; unsubscribe first so
                // the handler is never attached twice.
                _layout.CustomizeStarted -= OnCustomizeStarted;
                _layout.CustomizeStarted += OnCustomizeStarted;
                _layout.CapturePreview = CapturePreview;
            };

            /*
             * While the layout is being customized, clicks, keys and typed
             * text are swallowed so the sale can't be changed underneath
             * the designer.  Clicks on the layout chrome and on the
             * Customize button still go through, or the layout could not
             * be edited or finished.
             */
            PreviewMouseDown += BlockWhileCustomizing;
            PreviewMouseUp += BlockWhileCustomizing;
            PreviewKeyDown += (_, e) =>
            {
                if (_layout is { IsCustomizing: true })
                    e.Handled = true;
            };
            PreviewTextInput += (_, e) =>
            {
                if (_layout is { IsCustomizing: true })
                    e.Handled = true;
            };
        }

        private void BlockWhileCustomizing(object sender, MouseButtonEventArgs e)
        {
            if (_layout is not { IsCustomizing: true })
                return;
            // Clicks on the layout chrome are let through, or panels could not be moved or resized
            // while customizing.
            if (LayoutPanel.IsFromLayoutChrome(e.OriginalSource))
                return;
            // The Customize button and anything inside it must stay clickable so the customization
            // can be finished.
            if (e.OriginalSource is Visual source
                && (source == CustomizeButton || CustomizeButton.IsAncestorOf(source)))
                return;
            e.Handled = true;
        }

        /// <summary>
        /// A thumbnail of the page as it is, handed to the save so the layout
        /// picker can show what this design looks like.
        ///
        /// The render is scaled down to at most 800 pixels wide before it is
        /// encoded as PNG.
        /// </summary>
        private byte[]? CapturePreview()
        {
            // A view that hasn't been laid out yet has no size to render, so it yields no preview.
            if (ActualWidth < 1 || ActualHeight < 1)
                return null;

            const double maxWidth = 800;
            // The scale never goes above 1: a 1600-pixel-wide page renders at 0.5, giving 800
            // pixels at 48 DPI, while a 600-pixel page stays full size.
            var scale = Math.Min(1, maxWidth / ActualWidth);
            var bitmap = new RenderTargetBitmap(
                (int)(ActualWidth * scale), (int)(ActualHeight * scale),
                96 * scale, 96 * scale, PixelFormats.Pbgra32);
            bitmap.Render(this);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            return stream.ToArray();
        }

        private void OnCustomizeStarted(object? sender, EventArgs e)
        {
            if (_layout == null)
                return;
            // Already open — bring it to the front instead of opening a second one.
            if (_editor is { IsLoaded: true })
            {
                _editor.Activate();
                return;
            }
            var owner = Window.GetWindow(this);
            _editor = new SalesLayoutEditorWindow(_layout) { Owner = owner };
            // Placed once Owner is set, beside the owner window.
            _editor.PlaceBeside(owner);
            // Clearing the field on close lets the next CustomizeStarted open a new editor instead
            // of activating a closed one.
            _editor.Closed += (_, _) => _editor = null;
            _editor.Show();
        }

        public SalesInvoiceView()
        {
            InitializeComponent();
            InitializeLayoutEditing();

            Loaded += (_, _) => ScanBox.Focus();
            // Focus goes back to the scan box every time the page is shown again.
            IsVisibleChanged += (_, e) => { if (IsVisible) ScanBox.Focus(); };

            // Keep the type-ahead caret at the end when the dropdown
            // of the form's Item combo opens, instead of selecting the
            // typed text.
            FormItemCombo.DropDownOpened += (_, _) =>
            {
                // The part is looked up by template name; a template without it leaves the
                // selection as it is.
                if (FormItemCombo.Template.FindName("PART_EditableTextBox", FormItemCombo) is TextBox tb)
                {
                    tb.SelectionStart = tb.Text.Length;
                    tb.SelectionLength = 0;
                }
            };
        }

        private async void ScanBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;
            if (DataContext is not SalesInvoiceViewModel vm)
                return;
            // The scan box is focused again after the command finishes, whether or not a product
            // was found.
            await vm.ScanOrSearchCommand.ExecuteAsync(null);
            // Always refocus the scan box — frees the operator's hands
            // for the next scan.
            ScanBox.Focus();
        }

        /// <summary>
        /// When a grid product card is loaded, fade it in, unless
        /// animations are switched off.
        /// </summary>
        private void GridProductCard_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not Border card)
                return;
            // When the service is missing, the expression gives false and the card still fades in.
            if (!AnimationSettingsService.Instance?.AnimationsEnabled ?? false)
            {
                // Setting Opacity to 1 here matters because the card starts out transparent and
                // would otherwise stay hidden.
                card.Opacity = 1;  // just show, no animation
                return;
            }
            var fadeIn = new DoubleAnimation
            {
                To = 1,
                Duration = System.TimeSpan.FromMilliseconds(200),
            };
            card.BeginAnimation(OpacityProperty, fadeIn);
        }

        /// <summary>
        /// The card's ScaleTransform in a form that can be animated, or null
        /// when the card has none.
        ///
        /// A transform shared from a style resource can arrive frozen, and
        /// BeginAnimation throws InvalidOperationException on a frozen
        /// object, so a frozen one is replaced by a mutable clone.
        /// </summary>
        private static ScaleTransform? GetAnimatableScaleTransform(Border card)
        {
            if (card.RenderTransform is not ScaleTransform scale)
                return null;
            if (!scale.IsFrozen)
                return scale;
            var clone = scale.Clone();
            card.RenderTransform = clone;
            return clone;
        }

        /// <summary>
        /// Animation: scale the card down on MouseDown so the click feels
        /// responsive; <see cref="GridProductCard_Click"/> scales it back up.
        /// </summary>
        private void GridProductCard_PressStart(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Border card)
                return;
            // A missing settings service counts as animations on.
            if (!(RetailPOS.Client.Wpf.Services.AnimationSettingsService.Instance?.AnimationsEnabled ?? true))
                return;
            // The transform must be fetched through this helper, because animating a frozen
            // transform throws.
            var scale = GetAnimatableScaleTransform(card);
            if (scale == null)
                return;
            var shrink = new DoubleAnimation
            {
                To = 0.96,
                Duration = System.TimeSpan.FromMilliseconds(80),
            };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, shrink);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, shrink);
        }

        private async void GridProductCard_Click(object sender, MouseButtonEventArgs e)
        {
            // Animation: scale back up on MouseUp,
            // then treat as a regular click.
            if (RetailPOS.Client.Wpf.Services.AnimationSettingsService.Instance?.AnimationsEnabled ?? true)
            {
                if (sender is Border cardRelease)
                {
                    var scale = GetAnimatableScaleTransform(cardRelease);
                    if (scale != null)
                    {
                        var grow = new DoubleAnimation
                        {
                            To = 1.0,
                            Duration = System.TimeSpan.FromMilliseconds(120),
                        };
                        scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
                        scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
                    }
                }
            }

            // The animation runs before these checks, so a card without a product still springs
            // back after being pressed.
            if (sender is not Border card)
                return;
            if (card.Tag is not ProductListItemDto dto)
                return;
            if (DataContext is not SalesInvoiceViewModel vm)
                return;
            await vm.SelectGridProductCommand.ExecuteAsync(dto);
        }

        private void CustomerCombo_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (DataContext is not SalesInvoiceViewModel vm)
                return;
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                // Enter takes the top match, and marking the key handled keeps the combo from
                // running its own Enter handling.
                vm.PickTopCustomerMatch();
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Escape)
            {
                vm.ResetCustomerSearch();
                e.Handled = true;
            }
        }

        private void CustomerCombo_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Reset the typed filter when the cashier tabs away — otherwise
            // the next handling of the combo opens with the previous
            // sale's search term and shows an empty/stale list.
            if (sender is ComboBox cb && !cb.IsKeyboardFocusWithin
                && DataContext is SalesInvoiceViewModel vm)
            {
                vm.ResetCustomerSearch();
            }
        }

        private void CustomerCombo_DropDownOpened(object sender, EventArgs e)
        {
            // Ensure text is retained, not completed automatically
            if (sender is ComboBox cb)
            {
                var textBox = cb.Template.FindName("PART_EditableTextBox", cb) as TextBox;
                if (textBox != null)
                {
                    textBox.SelectionStart = textBox.Text.Length;
                    textBox.SelectionLength = 0;
                }
            }
        }

        // ─── Form entry Enter-key chain ──

        /// <summary>Item picker: Enter on the ComboBox advances to Qty.
        /// If the dropdown is open, Enter only closes it.</summary>
        private void FormItemCombo_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;
            // While the dropdown is open, the first Enter only confirms the pick; a second Enter
            // moves on to the quantity.
            if (FormItemCombo.IsDropDownOpen)
            {
                FormItemCombo.IsDropDownOpen = false;
                e.Handled = true;
                return;
            }
            // SelectAll lets a newly typed quantity replace the old one instead of being added to
            // it.
            FormQtyBox.Focus();
            FormQtyBox.SelectAll();
            e.Handled = true;
        }

        private void FormQtyBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;
            FormPriceBox.Focus();
            FormPriceBox.SelectAll();
            e.Handled = true;
        }

        private void FormPriceBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;
            FormDiscountBox.Focus();
            FormDiscountBox.SelectAll();
            e.Handled = true;
        }

        /// <summary>Discount box is the last field — Enter fires AddFormEntry,
        /// then refocuses the Item combo for the next row.</summary>
        private async void FormDiscountBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;
            // The key is marked handled before the await; after the await the event is no longer
            // being routed.
            e.Handled = true;
            if (DataContext is not SalesInvoiceViewModel vm)
                return;
            await vm.AddFormEntryCommand.ExecuteAsync(null);
            // Always refocus the Item combo — the next row is next.
            FormItemCombo.Focus();
        }
    }
}
