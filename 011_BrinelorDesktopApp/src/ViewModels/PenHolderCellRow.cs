/*
 * Immutable row values for one pen holder cell; HasWalls is false when Walls is an empty string.
 */
using System.Windows.Input;

namespace Brinelor.Desktop.App.ViewModels;

public sealed record PenHolderCellRow(
    string Id,
    string Size,
    string Tag,
    string Walls,
    bool IsSelected,
    ICommand Select,
    string AutomationId)
{
    public bool HasWalls => Walls.Length > 0;
}
