/*
 * Holds the display state of one desk-plate card: a title plus read-only lists of lines, member
 * chips, notices and two action groups, each with generated change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;
namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class DeskPlateItemCardViewModel : ObservableObject
{
    /// <summary>
    /// A single member counts as none: Count 1 gives false, Count 2 gives true.
    /// </summary>
    public bool HasMembers => Members.Count > 1;

    [ObservableProperty]
    private string _title = "";

    [ObservableProperty]
    private IReadOnlyList<DeskPlateLine> _lines = Array.Empty<DeskPlateLine>();

    [ObservableProperty]
    private IReadOnlyList<DeskPlateChip> _members = Array.Empty<DeskPlateChip>();

    [ObservableProperty]
    private IReadOnlyList<DeskPlateNotice> _notices = Array.Empty<DeskPlateNotice>();

    [ObservableProperty]
    private IReadOnlyList<DeskPlateAction> _primaryActions = Array.Empty<DeskPlateAction>();

    [ObservableProperty]
    private IReadOnlyList<DeskPlateAction> _suiteActions = Array.Empty<DeskPlateAction>();

    /// <summary>
    /// HasMembers is computed, so it must be re-announced whenever Members is replaced.
    /// </summary>
    partial void OnMembersChanged(IReadOnlyList<DeskPlateChip> value) => OnPropertyChanged(nameof(HasMembers));
}
