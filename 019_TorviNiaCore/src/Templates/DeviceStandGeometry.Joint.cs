/*
 * Holds one joint's measurements as an immutable record. Slot sizes and the angle in degrees are
 * computed on read from the stored values. It also carries tongue and slot segments, an insertion
 * path with its results, and fit values. Two small records hold a keyed box with a low value and a
 * named penetration hit.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public sealed record DeviceStandJoint
{
    public double Tp { get; init; }

    public double Dj { get; init; }

    public double Lins { get; init; }

    public double EEnd { get; init; }

    public double Wt { get; init; }

    public double Ct { get; init; }

    public double Dx { get; init; }

    public double Wb { get; init; }

    public double Bh { get; init; }

    public double DAlpha { get; init; }

    /// <summary>
    /// DAlpha is treated as radians, so a value of π/2 reads as 90.
    /// </summary>
    public double DAlphaDeg => DAlpha * 180d / Math.PI;

    /// <summary>
    /// The three slot sizes are sums recomputed on every read, so a with-expression that changes Tp
    /// or Wt also updates them.
    /// </summary>
    public double SlotNormal => Tp + Dj;

    public double SlotWidth => Wt + Dx;

    public double SlotDepth => Lins + EEnd;

    public double SBottom { get; init; }

    public CadVector2 D2 { get; init; }

    public CadVector2 N2 { get; init; }

    /// <summary>
    /// The lists default to empty arrays, so a record whose collections are left unset reads them
    /// as empty rather than null.
    /// </summary>
    public IReadOnlyList<DeviceStandSegment> Tongues { get; init; } = Array.Empty<DeviceStandSegment>();

    public IReadOnlyList<DeviceStandSegment> Slots { get; init; } = Array.Empty<DeviceStandSegment>();

    public CadVector2 Pivot { get; init; }

    public CadVector2 PivotLocal { get; init; }

    public IReadOnlyList<DeviceStandInsertStep> Path { get; init; } = Array.Empty<DeviceStandInsertStep>();

    public DeviceStandInsertStep? FirstHit { get; init; }

    public double PathWorst { get; init; }

    /// <summary>
    /// The path counts as passing exactly when no first hit was recorded, whatever PathWorst holds.
    /// </summary>
    public bool PathOk => FirstHit is null;

    public bool LeanBack { get; init; }

    public double FrontGap { get; init; }

    public IReadOnlyList<string> FinalPenetrations { get; init; } = Array.Empty<string>();

    public IReadOnlyDictionary<string, string> FitValues { get; init; } = new Dictionary<string, string>();

    public string FitFingerprint { get; init; } = "";
}

public sealed record DeviceStandRigid(string Key, DeviceStandBox Box, double Low);

public sealed record DeviceStandChargeHit(string Part, string What, double Penetration);
