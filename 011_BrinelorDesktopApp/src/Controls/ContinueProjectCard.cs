using System;
using System.Windows.Input;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// Business card that explicitly presents project, template, or empty-create continuation actions.
/// </summary>
public sealed class ContinueProjectCard : TemplatedControl
{
    /// <summary>
    /// Gets or sets the presentation mode.
    /// </summary>
    public static readonly StyledProperty<PpContinueProjectState> StateProperty =
        AvaloniaProperty.Register<ContinueProjectCard, PpContinueProjectState>(
            nameof(State),
            PpContinueProjectState.Available);

    /// <summary>
    /// Gets or sets the caller-owned thumbnail image.
    /// </summary>
    public static readonly StyledProperty<IImage?> ThumbnailProperty =
        AvaloniaProperty.Register<ContinueProjectCard, IImage?>(
            nameof(Thumbnail));

    /// <summary>
    /// Gets or sets the persistent section title.
    /// </summary>
    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<ContinueProjectCard, string>(
            nameof(Title),
            "上次的设计工程");

    /// <summary>
    /// Gets or sets the project or template name.
    /// </summary>
    public static readonly StyledProperty<string> ProjectNameProperty =
        AvaloniaProperty.Register<ContinueProjectCard, string>(
            nameof(ProjectName),
            string.Empty);

    /// <summary>
    /// Gets or sets the fallback printer identity letter.
    /// </summary>
    public static readonly StyledProperty<string> InitialProperty =
        AvaloniaProperty.Register<ContinueProjectCard, string>(
            nameof(Initial),
            "设");

    /// <summary>
    /// Gets or sets compact metadata below the project name.
    /// </summary>
    public static readonly StyledProperty<string> MetadataProperty =
        AvaloniaProperty.Register<ContinueProjectCard, string>(
            nameof(Metadata),
            string.Empty);

    /// <summary>
    /// Gets or sets the primary open/edit command.
    /// </summary>
    public static readonly StyledProperty<ICommand?> OpenCommandProperty =
        AvaloniaProperty.Register<ContinueProjectCard, ICommand?>(nameof(OpenCommand));

    /// <summary>
    /// Gets or sets the prepare-for-print command.
    /// </summary>
    public static readonly StyledProperty<ICommand?> PrepareCommandProperty =
        AvaloniaProperty.Register<ContinueProjectCard, ICommand?>(nameof(PrepareCommand));

    /// <summary>
    /// Gets or sets the primary action text.
    /// </summary>
    public static readonly StyledProperty<string> OpenActionTextProperty =
        AvaloniaProperty.Register<ContinueProjectCard, string>(
            nameof(OpenActionText),
            "打开编辑");

    /// <summary>
    /// Gets or sets the secondary action text.
    /// </summary>
    public static readonly StyledProperty<string> PrepareActionTextProperty =
        AvaloniaProperty.Register<ContinueProjectCard, string>(
            nameof(PrepareActionText),
            "送入准备");

    /// <summary>
    /// Gets or sets whether the secondary prepare action is presented.
    /// </summary>
    public static readonly StyledProperty<bool> ShowPrepareActionProperty =
        AvaloniaProperty.Register<ContinueProjectCard, bool>(
            nameof(ShowPrepareAction),
            true);

    /// <summary>
    /// Gets or sets the empty-state title.
    /// </summary>
    public static readonly StyledProperty<string> EmptyTitleProperty =
        AvaloniaProperty.Register<ContinueProjectCard, string>(
            nameof(EmptyTitle),
            "还没有设计工程");

    /// <summary>
    /// Gets or sets the empty-state description.
    /// </summary>
    public static readonly StyledProperty<string> EmptyDescriptionProperty =
        AvaloniaProperty.Register<ContinueProjectCard, string>(
            nameof(EmptyDescription),
            "从模板开始创建第一个项目");

    /// <summary>
    /// Gets or sets the empty-state action text.
    /// </summary>
    public static readonly StyledProperty<string> EmptyActionTextProperty =
        AvaloniaProperty.Register<ContinueProjectCard, string>(
            nameof(EmptyActionText),
            "新建设计");

    /// <summary>
    /// Gets or sets the automation identity of the primary action.
    /// </summary>
    public static readonly StyledProperty<string> OpenAutomationIdProperty =
        AvaloniaProperty.Register<ContinueProjectCard, string>(
            nameof(OpenAutomationId),
            "HomeContinueDesignButton");

    /// <summary>
    /// Gets or sets the automation identity of the secondary action.
    /// </summary>
    public static readonly StyledProperty<string> PrepareAutomationIdProperty =
        AvaloniaProperty.Register<ContinueProjectCard, string>(
            nameof(PrepareAutomationId),
            "HomeSendToPrepareButton");

    /// <summary>
    /// Handlers are registered once per class and apply to every card instance.
    /// </summary>
    static ContinueProjectCard()
    {
        // Recomputes the whole state pseudo-class set, so exactly one state selector matches after
        // any change.
        StateProperty.Changed.AddClassHandler<ContinueProjectCard>(
            (card, _) => card.UpdateState());
        // ":preview" is true only while a thumbnail is set; assigning null clears it. The
        // constructor does not set it, because the default thumbnail is null and an unset
        // pseudo-class already means "no preview".
        ThumbnailProperty.Changed.AddClassHandler<ContinueProjectCard>(
            (card, value) => card.PseudoClasses.Set(
                ":preview",
                value.GetNewValue<IImage?>() is not null));
    }

