/*
 * A content control for inspecting the current design selection. It exposes a title, a placeholder
 * text and an IsEmpty flag that templates and styles can read, and every change to IsEmpty is
 * copied into the :empty pseudo-class.
 */
namespace Brinelor.Desktop.App.Controls;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;

/// <summary>
/// Built-in property panel for the current design selection.
/// </summary>
public sealed class ObjectInspectorPanel : ContentControl
{
    /// <summary>
    /// Title and EmptyText carry built-in default strings, which are used until a local value, a
    /// style or a binding replaces them.
    /// </summary>
    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<ObjectInspectorPanel, string?>(nameof(Title), "对象检查器");

    public static readonly StyledProperty<string?> EmptyTextProperty =
        AvaloniaProperty.Register<ObjectInspectorPanel, string?>(nameof(EmptyText), "请选择一个对象");

    public static readonly StyledProperty<bool> IsEmptyProperty =
        AvaloniaProperty.Register<ObjectInspectorPanel, bool>(nameof(IsEmpty));

    static ObjectInspectorPanel()
    {
        // This class handler runs for every instance whenever IsEmpty changes, so styles that
        // target :empty stay in step with the property without any per-instance code.
        IsEmptyProperty.Changed.AddClassHandler<ObjectInspectorPanel>((panel, value) =>
            panel.PseudoClasses.Set(":empty", value.GetNewValue<bool>()));
    }

    public string? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string? EmptyText
    {
        get => GetValue(EmptyTextProperty);
        set => SetValue(EmptyTextProperty, value);
    }

    /// <summary>
    /// Whether the current selection carries no inspectable parameters.
    /// </summary>
    public bool IsEmpty
    {
        get => GetValue(IsEmptyProperty);
        set => SetValue(IsEmptyProperty, value);
    }
}
