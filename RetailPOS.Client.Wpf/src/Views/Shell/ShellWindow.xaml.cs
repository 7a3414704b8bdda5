/*
 * Reacts to ShellViewModel property changes with window-level effects: a fade-and-slide on each
 * page switch, maximizing in focus mode and restoring afterwards, animating the sidebar width, and
 * drawing the user's photo. On load it asks the tour service whether to run the onboarding tour.
 * It then walks the steps by index, highlighting the named element each step targets and skipping
 * ones not found or not visible. Each animated effect checks AnimationsEnabled and sets the final
 * value directly when it is off. Finishing or skipping the tour stops the pulse, hides the overlay
 * and tells the service the tour is complete.
 */
namespace RetailPOS.Client.Wpf.Views.Shell;

using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Shell;
using RetailPOS.Client.Wpf.Views.Shared;

public partial class ShellWindow : Window
{
    /// <summary>
    /// Its PropertyChanged event, subscribed in the constructor, drives every change handler below.
    /// </summary>
    private readonly ShellViewModel _viewModel;
    private readonly IOnboardingTourService _tourService;

    /// <summary>
    /// Sidebar widths in device-independent pixels, chosen by IsSidebarCollapsed.
    /// </summary>
    private const double ExpandedWidth = 240;
    private const double CollapsedWidth = 64;

    /// <summary>
    /// Position in the tour service's Steps list; reaching Steps.Count ends the tour.
    /// </summary>
    private int _tourStepIndex;
    /// <summary>
    /// Window state saved on entering focus mode; null otherwise, so leaving focus mode restores
    /// only a state that was actually saved.
    /// </summary>
    private WindowState? _stateBeforeFocus;

    public ShellWindow(ShellViewModel viewModel, IOnboardingTourService tourService)
    {
        InitializeComponent();

        _viewModel = viewModel;
        _tourService = tourService;
        this.DataContext = viewModel;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        // Draws the photo already present, since PropertyChanged only reports later changes.
        ShowUserPhoto();

        // The tour waits for Loaded so its target elements are in the visual tree and can be
        // measured.
        this.Loaded += OnShellLoaded;
    }

    private async void OnShellLoaded(object sender, RoutedEventArgs e)
    {
        // The tour starts at step zero only when the service says it should be shown.
        if (await _tourService.ShouldShowTourAsync())
        {
            _tourStepIndex = 0;
            ShowTourStep();
        }
    }

    #region Onboarding Tour

    private void ShowTourStep()
    {
        var steps = _tourService.Steps;
        // Running past the end, by Next or by skipping hidden targets, ends the tour.
        if (_tourStepIndex >= steps.Count)
        {
            _ = HideTourAsync();
            return;
        }

        var step = steps[_tourStepIndex];
        // step.Target is looked up by name in this window's name scope; a name not found gives
        // null.
        var target = FindName(step.Target) as FrameworkElement;

        // Skip steps whose target is missing or hidden.
        if (target == null || !target.IsVisible)
        {
            // Recursing advances until a visible target or the end: with the second and third
            // targets hidden, the first step's Next shows the fourth.
            _tourStepIndex++;
            ShowTourStep();
            return;
        }

        TourOverlay.Visibility = Visibility.Visible;
        // Counts from one, so index 0 of 5 steps builds "Step 1 of 5" before translation; skipped
        // steps still count in the total.
        TourStepIndicator.Text = MessageTranslator.Translate($"Step {_tourStepIndex + 1} of {steps.Count}");
        TourTitle.Text = MessageTranslator.Translate(step.Title);
        TourDescription.Text = MessageTranslator.Translate(step.Description);
        var loc = LocalizationService.Current;
        // The last step's button closes the tour, the others advance; the localized text is used
        // when a localization service is present.
        TourNextButton.Content = _tourStepIndex == steps.Count - 1
            ? loc?["UI.GotIt"] ?? "Got it!"
            : loc?["UI.Next"] ?? "Next";

        PositionHighlight(target);
    }

