/*
 * Builds the rows of a cable-winder end list and the view model that holds them with notices,
 * actions, an optional plan block and a footer. Each row's label, values, detail, command and
 * automation id are fixed at construction, while tag and selection are observable. On refresh
 * SetRows compares incoming rows with SameContent and, when all match, patches tag and selection
 * on the existing objects instead of replacing the list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Input;
namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CableWinderEndRow :
    ObservableObject
{
    [ObservableProperty]
    private string _tag;
    [ObservableProperty]
    private bool _isSelected;

    public CableWinderEndRow(
        string label,
        string values,
        string detail,
        ICommand select,
        string automationId)
    {
        Label = label;
        Values = values;
        Detail = detail;
        Select = select;
        AutomationId = automationId;
        // Tag is not a constructor argument, so it starts empty and is set afterwards through the
        // generated Tag property.
        _tag = "";
    }

    public string Label { get; }
    public string Values { get; }
    public string Detail { get; }
    public ICommand Select { get; }
    public string AutomationId { get; }
    /// <summary>
    /// Ignores Tag, IsSelected and the Select command, so rows differing only in those still count
    /// as the same and are updated in place.
    /// </summary>
    internal bool SameContent(
        CableWinderEndRow other)
        => Label == other.Label &&
           Values == other.Values &&
           Detail == other.Detail &&
           AutomationId == other.AutomationId;
}

public sealed partial class CableWinderEndsViewModel :
    ObservableObject
{
    [ObservableProperty]
    private string _current = "";
    [ObservableProperty]
    private IReadOnlyList<DeskPlateNotice> _notices = [];
    [ObservableProperty]
    private IReadOnlyList<CableWinderEndRow> _rows = [];
    [ObservableProperty]
    private IReadOnlyList<DeskPlateAction> _actions = [];
    [ObservableProperty]
    private DeskPlateBlockViewModel? _plan;
    [ObservableProperty]
    private string _footer = "";
    public ICommand? MoveSelectionCommand { get; set; }

    public void SetRows(
        IReadOnlyList<CableWinderEndRow> rows)
    {
        // Zip pairs rows by position, so the same rows in a new order fail the check and replace
        // the whole list.
        if (Rows.Count == rows.Count &&
            Rows.Zip(rows).All(p => p.First.SameContent(p.Second)))
        {
            foreach ((
                CableWinderEndRow row,
                CableWinderEndRow next) in Rows.Zip(rows))
            {
                row.Tag = next.Tag;
                row.IsSelected = next.IsSelected;
            }
            return;
        }

        Rows = rows;
    }

    public void SetActions(
        IReadOnlyList<DeskPlateAction> actions)
    {
        // Actions is reassigned only when DeskPlateAction.TryKeep returns false.
        if (!DeskPlateAction.TryKeep(Actions, actions))
            Actions = actions;
    }
}
