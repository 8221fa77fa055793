using System.Collections.Generic;

namespace TorviNia.Core.Templates;

/// <summary>
/// One pose of the parametric floating soap dish: its id, how far the ledge
/// extends past an edge of the glass, the parts it is built from, and the
/// alternative parts with their offsets.
/// </summary>
public sealed record SoapDishPose(
    string Id,
    double Overhang,
    IReadOnlyList<string> Parts,
    IReadOnlyList<(string Part, double Dx)> Alternatives);

/// <summary>
/// What the derived dish <i>means</i>. Richer than a boolean yes/no: structure,
/// support, water and fit are each reported with words and the reasons behind them,
/// so a dish that functions badly is not summed up as "fine".
/// </summary>
public sealed record SoapDishStatus(
    string Structure, string Support, string SupportWhy,
    string Water, IReadOnlyList<string> WaterWhy,
    string Fit, IReadOnlyList<string> FitWhy,
    // How that fit was obtained; "unverified" unless stated otherwise.
    string Real = "unverified");
