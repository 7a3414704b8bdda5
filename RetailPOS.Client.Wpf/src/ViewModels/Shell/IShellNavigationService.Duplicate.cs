using CommunityToolkit.Mvvm.ComponentModel;

namespace RetailPOS.Client.Wpf.ViewModels.Shell;

/// <summary>
/// Shell navigation seam so view models open screens without referencing WPF windows.
/// </summary>
public interface IShellNavigationService
{
    /// <summary>
    /// Shows the given view model in the shell under the given window title.
    /// </summary>
    void ShowViewModel(object viewModel, string title);
    
    /// <summary>
    /// Resolves a ViewModel from a new DI scope. The caller owns the scope's lifetime
    /// via CloseRequested + Dispose. Used for non-modal windows that share the
    /// process with the main shell but need their own transient services.
    /// </summary>
    T CreateInNewScope<T>();
}
