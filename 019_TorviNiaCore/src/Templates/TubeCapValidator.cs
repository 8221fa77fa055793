using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// Per-area status of a TubeCap model, each with the reasons behind it.
public sealed record TubeCapStatus(string Structure, IReadOnlyList<string> StructureWhy, string Fit, IReadOnlyList<string> FitWhy, string Seat, IReadOnlyList<string> SeatWhy, string Path, IReadOnlyList<string> PathWhy, string Real);
/// A chosen setting whose value moved the model.
public sealed record TubeCapEvidenceChange(string Key, string Name, string Group, string From, string To);
/// The meaning-level record a model carries beside its geometry.
public sealed record TubeCapEvidence(string Kind, string State, IReadOnlyList<TubeCapEvidenceChange> Changes, IReadOnlyList<(string Input, string May, string Not)> Missing, string Broken, string Link);
/// A superseded tag and, when known, its key.
public sealed record TubeCapConflict(string Tag, string? Key = null);
/// TubeCap model with its derived values, geometry state and diagnostics.
public sealed class TubeCapModel
{
    /// Template style the model was built for.
    public required string Style { get; init; }
    /// True when capped closure is selected.
    public bool Cap => TubeCapTemplateDefinition.IsCap(Style);
    /// True when the style is square.
    public bool Squared => TubeCapTemplateDefinition.IsSquare(Style);
    /// Members of the style.
    public IReadOnlyList<string> Members => TubeCapTemplateDefinition.Members(Style);
    /// True when there are no issues.
    public bool IsValid => Issues.Count == 0;
    /// <summary>
    /// Set only from inside the assembly; callers read the geometry state but never change it.
    /// </summary>
    public bool HasGeometry { get; internal set; }
    public bool Drawable { get; internal set; }
    public double Ch { get; internal set; }
    /// Lead records whether Lead exists and its base/start endpoints.
    public (bool On, double A, double R) Lead { get; internal set; }
    public TubeCapProfile? Fit { get; internal set; }
    public double? C { get; internal set; }
    public TubeCapClearance? Clearance { get; internal set; }
    public TubeCapProfile? Outer { get; internal set; }
    public TubeCapProfile? Void { get; internal set; }
    public TubeCapProfile? Plate { get; internal set; }
    public TubeCapProfile? SeatPlate { get; internal set; }
    public TubeCapClearance? PlateOver { get; internal set; }
    public TubeCapClearance? Lip { get; internal set; }
    public TubeCapJoin? Join { get; internal set; }
    public TubeCapDepth? Depth { get; internal set; }
    public TubeCapEnvelope? Envelope { get; internal set; }
    /// Envelope size; empty when there is no envelope.
    public double[] EnvelopeSize => Envelope?.Size ?? [];
    /// <summary>
    /// Placement falls back to a zero offset when the envelope is missing or any bound used is not
    /// finite, because one NaN or infinity makes the sum non-finite.
    /// </summary>
    public bool Default90 { get; internal set; }
    public TubeCapPathPlan? PathPlan { get; internal set; }
    public TubeCapPath? Path { get; internal set; }
    public TubeCapStatus? Status { get; internal set; }
    /// Normalized input diagnostics; the model is valid when this is empty.
    public List<TemplateValidationIssue> Issues { get; } = [];
    public List<TubeCapIssueContext> Contexts { get; } = [];
    public List<TubeCapNote> Notes { get; } = [];
    public List<TemplateValidationIssue> Dormant { get; } = [];
    /// <summary>
    /// Two evidence records are kept apart, and either may be null when it was never recorded.
    /// </summary>
    public TubeCapEvidence? TrialRecord { get; internal set; }
    public TubeCapEvidence? UseRecord { get; internal set; }
    public List<TubeCapConflict> Conflicts { get; } = [];
    public List<string> FinalKeys { get; } = [];
    /// <summary>
    /// Every measurement starts as NaN rather than zero, so a value that was never worked out
    /// cannot pass as a real size of zero.
    /// </summary>
    public double L { get; internal set; } = double.NaN;
    public double W { get; internal set; } = double.NaN;
    public double Tb { get; internal set; } = double.NaN;
    public double Er { get; internal set; } = double.NaN;
    public double Ax { get; internal set; } = double.NaN;
    /// <summary>
    /// Basis and end strings start with fixed defaults, so they are never null even before any
    /// input is applied.
    /// </summary>
    public string FitBasis { get; internal set; } = "der";
    public string PlateBasis { get; internal set; } = "ext";
    public string TubeEnd { get; internal set; } = "flat";
    public TubeCapTube Tube { get; internal set; } = new();
    /// <summary>
    /// Source strings start empty rather than null, so callers can test them for content without a
    /// null check.
    /// </summary>
    public string FitSource { get; internal set; } = "";
    public double ClearanceSampled { get; internal set; } = double.NaN;
    public string PlateSource { get; internal set; } = "";
    /// <summary>
    /// Seat is get-only and made once, so its contents may change while the reference stays the
    /// same for the life of the model.
    /// </summary>
    public TubeCapSeat Seat { get; } = new();
    /// Pose that centres the envelope in X and Y and puts its base at Z zero.
    public TorviNia.Core.Models.CadRigidPose Placement =>
        new((Envelope != null && double.IsFinite(Envelope.X0 + Envelope.X1 + Envelope.Y0 + Envelope.Y1 + Envelope.Z0)) ? new CadVector3(-(Envelope.X0 + Envelope.X1) / 2, -(Envelope.Y0 + Envelope.Y1) / 2, -Envelope.Z0) : CadVector3.Zero, new CadVector3(1, 0, 0), new CadVector3(0, 1, 0), new CadVector3(0, 0, 1));
    /// Local origin of the model.
    public static TorviNia.Core.Models.CadVector3 LocalOrigin => TorviNia.Core.Models.CadVector3.Zero;
}
