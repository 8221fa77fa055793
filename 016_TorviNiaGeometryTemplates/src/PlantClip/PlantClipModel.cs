using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PlantClip;

/// <summary>One sampled point on the sample's path: progress, body and closure positions, strap, act, phase, segment, state and touched ids.</summary>
public sealed record PlantClipPathPose(double Progress, double Body, double Closure, bool Strap, string Act, string Phase, int Segment, string State, IReadOnlyList<string> Ids);

/// <summary>
/// Whether the plant sits inside the printed shape, each block on its own and all of them together.
/// Built from the sizes the shape carries and the size of a placed member, so the windows read here are
/// the windows the fingers actually print.
/// </summary>
public sealed record PlantClipPlateFit(IReadOnlyList<bool> Each, bool Plate, string How, IReadOnlyList<IReadOnlyList<double>> Sizes);

/// <summary>The strap block's state: whether it is used, its source, any unknown headnote and the head pass verdict.</summary>
public sealed record PlantClipStrapState(bool Use, string Source, string? Unknown, string HeadPass);

/// <summary>
/// Derived view of a plant/stake clip variant: printable body plus an optional closure, with its
/// diagnostics, envelope and placement.
/// </summary>
public sealed class PlantClipModel
{
    /// <summary>
    /// The style drives HasClosure, Members, Budget and the path sequence, so changing its value
    /// changes what all of them report.
    /// </summary>
    public required string Style { get; init; }

    /// <summary>Monolithic samples have no closure.</summary>
    public bool HasClosure => PlantClipTemplateDefinition.HasClosure(Style);

    /// <summary>
    /// Re-derived from Style on every read, just as HasClosure is.
    /// </summary>
    public IReadOnlyList<string> Members => PlantClipTemplateDefinition.Members(Style);

    /// <summary>
    /// The list is mutable, and Errors, Notes, Issues, ProtoCodes and IsValid all re-filter it on
    /// every read. That means a finding added later changes all of them at once.
    /// </summary>
    public List<PlantClipIssue> Entries { get; } = [];

    /// <summary>
    /// Open defects only, error level. The print STOP decision keys off these: a blocker here
    /// means the file would be a bad instance and must not reach the printer. This is the same
    /// predicate <see cref="IsValid"/> uses.
    /// </summary>
    public IEnumerable<PlantClipIssue> Errors => Entries.Where(i => i.Level == "error");

    /// <summary>
    /// Everything below error level: such findings stay informational in the panel and never
    /// block a print or export.
    /// </summary>
    public IEnumerable<PlantClipIssue> Notes => Entries.Where(i => i.Level != "error");

    /// <summary>
    /// The errors as core diagnostics, so the effective-set Validate path returns the SAME defects
    /// the panel reports — no parallel rules. Warn/info stay off the stop path by design.
    /// </summary>
    public IReadOnlyList<TemplateValidationIssue> Issues =>
        [.. Errors.Select(i => new TemplateValidationIssue(i.Field ?? "style", i.Code, i.Message))];

    /// <summary>
    /// Created once with the model. CheckSummary reads its line only when Drawable is true.
    /// </summary>
    public PlantClipStatus Status { get; } = new();

    /// <summary>
    /// Proto keys per level, in check order — the panel's on-screen proto tags in panel words
    /// (<see cref="PlantClipParameterResolver.PhraseProto"/>); the authored English
    /// <see cref="PlantClipIssue.Message"/> stays verbatim on the record and the work order.
    /// </summary>
    public (IReadOnlyList<string> Error, IReadOnlyList<string> Warning, IReadOnlyList<string> Info) ProtoCodes =>
        ([.. Entries.Where(i => i.Level == "error").Select(i => i.Proto)],
         [.. Entries.Where(i => i.Level == "warn").Select(i => i.Proto)],
         [.. Entries.Where(i => i.Level == "info").Select(i => i.Proto)]);

