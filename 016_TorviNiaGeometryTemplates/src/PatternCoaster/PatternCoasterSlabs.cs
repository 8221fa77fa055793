using TorviNia.Core;
using System.Collections.Generic;

namespace TorviNia.Geometry.Templates.PatternCoaster;

/// <summary>A cup slab: its id and name, footprint shape A between Z0 and Z1, and the
/// Foot / Cav / Cert / Empty flags.</summary>
public sealed record PatternCoasterCupSlab(string Id, string Name, PcShape A, double Z0, double Z1,
    bool Foot, bool Cav, bool Cert, bool Empty);

/// <summary>Pairing of a cup slab with a part slab, with its ranges A0/A1, Sxy, Gz and C.
/// Its class is recorded in Cls.</summary>
public sealed class PatternCoasterPair
{
    public required PatternCoasterCupSlab Cs { get; init; }
    public required PatternCoasterSlab Sl { get; init; }
    public int J { get; init; }
    public double A0 { get; init; }
    public double A1 { get; init; }
    public double Sxy { get; init; }
    public double Gz { get; init; }
    public double C { get; init; }
    public required string Ty { get; init; }
    /// <summary>
    /// Empty and Cert are read from the cup slab on each call, so they always match Cs and are
    /// never stored twice.
    /// </summary>
    public bool Empty => Cs.Empty;
    public bool Cert => Cs.Cert;
    /// <summary>
    /// Joins the cup slab id and J with "|", with J formatted invariantly, so the key does not
    /// change with the current culture. Example: id "c1", J 12 gives "c1|12". An id that itself
    /// contains "|" could make two keys equal.
    /// </summary>
    public string Key => Cs.Id + "|" + J.ToString(System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>Ranges of C, S and G over the pair.</summary>
    public double Cmin { get; internal set; }
    public double Cmax { get; internal set; }
    public double Smin { get; internal set; }
    public double Smax { get; internal set; }
    public double Gmin { get; internal set; }
    public double Gmax { get; internal set; }
    /// <summary>
    /// Null when no value was recorded at the minimum.
    /// </summary>
    public double? DAtMin { get; internal set; }
    /// <summary>
    /// Starts as "none" until a classification step sets it.
    /// </summary>
    public string Cls { get; internal set; } = "none";
}

/// <summary>One material block.</summary>
public sealed record PatternCoasterMaterial(string Cls, string Why,
    IReadOnlyList<PatternCoasterPair> Pairs, IReadOnlyList<PatternCoasterPair> Poss,
    IReadOnlyList<PatternCoasterPair> Touch);
