/*
 * Two immutable records carry values: one holds a required port, dimensions, flags, point lists
 * and hits for a charging setup, and the other holds a stability outcome with a footprint polygon.
 * Neither contains logic beyond one derived width.
 */
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public sealed record DeviceStandCharging
{
    /// <summary>
    /// Marked required, so every object initializer must set Port or the code will not compile.
    /// </summary>
    public required DeviceStandPort Port { get; init; }
    public double Width { get; init; }
    public double Thickness { get; init; }
    public double Length { get; init; }
    public double Travel { get; init; }
    public double Cable { get; init; }
    public double Clearance { get; init; }
    public double Desk { get; init; }
    public bool BootOn { get; init; }
    public double BootLength { get; init; }
    public double BootDiameter { get; init; }
    public double BendRadius { get; init; }
    public string Exit { get; init; } = "front";
    public CadVector3 Axis { get; init; }
    public bool Along { get; init; }
    public bool BendChecked { get; init; }
    public double BendDrop { get; init; }
    public double ChannelBase { get; init; }
    /// <summary>
    /// Recomputed on each read, so a with-copy that changes ChannelBase or Clearance stays
    /// consistent; ChannelBase 10 and Clearance 1.5 give 10 + 2 × 1.5 = 13.
    /// </summary>
    public double ChannelWidth => ChannelBase + 2 * Clearance;
    public double NeedZ { get; init; }
    /// <summary>
    /// These lists default to empty rather than null, so callers can enumerate them without null
    /// checks.
    /// </summary>
    public IReadOnlyList<DeviceStandRigid> Rigid { get; init; } = [];
    public IReadOnlyList<DeviceStandBox> Flexible { get; init; } = [];
    public IReadOnlyList<CadVector3> BendPoints { get; init; } = [];
    public double? BendLow { get; init; }
    public double LowZ { get; init; }
    public string LowKey { get; init; } = "";
    public double LowSeated { get; init; }
    public CadVector3 PortPoint { get; init; }
    /// <summary>
    /// Null means no cut at all, while a present cut may still have a null Section.
    /// </summary>
    public (double Radius, double Rise, double? Section)? BaseCut { get; init; }
    public IReadOnlyList<DeviceStandChargeHit> Hits { get; init; } = [];
}

public sealed record DeviceStandStability(bool Inside, double Margin, double Rear, bool Pads,
    IReadOnlyList<CadVector2> Foot);
