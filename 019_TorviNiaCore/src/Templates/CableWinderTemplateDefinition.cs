/*
 * Declares three data holders for cable winder geometry: a keyhole outline with a local-to-world
 * mapping, an insertion-path result, and a clip record that holds one of each. A clip's required
 * init values are fixed at construction, and its settable members are filled in afterwards.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public sealed class CableWinderKeyhole
{
    public required IReadOnlyList<CadVector2> Local { get; init; }
    public required IReadOnlyList<CadVector2> Points { get; init; }
    public required IReadOnlyList<double> Limits { get; init; }
    public double ChannelEnd { get; init; }
    public double Lip { get; init; }
    public double R { get; init; }
    public double HalfEntry { get; init; }
    public required Func<CadVector2, CadVector2> World { get; init; }
}

public sealed class CableWinderInsertPath
{
    public int Steps { get; init; }
    public double Worst { get; init; }
    public (double U, double Width, string Kind)? First { get; init; }
    /// <summary>
    /// The path counts as clear exactly when no first failure (position, width, kind) was recorded.
    /// </summary>
    public bool Ok => First is null;
    public double U0 { get; init; }
    public double Seat { get; init; }
    public required Func<double, double> Penetration { get; init; }
}

public sealed class CableWinderClip
{
    public required string End { get; init; }
    public required string Type { get; init; }
    public required double D { get; init; }
    public required double W { get; init; }
    public required double Re { get; init; }
    public required double Rce { get; init; }
    public required double Delta { get; init; }
    public double R => D / 2d;
    public required double SiteThickness { get; init; }
    public double S { get; set; }
    public double C { get; set; }
    public double Angle { get; set; }
    public CadVector2 Mid { get; set; }
    public CadVector2 Dir { get; set; }
    public CadVector2 Inward { get; set; }
    public double HalfWidth { get; set; }
    public double T { get; set; }
    public string Site { get; set; } = "";
    /// <summary>
    /// Starts at positive infinity with an empty site id, so any finite measured value is smaller.
    /// </summary>
    public (double Value, string SiteId) Wall { get; set; } = (double.PositiveInfinity, "");
    public CableWinderSite SiteEdge { get; set; }
    /// <summary>
    /// -1 marks both indices as not yet assigned.
    /// </summary>
    public int K0 { get; set; } = -1;
    public int K1 { get; set; } = -1;
    public double CavityRadius { get; set; }
    public bool DerivedDepth { get; set; }
    public CableWinderKeyhole Keyhole { get; set; }
    public CableWinderKeyhole KeyholeFine { get; set; }
    public CadVector2 Center { get; set; }
    /// <summary>
    /// Reads through Keyhole, so it throws NullReferenceException until Keyhole is set.
    /// </summary>
    public double Lip => Keyhole.Lip;
    public CableWinderInsertPath Path { get; set; }
    /// <summary>
    /// Adds half the given diameter to Rce, e.g. Rce 2 and d 6 give 5.
    /// </summary>
    public double TurnRadius(double d) => Rce + d / 2d;
    public double Need { get; set; }
    public bool Covered { get; set; }
}
