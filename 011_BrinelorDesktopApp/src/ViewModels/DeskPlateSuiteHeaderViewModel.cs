using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// The Desk Plate context panel replaces the old header card with one small
/// muted caption line: "{Suite} · {N} Einzelteile · {Phase}" — e.g.
/// "SuiteDesk · 1 Einzelteil · Bauteil entwerfen". No phase dot, no module
/// grab handle: context, never chrome.
/// <para>
/// The Member chips are only meaningful at plate level (the assembly
/// inventory), so the single-part and selected-member column displays suppress
/// them via <see cref="HasMembers"/>.
/// </para>
/// </summary>
public sealed partial class DeskPlateSuiteHeaderViewModel : ObservableObject
{
    /// <summary>
    /// Requires at least two chips: a single member adds nothing the summary line does not already
    /// say, and an empty collection also reads false.
    /// </summary>
    public bool HasMembers => Members.Count > 1;

    /// <summary>Re-raises <see cref="HasMembers"/> after the member displays
    /// rebuild their collection in place — showing, hiding, or removing a
    /// member rewrites the same <see cref="Members"/> instance instead of
    /// swapping it, so a collection notification alone would read a stale
    /// list.</summary>
    public void NotifyMembers() => OnPropertyChanged(nameof(HasMembers));

    /// <summary>
    /// Starts empty rather than null so bound text shows nothing until the first update.
    /// </summary>
    [ObservableProperty]
    private string _suiteLine = "";

    [ObservableProperty]
    private string _summaryLine = "";

    [ObservableProperty]
    private string _phase = "";

    /// <summary>
    /// Get-only and never replaced, which is why NotifyMembers exists to refresh HasMembers.
    /// </summary>
    public ObservableCollection<DeskPlateChip> Members { get; } = new();
}
