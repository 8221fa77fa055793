/*
 * Holds one immutable snapshot of a bookmark path at one position, with its phase, state and
 * per-row readings, and lets callers look up a row reading by Id.
 */
using System.Collections.Generic;
using System.Linq;

namespace TorviNia.Geometry.Templates.Bookmark;

/// <summary>
/// Row scans Rows in order and returns the first match, so duplicate ids resolve to the earliest
/// entry.
/// </summary>
public sealed record BookmarkPathReading(
    double S,
    BookmarkPhase Phase,
    string PhaseName,
    double Fraction,
    BookmarkPathState State,
    BookmarkPathState KnownState,
    string Who,
    IReadOnlyList<string> Unknown,
    int Known,
    IReadOnlyList<BookmarkRowReading> Rows,
    IReadOnlyList<string> Away,
    BookmarkInsertPose? Pose)
{
    /// <summary>Row by identity, or <c>null</c>.</summary>
    public BookmarkRowReading? Row(string id) =>
        Rows.FirstOrDefault(r => r.Id == id);
}
