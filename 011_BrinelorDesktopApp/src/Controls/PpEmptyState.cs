using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Brinelor.Desktop.App.Controls;

/// <summary>Look of an empty state.</summary>
public enum PpEmptyStateKind
{
    Normal
}

/// <summary>
/// What a list or page shows when it has nothing: Title, Description and, when ActionText is set,
/// a button running ActionCommand with ActionCommandParameter.
/// </summary>
public class PpEmptyState : ContentControl
{
    public static readonly StyledProperty<PpEmptyStateKind> KindProperty =
        AvaloniaProperty.Register<PpEmptyState, PpEmptyStateKind>(nameof(Kind));

    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<PpEmptyState, string?>(nameof(Title));

    public static readonly StyledProperty<string?> DescriptionProperty =
        AvaloniaProperty.Register<PpEmptyState, string?>(nameof(Description));

    public static readonly StyledProperty<string?> ActionTextProperty =
        AvaloniaProperty.Register<PpEmptyState, string?>(nameof(ActionText));

    public static readonly StyledProperty<ICommand?> ActionCommandProperty =
        AvaloniaProperty.Register<PpEmptyState, ICommand?>(nameof(ActionCommand));

    public static readonly StyledProperty<object?> ActionCommandParameterProperty =
        AvaloniaProperty.Register<PpEmptyState, object?>(nameof(ActionCommandParameter));

    private readonly Button _action;

    static PpEmptyState()
    {
        ActionTextProperty.Changed.AddClassHandler<PpEmptyState>((state, _) => state._action.IsVisible = !string.IsNullOrEmpty(state.ActionText));
    }

    public PpEmptyState()
    {
        var title = new TextBlock { FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, [!TextBlock.TextProperty] = this[!TitleProperty] };
        var description = new TextBlock
        {
            Opacity = 0.7, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            [!TextBlock.TextProperty] = this[!DescriptionProperty],
        };
        _action = new Button
        {
            IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            [!Button.ContentProperty] = this[!ActionTextProperty],
            [!Button.CommandProperty] = this[!ActionCommandProperty],
            [!Button.CommandParameterProperty] = this[!ActionCommandParameterProperty],
        };
        Content = new StackPanel { Spacing = 8, Children = { title, description, _action } };
    }

    protected override Type StyleKeyOverride => typeof(ContentControl);

    public PpEmptyStateKind Kind { get => GetValue(KindProperty); set => SetValue(KindProperty, value); }

    public string? Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

    public string? Description { get => GetValue(DescriptionProperty); set => SetValue(DescriptionProperty, value); }

    public string? ActionText { get => GetValue(ActionTextProperty); set => SetValue(ActionTextProperty, value); }

    public ICommand? ActionCommand { get => GetValue(ActionCommandProperty); set => SetValue(ActionCommandProperty, value); }

    public object? ActionCommandParameter { get => GetValue(ActionCommandParameterProperty); set => SetValue(ActionCommandParameterProperty, value); }
}