    /// <summary>
    /// Whether the geometry was built and is printable-evaluable: false when the effective
    /// parameter set carries a parameter-level error (the count is <c>errors</c> in the panel
    /// phrases), which makes the builder throw rather than draw a wrong model.
    /// </summary>
    public bool Drawable { get; internal set; }

    /// <summary>
    /// True only when the parameter set is printable AND the geometry was actually built. A
    /// parameter error leaves <see cref="Drawable"/> false, because the builder throws on a bad
    /// set — drawing half the model would be worse than drawing none. The panel's red targets
    /// mark such a request invalid in addition to the STOP line.
    /// </summary>
    public bool IsValid => !Errors.Any() && Drawable;

    public TorviNia.Core.Templates.PlantClipEffectiveDims? Effective { get; internal set; }

    public PlantClipShape? Shape { get; internal set; }

    /// <summary>The declared asset the shared plant/stake grip values resolved from; null on flat/lever.</summary>
    public PlantClipReferences? References { get; internal set; }

    /// <summary>The template-evidence records, one per member role; empty until the request carries tags.</summary>
    public System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.PlantClipEvidence> Records { get; internal set; }
        = new System.Collections.Generic.Dictionary<string, TorviNia.Core.Templates.PlantClipEvidence>();

    /// <summary>
    /// The set's identity for the work order and the panel's check: the sample's own styles-file body
    /// hash and its closure's, and whether the set is valid.
    /// </summary>
    public TorviNia.Core.Templates.PlantClipRecordFacts Facts => new(Member("body")?.Fingerprint, Member("closure")?.Fingerprint, IsValid);

    /// <summary>
    /// Returns null for a role the plate does not hold. MemberParts compares keys ordinally, so
    /// "Body" will not find "body".
    /// </summary>
    public PlantClipMember? Member(string role) => MemberParts.GetValueOrDefault(role);

    /// <summary>The parts the plate holds, each recipe read from its own record.</summary>
    public System.Collections.Generic.Dictionary<string, PlantClipMember> MemberParts { get; } = new(System.StringComparer.Ordinal);

    /// <summary>
    /// Pose that centers the printable body envelope in X/Y and seats it on Z=0. Identity if the set
    /// produced no body model (invalid params bail before building) — pure data.
    /// </summary>
    public CadRigidPose Placement
    {
        get
        {
            // Read once so the null check and the arithmetic see the same value.
            var bounds = Envelope;
            if (bounds is null)
                return CadRigidPose.Identity;

            // Centres X and Y on the envelope midpoint and lifts by -Min.Z so the lowest point
            // rests on Z=0. For example, X from 10 to 30, Y from -4 to 6 and Z from 2 to 9 give an
            // origin of (-20, -1, -2).
            return CadRigidPose.Identity with
            {
                Origin = new((-(bounds.Value.Min.X + bounds.Value.Max.X) / 2),
                    -(bounds.Value.Min.Y + bounds.Value.Max.Y) / 2,
                    -bounds.Value.Min.Z)
            };
        }
    }

    public PlantClipClosure? Closure { get; internal set; }

    /// <summary>Bottom-to-bottom gap across the stake's two caliper loops; null on the flat/lever bands.</summary>
    public double? LoopGap { get; internal set; }

    /// <summary>
    /// Starts as an empty check rather than null, so callers can read it before any fit has been
    /// measured.
    /// </summary>
    public PlantClipFitCheck Plant { get; internal set; } = new();

    public PlantClipFitCheck Stake { get; internal set; } = new();

    /// <summary>
    /// Starts empty rather than null. Unlike this list, LoopGap stays null on the flat and lever
    /// bands.
    /// </summary>
    public IReadOnlyList<PlantClipLoop> Loops { get; internal set; } = [];

    public PlantClipPathPlan? Path { get; internal set; }

