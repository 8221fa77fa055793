using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Planter;

namespace TorviNia.Geometry.Templates.FlowerFrog;

public sealed class FlowerFrogMember
{
    public required string Role { get; init; }
    public required string Name { get; init; }
    public required PlanterSolid Solid { get; init; }
    public required string Fingerprint { get; init; }

    /// <summary>
    /// Print-space AABB extents from the SAME mesh that is exported (post print rotation)
    /// and reviewed in the preview — Promise C, “as reported ≠ as measured”. IReadOnlyList
    /// so JSON round-trip and assertions cannot mutate the record; values are the exact
    /// transform_mesh bounds (max−min), never computed from source dimensions.
    /// </summary>
    public required IReadOnlyList<double> Size { get; init; }

    /// <summary>Named 3MF orientation wired into the export command, e.g. identity / R_x(-90).</summary>
    public required string Pose { get; init; }

    /// <summary>Degrees of that command after angle normalisation (90 -> ±90, 180 -> ±180).</summary>
    public required double Rotation { get; init; }

    public required IReadOnlyList<double> PrintSize { get; init; }
    public double Volume => Solid.Volume;
}

/// <summary>The gate one model has passed: derived geometry plus the proto verdict.</summary>
public sealed class FlowerFrogModel
{
    public required string Style { get; init; }
    public IReadOnlyList<string> Members => FlowerFrogTemplateDefinition.Members(Style);

    // Conclusions leave the gate as A's single type only. Filters are views of Entries
    // (level), so Errors/Notes keep their old call sites with no engine change.
    public IEnumerable<FlowerFrogIssue> Errors => Entries.Where(i => i.Level == "error");
    /// <summary>
    /// Anything that is not "error" counts as a note, including warn and info, and also any
    /// unrecognised level.
    /// </summary>
    public IEnumerable<FlowerFrogIssue> Notes => Entries.Where(i => i.Level != "error");
    public List<FlowerFrogIssue> Entries { get; } = [];
    public IReadOnlyList<TemplateValidationIssue> Issues
    {
        get
        {
            var list = new List<TemplateValidationIssue>();
            // Only error entries become validation issues. An issue with no field is reported
            // against "p.D".
            list.AddRange(Errors.Select(i => new TemplateValidationIssue(i.Field ?? "p.D", i.Code, i.Message)));
            return list;
        }
    }
    public (IReadOnlyList<string> errors, IReadOnlyList<string> warns, IReadOnlyList<string> notes) ProtoCodes
    {
        get
        {
            // Entries with a level other than error, warn or info appear in none of the three code
            // lists.
            var errors = new List<string>(); errors.AddRange(Entries.Where(i => i.Level == "error").Select(i => i.Proto));
            var warns = new List<string>(); warns.AddRange(Entries.Where(i => i.Level == "warn").Select(i => i.Proto));
            var notes = new List<string>(); notes.AddRange(Entries.Where(i => i.Level == "info").Select(i => i.Proto));
            return (errors, warns, notes);
        }
    }
    public FlowerFrogStatus Status { get; } = new();
    public bool Drawable { get; internal set; }
    /// <summary>
    /// Valid needs both: a model with no error entries is still invalid until the gate marks it
    /// drawable.
    /// </summary>
    public bool IsValid => !Errors.Any() && Drawable;
    public bool GeometryFieldError { get; internal set; }
    public FlowerFrogPlate? Plate { get; internal set; }
    public FlowerFrogReferences? References { get; internal set; }
    public List<FlowerFrogHoleCheck> HoleChecks { get; } = [];
    public bool ZoneUnknown { get; internal set; }
    /// <summary>
    /// Roles are matched with ordinal comparison, so lookups are case-sensitive.
    /// </summary>
    public Dictionary<string, FlowerFrogMember> MemberParts { get; } =
        new(StringComparer.Ordinal);
    public FlowerFrogMember? Member(string role) => MemberParts.GetValueOrDefault(role);
    /// <summary>
    /// The "na" support and fit defaults stand for "not checked". The NaN in the fit default is a
    /// value not yet measured, not zero.
    /// </summary>
    public FlowerFrogSupport Support { get; internal set; } = new("na", "", 0, 0, 0, 0, 0, 0);
    public FlowerFrogFit Fit { get; internal set; } = new("na", "", double.NaN, 0, 0, "in", "ideal", null, "");
    public FlowerFrogStemCheck? Stem { get; internal set; } = new() { State = "na" };
    public FlowerFrogBody? Body { get; internal set; }
    public FlowerFrogPath? Path { get; internal set; }
    public FlowerFrogTestFixture Fixture { get; internal set; }
    public (CadVector3 Min, CadVector3 Max)? Envelope { get; internal set; }

    /// <summary>Envelope dims in the frog's own frame X(side–side) / Y(stem dir) / Z(height).</summary>
    public IReadOnlyList<double> EnvelopeSize =>
        Envelope is { } e ? [e.Max.X - e.Min.X, e.Max.Y - e.Min.Y, e.Max.Z - e.Min.Z] : [];

    public bool Default90 { get; internal set; }
    public IReadOnlyDictionary<string, FlowerFrogEvidence> Records { get; internal set; } =
        new Dictionary<string, FlowerFrogEvidence>();
    public IReadOnlyList<double> Budget =>
        FlowerFrogTemplateDefinition.StyleBudget(Style);
    public bool? DeviceFits { get; internal set; }
    public FlowerFrogDevice Device { get; internal set; } = FlowerFrogDevice.Default;

