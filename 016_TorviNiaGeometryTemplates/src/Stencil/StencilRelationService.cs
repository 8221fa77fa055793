/*
 * Holds the data types for stencil relations: an input record bundling Clipper2 integer path sets
 * for the outer outline and material with openings, optional layers, thickness and specs for pen,
 * paper, path, obstacle, motion and art; a result class with scopes, rows, strokes, timeline
 * segments, witnesses and path conclusions; and records for issues and section planes. Only three
 * derived members of the result hold behavior.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using TorviNia.Core.Templates;
namespace TorviNia.Geometry.Templates.Stencil;
/// <summary>
/// Every required property must be set in each object initializer; nullable ones such as Pen, Reach
/// and PathMin stay null when omitted.
/// </summary>
public sealed class StencilRelationResult
{
    public required StencilRelationPosition Position { get; init; }
    public required StencilPaperRelation Paper { get; init; }
    public required IReadOnlyList<StencilProcessRow> Rows { get; init; }
    public required StencilScope ObstacleScope { get; init; }
    public required StencilScope PenScope { get; init; }
    public required StencilPathScope PathScope { get; init; }
    public required StencilPenProfile Profile { get; init; }
    public StencilPenOverview? Pen { get; init; }
    public StencilReachResult? Reach { get; init; }
    public required StencilPathGeometry Path { get; init; }
    public required IReadOnlyList<StencilStrokeResult> Strokes { get; init; }
    public required IReadOnlyList<StencilTimelineSegment> Segments { get; init; }
    public double H0 { get; init; }
    public double HL { get; init; }
    public bool ZApprox { get; init; }
    public bool Approx { get; init; }
    public required IReadOnlyList<StencilPathWitness> Witnesses { get; init; }
    public StencilPenClass? PathWorst { get; init; }
    public double? PathMin { get; init; }
    public CookieCutterPoint? PathMinAt { get; init; }
    public string PathUnknown { get; init; }
    public StencilPathFace PathFace { get; init; }
    public required IReadOnlyList<string> UnknownRows { get; init; }
    public required IReadOnlyList<string> NotChecked { get; init; }
    public StencilPathConclusion Conclusion { get; init; }
    /// <summary>
    /// Phases has a public setter, unlike the init-only members, so it can be assigned after the
    /// result is built.
    /// </summary>
    public IReadOnlyList<StencilProcessPhase> Phases { get; set; }
    public required IReadOnlyList<string> InvalidKeys { get; init; }
    public required IReadOnlyList<string> ReferenceErrors { get; init; }
    public bool DemoPen { get; init; }
    public bool UnknownShoulder { get; init; }
    /// <summary>
    /// Derived from InvalidKeys on each read, so any non-empty list marks the input invalid with no
    /// separate flag to keep in sync.
    /// </summary>
    public bool InputInvalid => InvalidKeys.Count > 0;
    internal StencilDistanceIndex? Index { get; set; }
    public bool PenPathOk { get; init; }
    public bool PaperOff => Paper.Scope == StencilScope.Off;
    /// <summary>
    /// Returns the first row with a matching Kind, so later duplicates are ignored; with no match
    /// it yields default(StencilProcessRow).
    /// </summary>
    public StencilProcessRow Row(StencilRowKind kind) => Rows.FirstOrDefault(r => r.Kind == kind);
}
public sealed record StencilRelationIssue(StencilIssue Issue, string? Opening = null,
    string? RowName = null, IReadOnlyList<string>? Joint = null, StencilPathWitness? Witness = null);
public sealed record StencilSectionPlane(string Id, CookieCutterPoint Center, double Ux, double Uy,
    double? Local, string Title)
{
    public string? Bridge { get; init; }
    public string? Hole { get; init; }
}
/// <summary>
/// Taper defaults to null, so callers may leave it out.
/// </summary>
public sealed record StencilRelationInput(Paths64 Outer, Paths64 Material,
    IReadOnlyList<StencilOpening> Openings,
    IReadOnlyList<StencilPlateLayer>? Layers, double Thickness,
    StencilPenSpec Pen, StencilPaperSpec Paper, StencilPathSpec Path, StencilObstacleSpec Obstacle,
    StencilMotionSpec Motion, StencilArtSpec Art, IReadOnlyList<string> ReferenceErrors,
    StencilTaper? Taper = null);
