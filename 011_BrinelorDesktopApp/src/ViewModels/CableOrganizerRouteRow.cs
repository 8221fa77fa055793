/*
 * Represents one selectable route row. Its label, values, id, position, select command and
 * automation id are fixed at construction, while Tag and IsSelected stay observable and can change
 * afterwards.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Input;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CableOrganizerRouteRow : ObservableObject
{
    [ObservableProperty] private string _tag = "";
    [ObservableProperty] private bool _isSelected;

    public CableOrganizerRouteRow(string label, string values, string id, string position,
        ICommand select, string automationId)
    {
        Label = label;
        Values = values;
        Id = id;
        Position = position;
        Select = select;
        AutomationId = automationId;
    }

    public string Label { get; }
    public string Values { get; }
    public string Id { get; }
    public string Position { get; }
    public ICommand Select { get; }
    public string AutomationId { get; }
    /// <summary>ID and position on one display line.</summary>
    public string Detail => Id.Length > 0 ? Id + " · " + Position : Position;

    /// <summary>
    /// Compares only the fixed text fields. Tag, IsSelected and the Select command are ignored, so
    /// rows that differ only in selection or command still count as equal.
    /// </summary>
    internal bool SameContent(CableOrganizerRouteRow other) =>
        Label == other.Label && Values == other.Values && Id == other.Id &&
        Position == other.Position && AutomationId == other.AutomationId;
}