    public FlowerFrogRecordFacts Facts =>
        new(Member("body")?.Fingerprint, IsValid);

    /// <summary>
    /// The rigid transform behind “Bottom to print bed, centred X/Y” — exposed as DATA
    /// (§5a: no private print-only matrix). Field-for-field the FRAME's
    /// <c>frogFrame.placeOnBed()</c>: T(−cx,−cy,−minZ). Identity with no solid.
    /// </summary>
    public CadRigidPose Placement =>
        Envelope is { } e
            ? CadRigidPose.Identity with
            {
                Origin = new CadVector3(
                    -(e.Min.X + e.Max.X) / 2, -(e.Min.Y + e.Max.Y) / 2, -e.Min.Z),
            }
            : CadRigidPose.Identity;

    /// <summary>
    /// §H · placement of body and stem at one record-timeline progress — ANCHOR LINEAR
    /// EVALUATION only, no random construction between main events (§I). Stored
    /// progress is a ceiling (§77), so the mechanism only knows the band below it.
    /// </summary>
    public FlowerFrogPathPose PathPose(double progress)
    {
        // Progress is clamped to 0–100, so out-of-range input poses at an end of the timeline
        // instead of failing. For example, 130 evaluates as 100 and -5 as 0.
        var p = Math.Clamp(progress, 0, 100);
        // With no recorded path, the result is an empty "na" pose that still carries the clamped
        // progress.
        if (Path is not { } path)
            return new FlowerFrogPathPose(p, 0, null, "", 0, "na", [], []);
        var at = FlowerFrogPaths.EvaluateAt(path, p);
        var segment = FlowerFrogPaths.SegmentAt(p);
        // Sequence entries are tuples whose third item is the segment name, and SegmentAt is
        // relied on to return an index within Sequence.
        var name = FlowerFrogPaths.Sequence[segment].Item3;
        return new FlowerFrogPathPose(p, at.Plate, at.Stem, name, segment, at.State, at.Kinds, at.Refs);
    }

    /// <summary>§I · Path button view: gate placement plus the observed checkpoints.</summary>
    public FlowerFrogPathView PathView => FlowerFrogPaths.View(this);

    /// <summary>print-space AABB extents of one part — the exported mesh's measure (Promise C).</summary>
    public IReadOnlyList<double> PrintSize(string role) => Member(role)?.PrintSize ?? [];

    /// <summary>
    /// Without drawable geometry the summary is a fixed phrase rather than the status keys.
    /// </summary>
    public string CheckSummary => Drawable
        ? Status.Line(FlowerFrogStatus.SummaryKeys)
        : FlowerFrogParameterResolver.Phrase("ck.noGeo");
}

/// <summary>
/// A3 · descriptive identity of the exact geometry test condition. §H3's preview fires
/// exactly three acts — reload, last-path apply, seek — on selection, playback-tick and
/// nothing; a timeline state is a function of selection + playback alone, so this is the
/// COMPLETE invalidation key for that condition. The replay scrubber and scope are
/// view-only switches and deliberately never key a geometry test.
///
/// F3 · one predicate that decides "usable for a future device test". Drawable is not the
/// whole of it (§6.6): planner incomplete and 3-D print only registered ARE logic
/// conclusions. What it adds beats Drawable ALONE: §H lets seek advance a test-only
/// session to 61.5 before any device is connected, and apply is refused without a device
/// (§F) — a preview reaching Plan 5 must not itself unlock a physical test ("确认器能解释
/// 看到的数字" excludes the STATUS, not the number).
/// </summary>
public sealed class FlowerFrogTestFixture
{
    /// <summary>
    /// AsyncLocal flows along the async execution context, so a fixture set by Use is seen by
    /// awaited continuations of that session and is not shared with parallel sessions.
    /// </summary>
    static readonly AsyncLocal<FlowerFrogTestFixture?> Slot = new();

    /// <summary>
    /// The fixture in effect for gates running on this thread. Path facts (archived
    /// stance, key-nodes, print body) are derived per gate session, so this is the
    /// session's own fixture reaching a deep derivation without a parameter per call —
    /// Promise B keeps a render-query cache independently addressable, and a parameter
    /// here would have to thread through that whole chain to prove nothing.
    /// </summary>
    public static FlowerFrogTestFixture Current => Slot.Value!;

    public double RingGap { get; init; }
    public double DetachRing { get; init; }
    public bool Invert { get; init; }
    public string Note { get; init; } = "";
    /// <summary>
    /// Round-trip "R" formatting with the invariant culture keeps the key identical across locales
    /// and distinguishes doubles that differ only in the last digits. Note goes last and unescaped,
    /// so a note containing "/" can make two fixtures produce the same key.
    /// </summary>
    public string Key =>
        $"{RingGap.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}/"
        + $"{DetachRing.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}/"
        + $"{Invert}/{Note}";

    /// <summary>Swap <see cref="Current"/> for the duration of a gate session only.</summary>
    public static IDisposable Use(FlowerFrogTestFixture fixture)
    {
        // The previous value is captured before the swap so disposing restores it. Nested Use
        // calls therefore unwind correctly only when disposed in reverse order.
        var before = Slot.Value;
        Slot.Value = fixture;
        return new Scope(() => Slot.Value = before);
    }

    sealed class Scope(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}
