/*
 * Holds one object in the Data dependency property. As a Freezable kept in resources it inherits
 * the DataContext, so elements outside the visual tree can bind through it.
 */
namespace RetailPOS.Client.Wpf.Views.Shared;

using System.Windows;

public sealed class BindingProxy : Freezable
{
    public object Data
    {
        get => GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    protected override Freezable CreateInstanceCore() => new BindingProxy();

    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(nameof(Data), typeof(object), typeof(BindingProxy));
}
