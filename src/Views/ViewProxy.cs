/*
 * Carries a reference to its view into places outside the view's visual tree (context menus,
 * popups, item templates), which bind through {Binding View.X, Source={StaticResource ViewProxy}}.
 */
using System.Windows;

namespace ElneRo.Views;

public sealed class ViewProxy : Freezable
{
    public static readonly DependencyProperty ViewProperty =
        DependencyProperty.Register(nameof(View), typeof(object), typeof(ViewProxy));

    public object? View
    {
        get => GetValue(ViewProperty);
        set => SetValue(ViewProperty, value);
    }

    protected override Freezable CreateInstanceCore() => new ViewProxy();
}
