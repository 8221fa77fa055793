using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// One opening of a rack: its kind, position, outline polygon, centre and size.
/// </summary>
public sealed record ToothbrushRackOpening(string Kind, string Position, CadVector2[] Poly, double X, double Y, double Size, double Width);

/// <summary>
/// One drain slot of a rack. X/Y is the footprint centre, Length/Width the slot dimensions.
/// </summary>
public sealed record ToothbrushRackDrainSlot(double X, double Y, double Length, double Width, bool Skipped, string? Position = null);

/// <summary>
/// The drip tray: its dimensions, the levels along Z and the resulting water volumes.
/// </summary>
public sealed class ToothbrushRackTray
{
    public double Sx { get; internal set; }
    public double Sy { get; internal set; }
    public double Sd { get; internal set; }
    public double St { get; internal set; }
    public double C { get; internal set; }
    public double HT { get; internal set; }
    public double Wall { get; internal set; }
    public double Floor { get; internal set; }

    public double SkirtHw { get; internal set; }
    public double SkirtHd { get; internal set; }
    public double SkirtR { get; internal set; }
    public double ZSkirt { get; internal set; }
    public double InHw { get; internal set; }
    public double InHd { get; internal set; }
    public double InR { get; internal set; }
    public double OutHw { get; internal set; }
    public double OutHd { get; internal set; }
    public double OutR { get; internal set; }
    public double SkirtInHw { get; internal set; }
    public double SkirtInHd { get; internal set; }
    public double SkirtInR { get; internal set; }

    public double BandX { get; internal set; }
    public double BandY { get; internal set; }
    public double Band { get; internal set; }

    public double ZFloor { get; internal set; }
    public double ZOverflow { get; internal set; }
    public double ZRecommended { get; internal set; }

    /// <summary>
    /// Volume grows by AreaIn per mm above ZFloor, and above ZSkirt it loses AreaSkirt per mm. The
    /// result is clamped at zero, so z below ZFloor gives 0. Example: AreaIn 1000, AreaSkirt 200,
    /// ZFloor 2, ZSkirt 10, z 12 gives 1000·10 − 200·2 = 9600.
    /// </summary>
    public double AreaIn { get; internal set; }
    public double AreaSkirt { get; internal set; }
    public double VolumeRecommended { get; internal set; }
    public double VolumeOverflow { get; internal set; }
    /// <summary>
    /// Level and VolumeLevel are nullable, so callers must handle the case where neither is set.
    /// </summary>
    public double? Level { get; internal set; }
    public double? VolumeLevel { get; internal set; }

    public double LiftRise { get; internal set; }
    public double LiftAside { get; internal set; }
    public (double Rise, double Aside, string Reason)? LiftHit { get; internal set; }
    public int LiftSamples { get; internal set; }

    /// <summary>
    /// Defaults to an empty array, so readers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<ToothbrushRackOpening> DripOut { get; internal set; } = Array.Empty<ToothbrushRackOpening>();

    /// <summary>Water volume in the tray at surface elevation z.</summary>
    public double Volume(double z) => Math.Max(0, AreaIn * (z - ZFloor) - AreaSkirt * Math.Max(0, z - ZSkirt));
}

/// <summary>
/// One printable part of the rack: a footprint extruded from Z0 to Z1, made of one or more pieces.
/// </summary>
public sealed class ToothbrushRackPart
{
    public required string Role { get; init; }
    public required string Tag { get; init; }
    public required string Name { get; init; }
    public required CadVector2[] Outer { get; init; }       // footprint outer ring
    public double Z0 { get; init; }
    public double Z1 { get; init; }
    /// <summary>Holes through the footprint, as polygon rings.</summary>
    public IReadOnlyList<CadVector2[]> Holes { get; init; } = Array.Empty<CadVector2[]>();
    public required IReadOnlyList<ToothbrushRackSolid> Pieces { get; init; }
    public bool IsPlate { get; init; }
    public bool IsRing { get; init; }
    public string? Position { get; init; }
    public int Index { get; init; }
    public double FrontGap { get; init; }
}

/// <summary>Union of the rack parts (mm). Stored form: [x0,x1, y0,y1, z0,z1].</summary>
public sealed record ToothbrushRackEnvelope(double X0, double X1, double Y0, double Y1, double Z0, double Z1)
{
    /// <summary>
    /// Builds a new array on every call. An extent comes out negative if a minimum exceeds its
    /// maximum.
    /// </summary>
    public double[] Size => new[] { X1 - X0, Y1 - Y0, Z1 - Z0 }; // x/y/z extent in mm
    /// <summary>
    /// Reads indices 0 to 5 in the stored order x0,x1, y0,y1, z0,z1. An array shorter than six
    /// throws IndexOutOfRangeException, and any elements past the sixth are ignored.
    /// </summary>
    internal static ToothbrushRackEnvelope Of(double[] b) => new(b[0], b[1], b[2], b[3], b[4], b[5]);
}

/// <summary>One print pose: its overhang figure, the parts it covers and the alternatives per part.</summary>
public sealed record ToothbrushRackPose(string Id, double Overhang, IReadOnlyList<string> Parts, IReadOnlyList<(string Part, double Overhang)> Alternatives);
