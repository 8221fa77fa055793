using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Planter;

/// What the planter machinery produces for one set and hands to the designer: the members as they are
/// dimensioned, the reading of them, the checks, and the path.
public sealed class PlanterModel
{
    public required string Style { get; init; }
    /// <summary>
    /// Only the style "S04" counts as a tray.
    /// </summary>
    public bool IsTray => Style == "S04";
    public IReadOnlyList<string> Members => PlanterTemplateDefinition.Members(Style);
    public PlanterStatus? Status { get; internal set; }
    /// Whether there is a picture at all to work from.
    public bool Drawable { get; internal set; }
    /// No issues were found and the set can be drawn.
    public bool IsValid => Issues.Count == 0 && Drawable;
    public PlanterPotProfile? Pot { get; internal set; }
    public PlanterTrayProfile? Tray { get; internal set; }
    public PlanterMember? PotMember { get; internal set; }
    public PlanterMember? TrayMember { get; internal set; }
    /// <summary>
    /// Any role other than "pot" returns the tray member.
    /// </summary>
    public PlanterMember? Member(string role) => role == "pot" ? PotMember : TrayMember;
    /// The test stand, or null when there is none.
    public PlanterTestFixture? Fixture { get; internal set; }
    /// How far under the bearing the floor sits. Zero when there is no fixture.
    public double SeatOffset => Fixture?.SeatOffset ?? 0;
    public double PotShift { get; internal set; }
    public bool HoleDiagnostic { get; internal set; }
    public bool FitBad { get; internal set; }
    public PlanterSeat? Seat { get; internal set; }
    public PlanterPathPlan? Path { get; internal set; }
    public PlanterDrain? Drain { get; internal set; }
    public PlanterReference? Reference { get; internal set; }
    public PlanterCapacity? Capacity { get; internal set; }
    public int RayChecked { get; internal set; }
    public string? FitSignature { get; internal set; }
    /// The outer envelope of the member set as its lower and upper corners, or null when there is none.
    public (CadVector3 Min, CadVector3 Max)? Envelope { get; internal set; }
    /// The overall length, width and height of the envelope.
    public IReadOnlyList<double> EnvelopeSize => !Envelope.HasValue
        ? Array.Empty<double>()
        : new[] { Envelope.Value.Max.X - Envelope.Value.Min.X, Envelope.Value.Max.Y - Envelope.Value.Min.Y,
                  Envelope.Value.Max.Z - Envelope.Value.Min.Z };
    public bool Default90 { get; internal set; }
    /// The thickness decision, when there is one to make.
    public PlanterPlateFit? Plate { get; internal set; }
    /// The facts sent back to the recognition and the fit, drawn from the members.
    public PlanterRecordFacts Facts => new(PotMember?.Fingerprint, TrayMember?.Fingerprint, FitSignature, IsValid);
    public IReadOnlyDictionary<string, PlanterEvidence> Records { get; internal set; }
        = new Dictionary<string, PlanterEvidence>();

    public List<TemplateValidationIssue> Issues { get; } = new();
    public List<PlanterIssueContext> Contexts { get; } = new();
    public List<PlanterNote> Notes { get; } = new();
    public PlanterWater Water { get; internal set; } = new PlanterWater(false, null, false, false, null, null);
    public PlanterDevice Device { get; internal set; } = PlanterDevice.Default;

    /// Carries the assembly to the origin: the envelope is centred on XY and its floor put at Z0.
    public CadRigidPose Placement
    {
        get
        {
            // With no envelope the pose stays at identity rather than moving anything.
            if (!Envelope.HasValue) return CadRigidPose.Identity;
            var (lo, hi) = Envelope.Value;
            // The origin negates the envelope's XY midpoint and its lowest Z, so the centre lands
            // on the Z axis and the floor at Z0. For example, lo (2, 4, 3) and hi (10, 8, 9) give
            // the origin (-6, -6, -3).
            var origin = new CadVector3(-(lo.X + hi.X) / 2, -(lo.Y + hi.Y) / 2, -lo.Z);
            return CadRigidPose.Identity with { Origin = origin };
        }
    }

    public PlanterPathPose PathPose(double progress)
    {
        // Progress is a percentage, so values outside 0 to 100 are clamped before sampling the
        // path.
        double p = Math.Clamp(progress, 0, 100);
        var plan = Path;
        // With no path, every field except the clamped progress is empty, zero or false.
        if (plan is null) return new PlanterPathPose(p, 0, "", "", "", false);
        double z = plan.OffsetAt(p);
        // The 1e-9 margins keep the boundaries at 0, 46, 54 and 100 from flipping on rounding.
        // Exactly 0 gives phase 1, below 46 phase 2, 46 through 54 inclusive phase 3, below 100
        // phase 4, and 100 phase 5.
        string phase = p < 1e-9
            ? PlanterParameterResolver.Phrase("phase.1", PlanterParameterResolver.R(2, 2))
            : p < 46 - 1e-9 ? PlanterParameterResolver.Phrase("phase.2")
            : p <= 54 + 1e-9 ? PlanterParameterResolver.Phrase("phase.3")
            : p < 100 - 1e-9 ? PlanterParameterResolver.Phrase("phase.4")
            : PlanterParameterResolver.Phrase("phase.5");
        string label = phase + " · " + PlanterParameterResolver.Phrase("read.lift", PlanterParameterResolver.R(z, 2));
        // The brief form keeps only the phase text before the first full-width opening
        // parenthesis. A phase with none is kept whole.
        int cut = phase.IndexOf('（', StringComparison.Ordinal);
        string brief = (cut >= 0 ? phase[..cut] : phase) + " · " + PlanterParameterResolver.Phrase("read.lift", PlanterParameterResolver.R(z, 2));
        return new PlanterPathPose(p, z, phase, label, brief, plan.HitAt(z));
    }

    /// The progress at which a named action happens on the path: 0 for the exit, the half-lift points for
    /// the middle and the release, and 50 for anything else or when there is no path.
    public double ActionProgress(string action) => Path is not { } plan ? action == "exit" ? 0 : 50
        : action switch { "exit" => 0, "mid" => Math.Round(plan.ProgressIn(plan.O0 / 2), 2),
            "out" => Math.Round(plan.ProgressOut(plan.O0 / 2), 2), _ => 50 };

    /// The rough measured size of one member.
    public IReadOnlyList<double> PrintSize(string role) => Member(role)?.PrintSize ?? Array.Empty<double>();

    /// <summary>
    /// This is empty until a status has been set.
    /// </summary>
    public string CheckSummary => Status is null ? "" : Status.Line(PlanterStatus.SummaryKeys) + " · " + CapacityText(true);
    /// <summary>
    /// Text is shown when water use is off, another when there is no capacity to report, and
    /// otherwise the capacity's own text.
    /// </summary>
    public string CapacityText(bool brief) => !Water.Used ? PlanterParameterResolver.Phrase("cap.text.off")
        : Capacity is not { } capacity ? PlanterParameterResolver.Phrase("cap.text.noGeo") : capacity.Text(brief);
}
