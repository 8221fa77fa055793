using System;
using System.Collections.Generic;

namespace TorviNia.Core.Templates;

/*
 * Data layer for the stencil-template workspace's left forms. Every semantic
 * the old single-window JS form had lives here as an immutable record so the
 * rules stay testable without a browser.
 */

/// <summary>
/// Holes form: readability flag plus an ordered list of hole groups.
/// </summary>
public sealed record StencilHolesSpec(
    bool On,
    IReadOnlyList<StencilHole> Items,
    bool Readable,
    int Counter)
{
    /// <summary>What cool-down actually uses: nothing while the holes are off.</summary>
    public IReadOnlyList<StencilHole> ActiveItems => On ? Items : Array.Empty<StencilHole>();
};

/// <summary>
/// Multi-level pen form. The scope ("off" / "unk" / "known") is DERIVED from
/// the use flag and the known flag – it is never stored independently, which
/// is how the JS collect() keeps one source of truth.
/// </summary>
public sealed record StencilPenSpec(
    bool Use,
    string Source,
    bool Known,
    string Shape,
    string Shoulder,
    double D0,
    double ConeLength,
    double ConeDiameter,
    double KnownLength,
    double ShoulderStart,
    double ShoulderDiameter,
    double DiameterError,
    double AxisError,
    double HeightError,
    bool FieldBad)
{
    /// <summary>Top section record: "off" / "unk" / "known".</summary>
    public string Scope => Use ? (Known ? "known" : "unk") : "off";
}

/// <summary>
/// Paper arrangement form. <see cref="Known"/> is Use-only (no geometry to be
/// known while paper zones are off). <see cref="X"/> is the paper right edge;
/// <see cref="Y"/> is the paper side toward the sample's height axis.
/// </summary>
public sealed record StencilPaperSpec(
    bool Use,
    string Source,
    bool Known,
    double X,
    double Y,
    double W,
    double D,
    string UnknownReason)
{
    /// <summary>Top section record: "off" / "unk" / "known".</summary>
    public string Scope => Use ? (Known ? "known" : "unk") : "off";
}
