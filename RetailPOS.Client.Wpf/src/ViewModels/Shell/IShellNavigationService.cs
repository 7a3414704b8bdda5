/*
 * Shell contract for displaying a view model under a title and for creating instances in a new
 * scope.
 */
namespace RetailPOS.Client.Wpf.ViewModels.Shell;

public interface IShellNavigationService
{
    void ShowViewModel(object viewModel, string title);

    T CreateInNewScope<T>();
}
