/*
 * Hosts a templated row whose text, commands and automation ids are plain styled properties, and
 * turns four of its boolean flags into pseudo-classes that the template's styles can select on.
 * Class handlers registered once for the type re-run UpdateStates whenever any of those four flags
 * changes on any instance, and the constructor runs it once so a new row starts with matching
 * classes. Title, Detail, StateText, the two commands, CommandParameter and the automation ids
 * have no change handler here.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace Brinelor.Desktop.App.Controls;

public sealed class PpFeatureRow : TemplatedControl
{
    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<PpFeatureRow, string>(nameof(Title), "");
    public static readonly StyledProperty<string> DetailProperty =
        AvaloniaProperty.Register<PpFeatureRow, string>(nameof(Detail), "");
    public static readonly StyledProperty<string> StateTextProperty =
        AvaloniaProperty.Register<PpFeatureRow, string>(nameof(StateText), "");
    /// <summary>
    /// Defaults to true, so a row built without setting it carries no :feature-disabled class,
    /// since UpdateStates maps this flag inverted.
    /// </summary>
    public static readonly StyledProperty<bool> IsFeatureEnabledProperty =
        AvaloniaProperty.Register<PpFeatureRow, bool>(nameof(IsFeatureEnabled), true);
    public static readonly StyledProperty<bool> IsCompactProperty =
        AvaloniaProperty.Register<PpFeatureRow, bool>(nameof(IsCompact));
    public static readonly StyledProperty<bool> HasErrorProperty =
        AvaloniaProperty.Register<PpFeatureRow, bool>(nameof(HasError));
    public static readonly StyledProperty<bool> IsEditingProperty =
        AvaloniaProperty.Register<PpFeatureRow, bool>(nameof(IsEditing));
    public static readonly StyledProperty<ICommand?> EditCommandProperty =
        AvaloniaProperty.Register<PpFeatureRow, ICommand?>(nameof(EditCommand));
    public static readonly StyledProperty<ICommand?> ToggleCommandProperty =
        AvaloniaProperty.Register<PpFeatureRow, ICommand?>(nameof(ToggleCommand));
    public static readonly StyledProperty<object?> CommandParameterProperty =
        AvaloniaProperty.Register<PpFeatureRow, object?>(nameof(CommandParameter));
    public static readonly StyledProperty<string> EditAutomationIdProperty =
        AvaloniaProperty.Register<PpFeatureRow, string>(nameof(EditAutomationId), "");
    public static readonly StyledProperty<string> ToggleAutomationIdProperty =
        AvaloniaProperty.Register<PpFeatureRow, string>(nameof(ToggleAutomationId), "");

    /// <summary>
    /// Only the four flags that drive pseudo-classes get handlers; changing Title or a command
    /// never touches PseudoClasses.
    /// </summary>
    static PpFeatureRow()
    {
        IsCompactProperty.Changed.AddClassHandler<PpFeatureRow>((row, _) => row.UpdateStates());
        IsFeatureEnabledProperty.Changed.AddClassHandler<PpFeatureRow>((row, _) => row.UpdateStates());
        HasErrorProperty.Changed.AddClassHandler<PpFeatureRow>((row, _) => row.UpdateStates());
        IsEditingProperty.Changed.AddClassHandler<PpFeatureRow>((row, _) => row.UpdateStates());
    }

    /// <summary>
    /// Class handlers fire only on a change, so without this call a row whose flags all stay at
    /// their defaults would never have had its pseudo-classes written.
    /// </summary>
    public PpFeatureRow() => UpdateStates();

    public string Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string Detail { get => GetValue(DetailProperty); set => SetValue(DetailProperty, value); }
    public string StateText { get => GetValue(StateTextProperty); set => SetValue(StateTextProperty, value); }
    public bool IsFeatureEnabled
    {
        get => GetValue(IsFeatureEnabledProperty);
        set => SetValue(IsFeatureEnabledProperty, value);
    }
    public bool IsCompact { get => GetValue(IsCompactProperty); set => SetValue(IsCompactProperty, value); }
    public bool HasError { get => GetValue(HasErrorProperty); set => SetValue(HasErrorProperty, value); }
    public bool IsEditing { get => GetValue(IsEditingProperty); set => SetValue(IsEditingProperty, value); }
    public ICommand? EditCommand { get => GetValue(EditCommandProperty); set => SetValue(EditCommandProperty, value); }
    public ICommand? ToggleCommand { get => GetValue(ToggleCommandProperty); set => SetValue(ToggleCommandProperty, value); }
    public object? CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
    public string EditAutomationId { get => GetValue(EditAutomationIdProperty); set => SetValue(EditAutomationIdProperty, value); }
    public string ToggleAutomationId { get => GetValue(ToggleAutomationIdProperty); set => SetValue(ToggleAutomationIdProperty, value); }

    /// <summary>
    /// Rewrites all four classes on every call, whichever flag changed, so the result depends only
    /// on current values; for example IsFeatureEnabled false with HasError true yields
    /// :feature-disabled and :error set and :compact, :editing cleared.
    /// </summary>
    private void UpdateStates()
    {
        PseudoClasses.Set(":compact", IsCompact);
        PseudoClasses.Set(":feature-disabled", !IsFeatureEnabled);
        PseudoClasses.Set(":error", HasError);
        PseudoClasses.Set(":editing", IsEditing);
    }
}
