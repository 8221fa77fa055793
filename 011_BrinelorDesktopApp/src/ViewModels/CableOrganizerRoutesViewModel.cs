/*
 * Holds the caption, current text, notices, route rows, actions and footer that a route list view
 * binds to. SetRows and SetActions swap in new lists only when their content changed, so unchanged
 * row objects survive a refresh.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Input;
namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CableOrganizerRoutesViewModel : ObservableObject
{
    [ObservableProperty] private string _caption = "";
    [ObservableProperty] private string _current = "";
    [ObservableProperty] private IReadOnlyList<DeskPlateNotice> _notices = [];
    [ObservableProperty] private IReadOnlyList<CableOrganizerRouteRow> _rows = [];
    [ObservableProperty] private IReadOnlyList<DeskPlateAction> _actions = [];
    [ObservableProperty] private string _footer = "";
    public ICommand? MoveSelectionCommand { get; set; }

    public void SetRows(
        IReadOnlyList<CableOrganizerRouteRow> rows)
    {
        // If counts match and every pair passes SameContent, the existing rows are kept and only
        // their tag and selection are copied from the new rows. Rows is not reassigned, so no list
        // change is raised.
        if (Rows.Count == rows.Count &&
            Rows.Zip(rows).All(p => p.First.SameContent(p.Second)))
        {
            foreach ((
                CableOrganizerRouteRow row,
                CableOrganizerRouteRow next) in Rows.Zip(rows))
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
        if (!DeskPlateAction.TryKeep(Actions, actions))
            Actions = actions;
    }
}
