// DeviceStandModel -- computed result of the device stand template: pose, geometry, contacts, stability checks and validation issues.
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// Holds the computed result of the device stand template: pose, geometry, contacts, stability
/// checks and validation issues, all set once through init-only properties. The derived members
/// read those stored values. IsValid and HasGeometry look only at the Issues and Parts lists.
/// MemberParts filters Parts by role. SupportPoint maps a point given in the tilted support frame
/// into the side-plane frame, using Angle, ShiftY and DeviceBottom.
/// </summary>
public sealed record DeviceStandModel
{
    public required string Usage { get; init; }

    public required string Structure { get; init; }

    public required string Orient { get; init; }

    public IReadOnlyList<string> Members { get; init; } = [];

    public DeviceStandPose Pose { get; init; }

    public double Angle { get; init; }

    public double G { get; init; }

    public double? GMeasured { get; init; }

    public double ZMin { get; init; }

    public double LiftRequired { get; init; }

    public double Lift { get; init; }

    public double DeviceBottom { get; init; }

    public double Cos { get; init; }

    public double Sin { get; init; }

    public double SupportZ { get; init; }

    public double ShiftY { get; init; }

    public double ShiftZ { get; init; }

    public double DepthAuto { get; init; }

    public double Depth { get; init; }

    public double FrontY { get; init; }

    public double RearY { get; init; }

    public double TotalWidth { get; init; }

    public IReadOnlyList<DeviceStandSegment> Bands { get; init; } = [];

    public IReadOnlyList<DeviceStandPart> Parts { get; init; } = [];

    /// <summary>
    /// Uses exact, case-sensitive string equality on Role and is evaluated lazily, so each
    /// enumeration re-scans Parts. An unmatched role yields an empty sequence.
    /// </summary>
    public IEnumerable<DeviceStandPart> MemberParts(string role) =>
        Parts.Where(p => p.Role == role);

    public CadVector3 Com { get; init; }

    public DeviceStandStrut Strut { get; init; }

    public (double ForeZ, double RearZ)? Beam { get; init; }

    public DeviceStandJoint Joint { get; init; }

    public DeviceStandCharging Charging { get; init; }

    public (bool Enabled, bool Aligned, double X, double Y, double W, double D, double T) Pad { get; init; }

    public IReadOnlyList<DeviceStandPocket> Pockets { get; init; } = [];

    public IReadOnlyList<(string Name, double X0, double Y0, double X1, double Y1)> BaseRects { get; init; } = [];

    public DeviceStandBox DeviceBox { get; init; }

    public DeviceStandRect? Screen { get; init; }

    /// <summary>
    /// Keeps the literal "unchecked" unless the builder sets another status.
    /// </summary>
    public string ScreenCheck { get; init; } = "unchecked";

    public DeviceStandCam Cam { get; init; }

    public DeviceStandBox CamBox { get; init; }

    public IReadOnlyList<DeviceStandSegment> BackContacts { get; init; } = [];

    public IReadOnlyList<DeviceStandSegment> LedgeContacts { get; init; } = [];

    public IReadOnlyList<DeviceStandSegment> LipContacts { get; init; } = [];

    public double BackLength { get; init; }

    public double LedgeTotal { get; init; }

    public IReadOnlyList<(string Condition, double Penetration)> DevicePenetrations { get; init; } = [];

    /// <summary>
    /// Defaults to an empty dictionary, so an object built without connectivity data still
    /// enumerates as empty.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<IReadOnlyList<string>>> Connectivity { get; init; } =
        new Dictionary<string, IReadOnlyList<IReadOnlyList<string>>>();

    public DeviceStandStability Stability { get; init; }

    public DeviceStandEnvelope Envelope { get; init; }

    public IReadOnlyDictionary<string, DeviceStandEnvelope> MemberEnvelopes { get; init; } =
        new Dictionary<string, DeviceStandEnvelope>();

    public IReadOnlyDictionary<string, double[]> MemberDims { get; init; } =
        new Dictionary<string, double[]>();

    public double[] DeviceEnvelope { get; init; } = [];

    public bool WithinDefault { get; init; }

    public bool? TabletWithin { get; init; }

    public string ChargingState { get; init; } = "off";

    public IReadOnlyList<DeviceStandNote> Notes { get; init; } = [];

    public IReadOnlyList<TemplateValidationIssue> Issues { get; init; } = [];

    public IReadOnlyList<DeviceStandIssueContext> Contexts { get; init; } = [];

    /// <summary>
    /// Only Issues counts here; entries in Notes or Contexts never make the model invalid.
    /// </summary>
    public bool IsValid => Issues.Count == 0;

    /// <summary>
    /// An empty Parts list means no geometry, whatever the scalar fields hold.
    /// </summary>
    public bool HasGeometry => Parts.Count > 0;

    /// <summary>
    /// Rotates (s, n) by Angle degrees, then offsets by ShiftY horizontally and DeviceBottom
    /// vertically. At Angle 0 the result is (s + ShiftY, DeviceBottom + n). At Angle 90, s = 10, n
    /// = 0, it is about (ShiftY, DeviceBottom + 10).
    /// </summary>
    public CadVector2 SupportPoint(double n, double s)
    {
        double a = Angle * Math.PI / 180.0;
        double ca = Math.Cos(a), sa = Math.Sin(a);
        return new CadVector2(
            s * ca - n * sa + ShiftY,
            DeviceBottom + s * sa + n * ca);
    }
}