    private void PositionHighlight(FrameworkElement target)
    {
        // Defer so the container has been measured at its new width.
        Dispatcher.InvokeAsync(() =>
        {
            // Gives the target's top-left corner in window coordinates.
            var position = target.TransformToAncestor(this).Transform(new Point(0, 0));
            // The highlight sits 4 px outside the target on every side: a target at (100, 50)
            // sized 200×40 gives margin (96, 46) and size 208×48. The Max calls keep the margin
            // from going negative at the window edge.
            TourHighlight.Margin = new Thickness(
                System.Math.Max(0, position.X - 4),
                System.Math.Max(0, position.Y - 4),
                0, 0);
            TourHighlight.Width = target.ActualWidth + 8;
            TourHighlight.Height = target.ActualHeight + 8;

            if (_viewModel.AnimationsEnabled)
            {
                StartHighlightPulse();
            }
            else
            {
                TourHighlight.Opacity = 1;
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void StartHighlightPulse()
    {
        // Opacity swings from 0.5 to 1 and back, 1.6 s per full cycle, until HideTourAsync removes
        // the animation.
        var pulse = new System.Windows.Media.Animation.DoubleAnimation
        {
            From = 0.5,
            To = 1,
            Duration = System.TimeSpan.FromMilliseconds(800),
            AutoReverse = true,
            RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
        };
        TourHighlight.BeginAnimation(UIElement.OpacityProperty, pulse);
    }

    private void OnTourNextClicked(object sender, RoutedEventArgs e)
    {
        // Moves one step; ShowTourStep may skip further past hidden targets.
        _tourStepIndex++;
        if (_tourStepIndex >= _tourService.Steps.Count)
        {
            _ = HideTourAsync();
        }
        else
        {
            ShowTourStep();
        }
    }

    private void OnTourSkipClicked(object sender, RoutedEventArgs e)
    {
        // Skipping ends the tour the same way as finishing it, so the service marks it complete
        // either way.
        _ = HideTourAsync();
    }

    private async System.Threading.Tasks.Task HideTourAsync()
    {
        // Remove the looping pulse first — an animated opacity overrides any
        // manual opacity write and would keep the overlay badge visible.
        TourHighlight.BeginAnimation(UIElement.OpacityProperty, null);
        // Hidden before the await, so the overlay disappears without waiting for the service call.
        TourOverlay.Visibility = Visibility.Collapsed;
        await _tourService.MarkTourCompleteAsync();
    }

    #endregion

    #region View-Model change animations

    private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(ShellViewModel.CurrentViewModel):
                // Fires for every page switch.
                AnimatePageTransition();
                break;

            case nameof(ShellViewModel.IsFocusMode):
                // Entering focus mode saves the current state and maximizes; leaving restores it,
                // e.g. Normal, then Maximized, then Normal again.
                if (_viewModel.IsFocusMode)
                {
                    _stateBeforeFocus = WindowState;
                    WindowState = WindowState.Maximized;
                }
                else if (_stateBeforeFocus is { } previous)
                {
                    // Reached only when a state was saved; a false value with nothing saved leaves
                    // the window as it is.
                    WindowState = previous;
                    _stateBeforeFocus = null;
                }
                break;

            case nameof(ShellViewModel.UserPhoto):
                // Runs ShowUserPhoto on the UI thread, which owns UserPhotoImage, and waits for it
                // to finish.
                Dispatcher.Invoke(ShowUserPhoto);
                break;

            case nameof(ShellViewModel.IsSidebarCollapsed):
                var target = _viewModel.IsSidebarCollapsed ? CollapsedWidth : ExpandedWidth;

                // Set the width directly when animations are disabled so the
                // onboarding tour's highlight re-measures against the right width.
                if (!_viewModel.AnimationsEnabled)
                {
                    // Removes any running width animation first, since an animated value overrides
                    // a locally set Width.
                    SidebarContainer.BeginAnimation(FrameworkElement.WidthProperty, null);
                    SidebarContainer.Width = target;
                    break;
                }

                // No From is set, so the animation starts from the current width and a toggle
                // mid-animation continues from where it is.
                var widthAnimation = new System.Windows.Media.Animation.DoubleAnimation
                {
                    To = target,
                    Duration = System.TimeSpan.FromMilliseconds(220),
                    EasingFunction = new System.Windows.Media.Animation.CubicEase
                    {
                        EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut,
                    },
                };
                SidebarContainer.BeginAnimation(FrameworkElement.WidthProperty, widthAnimation);
                break;
        }
    }

    /// <summary>
    /// The signed-in user's photo, stored as a "data:image/...;base64," text; with none, or one
    /// that cannot be read, the initials beneath show instead.
    /// </summary>
    private void ShowUserPhoto()
    {
        var photo = _viewModel.UserPhoto;
        // Cleared first so a removed or unreadable photo never leaves the previous one showing.
        UserPhotoImage.Source = null;
        if (string.IsNullOrWhiteSpace(photo)) return;
        try
        {
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the image does not depend on the
            // stream afterwards.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            // Decodes the text after the first comma, the base64 part of a data URI; with no comma
            // IndexOf gives -1, so the whole string is decoded.
            image.StreamSource = new System.IO.MemoryStream(System.Convert.FromBase64String(photo[(photo.IndexOf(',') + 1)..]));
            image.EndInit();
            UserPhotoImage.Source = image;
        }
        catch
        {
            // Not an image: the initials stay.
        }
    }

    private void AnimatePageTransition()
    {
        if (!_viewModel.AnimationsEnabled)
        {
            // With animations off the content is set straight to its final opacity and offset.
            PageContent.Opacity = 1;
            PageContentTransform.Y = 0;
            return;
        }

        // Both animations share this easing and a 220 ms duration, so the fade and the slide move
        // in step.
        var easing = new System.Windows.Media.Animation.CubicEase
        {
            EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut,
        };

        var fade = new System.Windows.Media.Animation.DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = System.TimeSpan.FromMilliseconds(220),
            EasingFunction = easing,
        };

        // Content slides up from 12 px below its resting place to 0 while it fades in.
        var slide = new System.Windows.Media.Animation.DoubleAnimation
        {
            From = 12,
            To = 0,
            Duration = System.TimeSpan.FromMilliseconds(220),
            EasingFunction = easing,
        };

        // The From values restart each run at transparent and 12 px down, so every page switch
        // replays the whole transition.
        PageContent.BeginAnimation(UIElement.OpacityProperty, fade);
        PageContentTransform.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, slide);
    }

    #endregion
}
