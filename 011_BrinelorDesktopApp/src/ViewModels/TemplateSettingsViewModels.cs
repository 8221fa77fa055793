using CommunityToolkit.Mvvm.ComponentModel;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>One tab in the center designer: a named page composed of <see cref="TemplateSettingsGroupViewModel"/> groups.</summary>
public sealed class TemplateSettingsTabViewModel : ObservableObject
{
    private string _label;

    public TemplateSettingsTabViewModel(string id, string label, IReadOnlyList<TemplateSettingsGroupViewModel> groups)
    {
        Id = id;
        _label = label;
        Groups = groups;
    }

    /// <summary>Stable identifier, independent of the (localised) label.</summary>
    public string Id { get; }

    /// <summary>Localised tab label. Raises <see cref="ObservableObject.PropertyChanged"/> so the
    /// strip can be refreshed in place.</summary>
    public string Label
    {
        get => _label;
        // SetProperty raises PropertyChanged only when the new label differs, so re-localising
        // with the same text does not refresh the strip.
        set => SetProperty(ref _label, value);
    }
    public IReadOnlyList<TemplateSettingsGroupViewModel> Groups { get; }

    /// <summary>True when any field on the tab flags an error.</summary>
    public bool HasErrors => Groups.SelectMany(g => g.Fields).Any(f => f.HasError);

    /// <summary>Raises the change notification for <see cref="HasErrors"/> and notifies the host.</summary>
    public void RefreshErrors()
    {
        // HasErrors is computed on read, so nothing raises its change by itself; call this after
        // any field's error state changes. The tab notifies first so its own bindings update
        // before the host rebuilds its summary.
        OnPropertyChanged(nameof(HasErrors));
        // Null until a host attaches; then the host is told after every refresh.
        ErrorsRefreshed?.Invoke();
    }

    /// <summary>Set by the host to refresh its aggregate summary.</summary>
    internal Action? ErrorsRefreshed { get; set; }
}

/// <summary>One logical section, drawn as a bordered composite block holding its fields.
/// The block's header can be collapsible (an arrow toggle) or plain and always shown.</summary>
public sealed partial class TemplateSettingsGroupViewModel : ObservableObject
{
    private string _label;

    public TemplateSettingsGroupViewModel(
        string id,
        string label,
        IReadOnlyList<TemplateSettingsFieldViewModel> fields,
        bool collapsed = false,
        string? blockId = null,
        bool blockFirst = false)
    {
        Id = id;
        _label = label;
        Fields = fields;
        // One flag drives both the arrow and the start state: collapsed = true gives a collapsible
        // group that opens closed, and false gives a plain, always-open header.
        IsCollapsible = collapsed;
        BlockId = blockId;
        // BlockLast is simply !BlockFirst, so a solo block (BlockId null, BlockFirst false) also
        // reports BlockLast true.
        BlockFirst = blockFirst;

        // Collapsible groups start collapsed; plain groups are always expanded (and show no arrow).
        _isExpanded = !collapsed;
        // The backing fields are set directly so no change notification fires during construction,
        // and BlockStatus starts empty rather than null.
        _blockStatus = "";
    }

    public string Id { get; }

    /// <summary>Localised group label. Raises <see cref="ObservableObject.PropertyChanged"/>.</summary>
    public string Label
    {
        get => _label;
        set => SetProperty(ref _label, value);
    }
    public IReadOnlyList<TemplateSettingsFieldViewModel> Fields { get; }

    /// <summary>True when the header shows an expand/collapse arrow. Non-collapsible groups are
    /// plain always-visible section headers.</summary>
    public bool IsCollapsible { get; }

    /// <summary>True for a plain (always-visible, non-collapsible) section header.</summary>
    public bool IsPlain => !IsCollapsible;

    /// <summary>Identifies a composite block (stack) shared by consecutive groups; null for an
    /// ordinary solo block.</summary>
    public string? BlockId { get; }

    /// <summary>Marks the first block of a stack.</summary>
    public bool BlockFirst { get; }

    /// <summary>True for every block that is not the first of a stack.</summary>
    public bool BlockLast => !BlockFirst;

    /// <summary>A block shows when a field is visible (<see cref="TemplateSettingsFieldViewModel.IsVisible"/>)
    /// or a panel is docked.</summary>
    public bool IsVisible => Fields.Any(f => f.IsVisible) || Block != null;

    /// <summary>Recompute block visibility after a dependency changes.</summary>
    public void RefreshVisibility() => OnPropertyChanged(nameof(IsVisible));

    /// <summary>Collapsed state; ignored for plain sections.</summary>
    [ObservableProperty]
    private bool _isExpanded;

    /// <summary>An optional custom panel rendered docked into the block below the fields. Null for
    /// ordinary field-backed blocks.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsVisible))]
    private object? _block;

    /// <summary>Small status readout shown with the docked block.</summary>
    [ObservableProperty]
    private string _blockStatus;
}
