using TorviNia.Core;

namespace TorviNia.Geometry.Templates.NapkinRing;

/// The machinery's reading of a path at its best evidenced moment before S —
/// the play-time prefix (MOVEMENT.md §4.5, IE-FIX-0012). The manual reads the
/// same prefix by hand to check the expectation; the program evaluates it for
/// the simulation. `Unknown` is non-empty exactly when the manual would read
/// UNKNOWN (MOVEMENT.md §5, substrate-agnostic); `Known` counts the knowledge
/// that stands (`KnownCount`) for the science to see. Rows and Away are the
/// named story rows and distance-away relations for the manual reading.
public sealed record NapkinRingPathReading(
    double S, // the moment, as the caller asked
    string Phase,
    string PhaseName,
    double Fraction,
    NapkinRingPathState State,
    NapkinRingPathState KnownState, // the knowledge before F1 (IE-FIX-0013)
    string? Who,
    IReadOnlyList<string> Unknown,
    int Known,
    IReadOnlyList<NapkinRingRowReading> Rows,
    IReadOnlyList<NapkinRingAwayRow> Away,
    double? Front, // the parameter where WE went true (s ≤ S), when it has
    NapkinRingBundlePose? Pose = null) // the carry pose — projection, not knowledge
{
    /// <summary>
    /// Returns the first row whose Id matches, so if ids repeat, later rows are never found. A
    /// missing id gives null rather than throwing. The comparison is ordinal and case-sensitive,
    /// and each call scans Rows linearly.
    /// </summary>
    public NapkinRingRowReading? Row(string id) => Rows.FirstOrDefault(r => r.Id == id);
}
