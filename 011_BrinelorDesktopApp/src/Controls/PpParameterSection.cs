/*
 * Collapsible section with header, description and count text. A template button named
 * PART_SectionToggle flips IsExpanded, which starts as true.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class PpParameterSection : HeaderedContentControl
{
    private PpButton? _sectionToggle;

    public static readonly StyledProperty<bool> IsExpandedProperty =
        AvaloniaProperty.Register<PpParameterSection, bool>(nameof(IsExpanded), true);

    public static readonly StyledProperty<string> DescriptionProperty =
        AvaloniaProperty.Register<PpParameterSection, string>(nameof(Description), string.Empty);

    public static readonly StyledProperty<string> CountTextProperty =
        AvaloniaProperty.Register<PpParameterSection, string>(nameof(CountText), string.Empty);

    public bool IsExpanded
    {
        get => GetValue(IsExpandedProperty);
        set => SetValue(IsExpandedProperty, value);
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        // Detaches from the previous template's toggle before looking up the new one, so a
        // re-applied template leaves no stale handler behind and the toggle does not flip twice
        // per click.
        if (_sectionToggle is not null)
        {
            _sectionToggle.Click -= SectionToggle_OnClick;
        }
        base.OnApplyTemplate(e);
        _sectionToggle = e.NameScope.Find<PpButton>("PART_SectionToggle");
        if (_sectionToggle is not null)
        {
            _sectionToggle.Click += SectionToggle_OnClick;
        }
    }

    /// <summary>
    /// SetCurrentValue flips the state without removing a binding or style set on IsExpanded.
    /// </summary>
    private void SectionToggle_OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        SetCurrentValue(IsExpandedProperty, !IsExpanded);

    public string Description
    {
        get => GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public string CountText
    {
        get => GetValue(CountTextProperty);
        set => SetValue(CountTextProperty, value);
    }
}