    /// <summary>
    /// Initializes a new continue project card.
    /// </summary>
    public ContinueProjectCard()
    {
        // Forces the card to be reported as a control element to assistive technology.
        AutomationProperties.SetIsControlElementOverride(this, true);
        // The default Available never raises a change, so this call sets the initial state
        // pseudo-class; without it, styles selecting the state would not match until State first
        // changes.
        UpdateState();
    }

    /// <summary>
    /// Gets or sets the presentation mode.
    /// </summary>
    public PpContinueProjectState State
    {
        get => GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    /// <summary>
    /// Gets or sets the caller-owned preview thumbnail.
    /// </summary>
    public IImage? Thumbnail
    {
        // The card only holds this reference and never disposes it; the caller keeps
        // responsibility for the image's lifetime.
        get => GetValue(ThumbnailProperty);
        set => SetValue(ThumbnailProperty, value);
    }

    /// <summary>
    /// Gets or sets the persistent card title.
    /// </summary>
    public string Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    /// <summary>
    /// Gets or sets the displayed project or template name.
    /// </summary>
    public string ProjectName
    {
        get => GetValue(ProjectNameProperty);
        set => SetValue(ProjectNameProperty, value);
    }

    /// <summary>
    /// Gets or sets the fallback printer identity letter.
    /// </summary>
    public string Initial
    {
        // Nothing here limits the length of this text, so callers must keep it to a single letter
        // themselves.
        get => GetValue(InitialProperty);
        set => SetValue(InitialProperty, value);
    }

    /// <summary>
    /// Gets or sets compact project metadata.
    /// </summary>
    public string Metadata
    {
        get => GetValue(MetadataProperty);
        set => SetValue(MetadataProperty, value);
    }

    /// <summary>
    /// Gets or sets the open/edit command.
    /// </summary>
    public ICommand? OpenCommand
    {
        get => GetValue(OpenCommandProperty);
        set => SetValue(OpenCommandProperty, value);
    }

    /// <summary>
    /// Gets or sets the prepare command.
    /// </summary>
    public ICommand? PrepareCommand
    {
        get => GetValue(PrepareCommandProperty);
        set => SetValue(PrepareCommandProperty, value);
    }

    /// <summary>
    /// Gets or sets the open/edit action text.
    /// </summary>
    public string OpenActionText
    {
        get => GetValue(OpenActionTextProperty);
        set => SetValue(OpenActionTextProperty, value);
    }

    /// <summary>
    /// Gets or sets the prepare action text.
    /// </summary>
    public string PrepareActionText
    {
        get => GetValue(PrepareActionTextProperty);
        set => SetValue(PrepareActionTextProperty, value);
    }

    /// <summary>
    /// Gets or sets whether the secondary prepare action is shown.
    /// </summary>
    public bool ShowPrepareAction
    {
        // Independent of State: the card never hides the prepare action on its own. Callers must
        // clear this flag when the action does not apply.
        get => GetValue(ShowPrepareActionProperty);
        set => SetValue(ShowPrepareActionProperty, value);
    }

    /// <summary>
    /// Gets or sets the empty-state title.
    /// </summary>
    public string EmptyTitle
    {
        get => GetValue(EmptyTitleProperty);
        set => SetValue(EmptyTitleProperty, value);
    }

    /// <summary>
    /// Gets or sets the empty-state description.
    /// </summary>
    public string EmptyDescription
    {
        get => GetValue(EmptyDescriptionProperty);
        set => SetValue(EmptyDescriptionProperty, value);
    }

    /// <summary>
    /// Gets or sets the empty-state action text.
    /// </summary>
    public string EmptyActionText
    {
        get => GetValue(EmptyActionTextProperty);
        set => SetValue(EmptyActionTextProperty, value);
    }

    /// <summary>
    /// Gets or sets the primary automation identity.
    /// </summary>
    public string OpenAutomationId
    {
        // The card only stores this id for binding; it does not assign it to any element itself.
        // Changing the default changes the id automation clients find the button by.
        get => GetValue(OpenAutomationIdProperty);
        set => SetValue(OpenAutomationIdProperty, value);
    }

    /// <summary>
    /// Gets or sets the secondary automation identity.
    /// </summary>
    public string PrepareAutomationId
    {
        get => GetValue(PrepareAutomationIdProperty);
        set => SetValue(PrepareAutomationIdProperty, value);
    }

    /// <summary>
    /// Sets one pseudo-class per enum member, named after the lower-cased member name; only the
    /// current State is true. For example, State Available sets ":available" and clears the rest.
    /// Renaming a member breaks styles that select the old name.
    /// </summary>
    private void UpdateState()
    {
        foreach (var state in Enum.GetValues<PpContinueProjectState>())
        {
            // Invariant casing keeps pseudo-class names the same under every UI culture.
            PseudoClasses.Set(":" + state.ToString().ToLowerInvariant(), State == state);
        }
    }
}
