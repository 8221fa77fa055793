/*
 * Declares a templated text control that keeps its text, an error message, a read-only flag and an
 * automation id as styled properties, and does nothing beyond storing them.
 */
using Avalonia;
using Avalonia.Controls.Primitives;

namespace Brinelor.Desktop.App.Controls;

/// <summary>A single-line identifier or manufacturing-code text box.</summary>
public sealed class PpCodeField : TemplatedControl
{
    /// <summary>
    /// Text binds two-way by default, so edits flow back to the bound source without setting Mode
    /// on the binding.
    /// </summary>
    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<PpCodeField, string?>(nameof(Text), defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<string?> ErrorTextProperty =
        AvaloniaProperty.Register<PpCodeField, string?>(nameof(ErrorText));

    public static readonly StyledProperty<bool> IsReadOnlyProperty =
        AvaloniaProperty.Register<PpCodeField, bool>(nameof(IsReadOnly));

    public static readonly StyledProperty<string?> InputAutomationIdProperty =
        AvaloniaProperty.Register<PpCodeField, string?>(nameof(InputAutomationId));

    public string? Text { get => GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public string? ErrorText { get => GetValue(ErrorTextProperty); set => SetValue(ErrorTextProperty, value); }
    public bool IsReadOnly { get => GetValue(IsReadOnlyProperty); set => SetValue(IsReadOnlyProperty, value); }
    public string? InputAutomationId { get => GetValue(InputAutomationIdProperty); set => SetValue(InputAutomationIdProperty, value); }
}
