/*
 * Declares a templated control whose only state is a bindable, nullable ItemsSource sequence; the
 * class has no display or editing logic of its own.
 */
using System.Collections;
using Avalonia;
using Avalonia.Controls.Primitives;

namespace Brinelor.Desktop.App.Controls;

/// <summary>A non-editable sequence display for semantic geometry values.</summary>
public sealed class PpArrayField : TemplatedControl
{
    public static readonly StyledProperty<IEnumerable?> ItemsSourceProperty =
        AvaloniaProperty.Register<PpArrayField, IEnumerable?>(nameof(ItemsSource));

    public IEnumerable? ItemsSource { get => GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
}
