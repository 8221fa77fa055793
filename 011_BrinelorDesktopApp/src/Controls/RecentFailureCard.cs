using System.Windows.Input;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls.Primitives;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// Explicit alert card for the most recent unrecovered inspection failure before normal new-task promotion.
/// </summary>
public sealed class RecentFailureCard : TemplatedControl
{
    /// <summary>
    /// Gets or sets the failed task name.
    /// </summary>
    public static readonly StyledProperty<string> TaskNameProperty =
        AvaloniaProperty.Register<RecentFailureCard, string>(nameof(TaskName), string.Empty);

    /// <summary>
    /// Gets or sets the fallback printer identity letter.
    /// </summary>
    public static readonly StyledProperty<string> InitialProperty =
        AvaloniaProperty.Register<RecentFailureCard, string>(nameof(Initial), "!");

    /// <summary>
    /// Gets or sets compact failure metadata.
    /// </summary>
    public static readonly StyledProperty<string> MetadataProperty =
        AvaloniaProperty.Register<RecentFailureCard, string>(nameof(Metadata), string.Empty);

    /// <summary>
    /// Gets or sets the diagnosis command.
    /// </summary>
    public static readonly StyledProperty<ICommand?> DiagnoseCommandProperty =
        AvaloniaProperty.Register<RecentFailureCard, ICommand?>(nameof(DiagnoseCommand));

    /// <summary>
    /// Gets or sets the retry command.
    /// </summary>
    public static readonly StyledProperty<ICommand?> RetryCommandProperty =
        AvaloniaProperty.Register<RecentFailureCard, ICommand?>(nameof(RetryCommand));

    /// <summary>
    /// Initializes a new recent failure card.
    /// </summary>
    public RecentFailureCard()
    {
        // Forces the card to be reported as a control element to assistive technology. Unlike the
        // other cards, this one has no State or pseudo-classes, so styling can rely only on its
        // property values. It also leaves Focusable at its default and adds no invoke peer, so
        // keyboard and automation activation depend on focusable elements inside the card.
        AutomationProperties.SetIsControlElementOverride(this, true);
    }

    /// <summary>
    /// Gets or sets the failed task name.
    /// </summary>
    public string TaskName { get => GetValue(TaskNameProperty); set => SetValue(TaskNameProperty, value); }

    /// <summary>
    /// Gets or sets the fallback printer identity letter.
    /// </summary>
    public string Initial { get => GetValue(InitialProperty); set => SetValue(InitialProperty, value); }

    /// <summary>
    /// Gets or sets compact failure metadata.
    /// </summary>
    public string Metadata { get => GetValue(MetadataProperty); set => SetValue(MetadataProperty, value); }

    /// <summary>
    /// Gets or sets the diagnosis command.
    /// </summary>
    public ICommand? DiagnoseCommand { get => GetValue(DiagnoseCommandProperty); set => SetValue(DiagnoseCommandProperty, value); }

    /// <summary>
    /// Gets or sets the retry command.
    /// </summary>
    public ICommand? RetryCommand { get => GetValue(RetryCommandProperty); set => SetValue(RetryCommandProperty, value); }
}
