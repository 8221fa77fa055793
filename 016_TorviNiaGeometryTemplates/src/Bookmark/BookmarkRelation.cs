using System;
using System.Collections.Generic;
using System.Linq;

using TorviNia.Core;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Bookmark;

/// <summary>
/// One target the path goes after.
/// Depth is the target, InsertedLength and Top are the snap record. Part is the nesting tag.
/// </summary>
public sealed record BookmarkTarget(
    BookmarkTargetState State,
    double Depth,
    double InsertedLength,
    double? Top,
    BookmarkPart Part,
    double InsertedArea,
    double UncheckedArea,
    double CoverArea,
    bool RampIn,
    bool HeadIn,
    double Ts,
    double? UpperMargin,
    double LowerMargin,
    bool NominalOnly,
    bool HasHead);

/// <summary>
/// The process position: where it is, how the paper entered, and where that entry is.
/// Depth is the integration knob; StartGap and Travel decide which region a process percentage is in.
/// </summary>
public sealed record BookmarkProcessPosition(double Depth, double StartGap, double Travel);

/// <summary>
/// The pure input: the evaluated height field, the page, and the motion script.
/// Relations start from the bookmark spec.
/// </summary>
public sealed record BookmarkRelationInput(BookmarkHeightField Field, BookmarkPageSpec Page, BookmarkMotionSpec Motion)
{
    /// <summary>
    /// Only the spec is null-checked here; the field is carried as given.
    /// </summary>
    public static BookmarkRelationInput From(BookmarkSpec spec, BookmarkHeightField field)
    {
        ArgumentNullException.ThrowIfNull(spec);
        return new BookmarkRelationInput(field, spec.Page, spec.Motion);
    }

    /// <summary>Whether the page is in use.</summary>
    public bool Adopted => Page.Use;

    /// <summary>No source record: Missing, insert unknown, timeline evaluated.</summary>
    public bool SourceUnknown => Page.Use && !Page.SourceKnown;

    /// <summary>A picked reference with a bad key: InputBad, insert unknown, timeline evaluated.</summary>
    public bool ReferenceInvalid => Page.Use && Page.SourceKnown && Page.BadKeys.Count > 0;

    /// <summary>
    /// A picked reference with a blank key.
    /// </summary>
    public bool ReferenceBlank => Page.Use && Page.SourceKnown && Page.BadKeys.Count == 0 && Page.BlankKeys.Count > 0;

    /// <summary>Motion rejected at the script gate.</summary>
    public bool MotionInvalid => Motion.InputErrors.Count > 0;

    /// <summary>The artboard geometry, or null when the page is not usable.</summary>
    public BookmarkPageReference? Reference
    {
        get
        {
            var p = Page;
            // Every coordinate and the page's Known flag must be present before a reference is
            // built; one null field makes the whole page unusable rather than partly filled.
            if (p is null
                || !p.Known
                || p.Gz is not { } gz
                || p.Zb is not { } zb
                || p.D is not { } d
                || p.E is not { } e
                || p.X0 is not { } x0
                || p.X1 is not { } x1
                || p.Y0 is not { } y0
                || p.Pu is not { } pu
                || p.Pl is not { } pl
                || p.Dx is not { } dx)
                return null;
            // Missing error terms fall back to zero, so a page with no stated tolerances is
            // treated as exact instead of being rejected.
            return new BookmarkPageReference(
                gz, zb, d, e, x0, x1, y0, pu, pl, dx,
                p.ErrG ?? 0, p.ErrZ ?? 0, p.ErrD ?? 0, p.ErrX ?? 0);
        }
    }
}

/// <summary>
/// One relation assembled over the path: the input, the targets, the process position, and the
/// page reference. "Evaluated" is exactly that the timeline evaluator can compute an insert row.
/// </summary>
public sealed class BookmarkRelationResult
{
    /// <summary>
    /// Rows, phases, scope, unknown list, conclusion and worst class must be set at construction;
    /// page, position and target may stay null.
    /// </summary>
    public required BookmarkRelationInput Input { get; init; }
    public required IReadOnlyList<BookmarkRelationRow> Rows { get; init; }
    public required IReadOnlyList<BookmarkPhaseSegment> Phases { get; init; }
    public required BookmarkScope Scope { get; init; }
    public bool RangeInvalid { get; init; }
    public BookmarkPageReference? Page { get; init; }
    public BookmarkProcessPosition? Position { get; init; }
    public BookmarkTarget? Target { get; init; }
    public required IReadOnlyList<string> Unknown { get; init; }
    public required BookmarkPathConclusion Conclusion { get; init; }
    public required BookmarkRelationClass Worst { get; init; }

    /// <summary>True exactly when the timeline can evaluate.</summary>
    public bool Evaluated => Page is not null && Position is not null;

    /// <summary>
    /// The path scope is unknown, or a source or picked reference is missing/rejected.
    /// </summary>
    public bool DataShort => Scope == BookmarkScope.Unknown || Missing.Count > 0 || InputBad.Count > 0;

    /// <summary>
    /// Fixed for every result, so rows and reports from this class always name the insert process.
    /// </summary>
    public string Process { get; } = "insert";
    /// <summary>
    /// Both lists default to empty, so a result built without them counts as not short of data
    /// unless the scope is unknown.
    /// </summary>
    public IReadOnlyList<string> Missing { get; init; } = [];
    public IReadOnlyList<string> InputBad { get; init; } = [];

    /// <summary>The selected target's top-layer record; null when no target is selected.</summary>
    public double? CoverThickness => Target?.Top;

    /// <summary>The selected target's cover area; null when no target is selected.</summary>
    public double? CoverArea => Target?.CoverArea;

    /// <summary>The selected target's unchecked area; null when no target is selected.</summary>
    public double? UncheckedArea => Target?.UncheckedArea;

    /// <summary>The planned pose at step <paramref name="s"/>; null when the result is not evaluated.</summary>
    public BookmarkInsertPose? PoseOf(double s)
    {
        // Both the page reference and the process position are required, matching Evaluated, so a
        // pose is never planned from a half-assembled relation.
        if (Page is not { } reference || Position is not { } position) return null;
        // Only StartGap is passed on; Depth and Travel of the position do not affect the pose.
        return BookmarkTimeline.PoseOf(reference, position.StartGap, s);
    }

    /// <summary>The row by source id, or null.</summary>
    public BookmarkRelationRow? Row(string id) => Rows.FirstOrDefault(r => r.Id == id);

    /// <summary>The unclean records, in order.</summary>
    public IReadOnlyList<BookmarkRelationRow> Bad => [.. Rows.Where(r => r.Bad)];
}