    /// <summary>
    /// One sampled decision on the sample's path from the same shape the grid and the build
    /// read: which body and closure segments lie at this progress, and the geometry state the
    /// branches test — a stake crossing the plant, an open mouth, a notch wider than the set.
    /// The panel's simulator shows this as the dot and the touched roles; the verdicts list the
    /// findings, so the two never hold two notions of the same shape.
    /// </summary>
    public PlantClipPathPose PathPose(double progress)
    {
        // Out-of-range progress is clamped to 0..100 rather than rejected, so the simulator can
        // pass a raw slider value.
        var p = Math.Clamp(progress, 0, 100);
        var plan = Path;
        var shape = Shape;
        // Without a plan or a shape the pose is a neutral placeholder: zero positions, strap set,
        // segment 0, state "ok" and no touched ids. It carries a null act even though the act is
        // declared non-nullable, so readers should expect null there.
        if (plan is null || shape is null)
            return new PlantClipPathPose(p, 0, 0, true, null, "", 0, "ok", []);

        // The positions come from the plan and the phase name comes from the style's sequence, so
        // segment must index into that sequence. A segment past its end throws here.
        var (body, closure, strap, act, segment) = plan.At(p);
        var sequence = PlantClipPathPlan.Sequence(Style);
        // State and touched ids are computed against the same shape the build reads, so the
        // simulator never disagrees with the findings.
        var (state, ids) = plan.StateAt(p, shape);
        return new PlantClipPathPose(p, body, closure, strap, act, sequence[segment].key, segment, state, ids);
    }

    public PlantClipTestFixture? Fixture { get; internal set; }

    /// <summary>
    /// Stays null when no body model was built. Placement, EnvelopeSize and InBudget all branch on
    /// this null.
    /// </summary>
    public (CadVector3 Min, CadVector3 Max)? Envelope { get; internal set; }

    /// <summary>Envelope footprint (X, Y, height) in output millimetres; empty when the set draws no model.</summary>
    public IReadOnlyList<double> EnvelopeSize => Envelope is {} env
        ? [env.Max.X - env.Min.X, env.Max.Y - env.Min.Y, env.Max.Z - env.Min.Z]
        : [];

    /// <summary>
    /// The plate's envelope per axis against the daughter-tile budget its style names (X/Y, plate
    /// height for the lever family). Null when the set draws no model; the panel gauges the four
    /// checks it already runs, this names the whole set.
    /// </summary>
    public bool? InBudget => Envelope is not null
        ? EnvelopeSize.Select((v, i) => v <= Budget[i] + 1e-9).All(x => x)
        : null;

    /// <summary>The daughter-tile limits for this set's style, in the export's own units.</summary>
    public IReadOnlyList<double> Budget => PlantClipTemplateDefinition.StyleBudget(Style);

    /// <summary>
    /// Whether each variable block clears the daughter tile and the printed set fits the tile
    /// together, with the sizes and the windows that decide it. Null until the request carries a
    /// shape, which is when the plate is drawn; the panel states the same windows in words.
    /// </summary>
    public PlantClipPlateFit? Plate { get; internal set; }

    /// <summary>
    /// Without drawn geometry the summary falls back to a single no-geometry phrase and never
    /// reports status keys from a model that was not built.
    /// </summary>
    public string CheckSummary =>
        !Drawable
            ? PlantClipParameterResolver.Phrase("ck.noGeo")
            : Status.Line(PlantClipStatus.SummaryKeys);

    public bool Default90 { get; internal set; }

    /// <summary>What the strap block does and whether it passes, its source and any headnote.</summary>
    public PlantClipStrapState Strap { get; internal set; } = new(false, "unrec", null, "na");

    /// <summary>
    /// The process the two listed fits were read against. Defaults to the printer's own so a direct
    /// caller gets the production reading; the export passes the process the request named.
    /// </summary>
    public PlantClipDevice Device { get; internal set; } = PlantClipDevice.Default;

    /// <summary>The print-size fit a placed or printed member is measured against, in output millimeters.</summary>
    public IReadOnlyList<double> PrintSize(string role) => Member(role)?.PrintSize ?? [];
}
