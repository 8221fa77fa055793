using System.Windows.Input;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Positional record, so two rows with the same values compare equal; IsCandidate defaults to false
/// so callers building adopted members can omit it.
/// </summary>
public sealed record DeskPlateMemberRow(
    string Name,
    string Role,
    string Size,
    bool IsSelected,
    bool IsLocked,
    bool IsVisible,
    ICommand Select,
    ICommand ToggleVisible,
    string AutomationId,
    bool IsCandidate = false)
{
    /// <summary>Localized visibility label for the member-status column.
    /// Candidates on the bench keep their own distinct label so they never
    /// look flag-hidden alongside the adopted members.</summary>
    public string VisibleText => ControlLanguageSubscription.ResolveTexts()[
        IsCandidate
            ? "DeskPlate.Member.CandidateVisible"
            : IsVisible
                ? "DeskPlate.Member.Visible"
                : "DeskPlate.Member.Hidden"];
}
