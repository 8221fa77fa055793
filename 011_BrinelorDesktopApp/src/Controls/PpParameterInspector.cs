/*
 * List box for parameter rows that switches to a stacked row layout below a width threshold. It
 * also keeps keyboard focus visible without scrolling whole rows into view. Each measure pass sets
 * StackRows from the available width, and focus handling scrolls only the focused control into
 * view.
 */
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace Brinelor.Desktop.App.Controls;

public sealed class PpParameterInspector : ListBox
{
    public PpParameterInspector() =>
        // Keyboard focus should move between controls inside a row, not replace
        // the entire inspector viewport with the focused row controller.
        AutoScrollToSelectedItem = false;

    protected override void OnGotFocus(FocusChangedEventArgs e)
    {
        base.OnGotFocus(e);
        // Only Tab and arrow-key navigation scroll here; pointer focus does not. The ancestor
        // check limits this to controls inside this inspector, and since a control is not its own
        // ancestor, focus on the inspector itself is skipped.
        if (e.NavigationMethod is NavigationMethod.Tab or NavigationMethod.Directional &&
            e.Source is Control focusedControl && focusedControl.GetVisualAncestors().Contains(this))
        {
            focusedControl.BringIntoView();
        }
    }

    /// <summary>
    /// 0 turns stacking off; any positive value is the width below which rows stack.
    /// </summary>
    public static readonly StyledProperty<double> StackedBelowWidthProperty =
        AvaloniaProperty.Register<PpParameterInspector, double>(nameof(StackedBelowWidth), 0);

    public static readonly StyledProperty<bool> StackRowsProperty =
        AvaloniaProperty.Register<PpParameterInspector, bool>(nameof(StackRows), false);

    public static readonly StyledProperty<string> EmptyTextProperty =
        AvaloniaProperty.Register<PpParameterInspector, string>(nameof(EmptyText), "没有匹配的参数");

    public static readonly StyledProperty<double> EditorWidthProperty =
        AvaloniaProperty.Register<PpParameterInspector, double>(nameof(EditorWidth), double.NaN);

    public double StackedBelowWidth
    {
        get => GetValue(StackedBelowWidthProperty);
        set => SetValue(StackedBelowWidthProperty, value);
    }

    public bool StackRows
    {
        get => GetValue(StackRowsProperty);
        set => SetValue(StackRowsProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Recomputed on every measure. For example, with a threshold of 600, an available width of
        // 480 gives true and 720 gives false. SetCurrentValue keeps any binding on StackRows.
        SetCurrentValue(StackRowsProperty, StackedBelowWidth > 0 && availableSize.Width < StackedBelowWidth);
        return base.MeasureOverride(availableSize);
    }

    public string EmptyText
    {
        get => GetValue(EmptyTextProperty);
        set => SetValue(EmptyTextProperty, value);
    }

    public double EditorWidth
    {
        get => GetValue(EditorWidthProperty);
        set => SetValue(EditorWidthProperty, value);
    }
}
