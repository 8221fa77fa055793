/*
 * Holds one napkin ring's measured and computed values as an immutable record. Every property is
 * init-only, so its value is fixed once an object initializer or with-expression sets it.
 */
using System.Collections.Generic;

namespace TorviNia.Geometry.Templates.NapkinRing;

/// <summary>The measured and computed dimensions of a napkin ring.</summary>
public sealed record NapkinRingDims
{
    /// <summary>
    /// Has no initializer, so it stays null unless set; record equality compares this list by
    /// reference, not by its elements.
    /// </summary>
    public IReadOnlyList<double> Envelope { get; init; }
    public TorviNia.Geometry.Templates.HandStamp.HandStampBox3? Box { get; init; }
    public double? Volume { get; init; }
    public double? AnalyticVolume { get; init; }
    public (double MajorMm, double MinorMm) Outer { get; init; }
    public (double MajorMm, double MinorMm) Bore { get; init; }
    /// <summary>
    /// Non-nullable doubles like this one default to 0 when unset, so 0 cannot be told apart from a
    /// missing value.
    /// </summary>
    public double NetMeasured { get; init; }
    public double WallMeasured { get; init; }
    public (double DepthMm, double MinWidthMm) Entrance { get; init; }
    public double Fillet { get; init; }
    public double L { get; init; }
    public double Tp { get; init; }
    public double? Y0 { get; init; }
    public double? Y1 { get; init; }
    public double? Neck { get; init; }
    public double? NeckTop { get; init; }
    public bool   NeckCapped { get; init; }
    public double? NeckMax { get; init; }
    public NapkinRingJoin? Join { get; init; }
    public double? Residual { get; init; }
    public double? ResidualRoot { get; init; }
    public double? ActualHeight { get; init; }
    public double? InkWidth { get; init; }
    public double? InkHeight { get; init; }

    /// <summary>The tolerance used for arc approximation.</summary>
    public static double ArcTolerance => 0.01;
    /// <summary>The tolerance used for curve flattening.</summary>
    public static double CurveTolerance => 0.02;
}

/// <summary>
/// The five positional parameters become init-only properties, and equality compares Witness
/// through its own Equals.
/// </summary>
public sealed record NapkinRingJoin(double Area, double Volume, NapkinRingRect Witness, double WitnessArea, double WitnessVolume);
