/*
 * Evaluates a plant-clip template: from a dictionary of parameter values it builds one
 * PlantClipModel holding the shape, member solids, reference fit checks, closure state, strap
 * loops, evidence records, plate fit and an ordered list of issues. Evaluate validates inputs
 * first, builds the shape only when no blocking error has been raised, then runs the plant, stake,
 * closure, strap and path checks, each of which appends issues through a Ctx that writes into the
 * model's Entries. EvaluateCached memoizes finished models in one process-wide dictionary keyed by
 * inputs, device, raw text, the ambient test fixture and the geometry-rule epoch. A test hook
 * keeps an async-local delay that slows cache misses. The public gap helpers return signed
 * clearances, where a negative value means the reference body penetrates material.
 */
using System.Globalization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PlantClip;

/// <summary>
/// Static; its only shared state is the Cache and SlowEvaluation fields. All per-evaluation state
/// lives in the model and in the Ctx created inside Evaluate.
/// </summary>
public static class PlantClipEvaluator
{
    /// <summary>
    /// Tolerance in model units for limit comparisons: a value within E of a limit counts as
    /// reaching it. For example, W = 9.99999995 against B = 10 trips the band-over error because
    /// 9.99999995 &gt;= 10 - 1e-7.
    /// </summary>
    private const double E = 1e-7;

    /// <summary>
    /// Shared by every thread and async flow, with ordinal key comparison. It stores the finished
    /// model objects themselves, so every hit on the same key returns the same instance, and a
    /// change a caller makes to that model is seen by later hits.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, PlantClipModel>
        Cache = new(StringComparer.Ordinal);

    /// <summary>
    /// Sets the async-local delay and returns a scope that puts back the previous value when
    /// disposed. Because the value is AsyncLocal, only the current flow and flows started from it
    /// see the delay; other concurrent evaluations run at normal speed.
    /// </summary>
    public static IDisposable SlowEvaluationForTests(
        TimeSpan delay)
    {
        // The prior value is captured so nested scopes unwind correctly: outer sets 1 s, inner
        // sets 2 s, disposing the inner scope restores 1 s, disposing the outer restores null.
        var before = SlowEvaluation.Value;
        SlowEvaluation.Value = delay;
        return new Scope(() => SlowEvaluation.Value = before);
    }

    /// <summary>
    /// Runs its action on each Dispose call with no guard, so disposing one scope twice restores
    /// the captured value twice.
    /// </summary>
    private sealed class Scope(Action action)
        : IDisposable
    {
        public void Dispose()
        {
            action();
        }
    }

    /// <summary>
    /// Null means no delay. Only cache misses in EvaluateCached read it; Evaluate called directly
    /// is never slowed.
    /// </summary>
    private static readonly AsyncLocal<TimeSpan?>
        SlowEvaluation = new();

    /// <summary>
    /// Lookup first; on a miss, optional test delay, a full Evaluate, then store. The token is
    /// passed only to Evaluate, so a cancelled evaluation throws before the store and leaves
    /// nothing cached, while a hit returns without looking at the token at all.
    /// </summary>
    public static PlantClipModel EvaluateCached(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PlantClipDevice? device = default,
        IReadOnlyDictionary<string, string>? raw = default,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        var key =
            CacheKey(values, device, raw);
        // A hit skips the delay and evaluation entirely.
        if (Cache.TryGetValue(key,
                out var model))
            return model;
        // The sleep sits after the failed lookup and before evaluation, so two callers with the
        // same key can both miss and both evaluate; the later store simply replaces the earlier
        // one.
        var delay = SlowEvaluation.Value;
        if (delay is { } wait)
            Thread.Sleep(wait);
        model = Evaluate(values,
            device, raw, token);
        // Crude size bound: the whole cache is dropped rather than evicting single entries. Trace:
        // at 64 entries the check fails and the add makes 65; the next miss sees 65 > 64, clears,
        // and the add leaves 1.
        if (Cache.Count > 64)
            Cache.Clear();
        Cache[key] = model;
        return model;
    }

    /// <summary>
    /// Probe that never evaluates and returns null on a miss. It builds the same key as
    /// EvaluateCached, so a changed fixture NoStop or geometry epoch makes older entries
    /// unreachable here too.
    /// </summary>
    public static PlantClipModel? TryCached(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PlantClipDevice? device = default,
        IReadOnlyDictionary<string, string>? raw = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        return Cache.TryGetValue(CacheKey(values,
            device, raw), out var m) ? m : null;
    }

    /// <summary>
    /// Joins five parts with "|": the resolver's input key, the device key (Default when null), the
    /// raw pairs, the fixture NoStop and the geometry epoch. Raw pairs are sorted ordinally so
    /// insertion order does not matter: {b=2, a=1} gives "a=1,b=2". A null raw and an empty raw
    /// both give an empty part and therefore share a key.
    /// </summary>
    private static string CacheKey(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PlantClipDevice? device,
        IReadOnlyDictionary<string,
            string>? raw)
    {
        // Read when the key is built; Evaluate reads PlantClipTestFixture.Current again when it
        // builds the model, so key and model match only while the ambient fixture stays the same
        // between the two reads.
        var fixture =
            PlantClipTestFixture.Current;
        // A null fixture makes the null-conditional yield null, which string concatenation turns
        // into an empty part. "R" with the invariant culture gives a round-trippable text that
        // does not depend on the thread's decimal separator.
        return PlantClipParameterResolver
                   .InputKey(values)
               + "|" + (device ?? PlantClipDevice.Default).Key
               + "|" + (raw is null
                   ? ""
                   : string.Join(",",
                       raw.OrderBy(
                               p => p.Key,
                               StringComparer
                                   .Ordinal)
                           .Select(
                               p => p.Key + "="
                                   + p.Value)))
               + "|" + fixture?.NoStop.ToString(
                   "R",
                   CultureInfo
                       .InvariantCulture)
               + "|" +
               PlantClipGeometryRules.Epoch;
    }

    /// <summary>
    /// Order matters because later steps read what earlier ones wrote: template check,
    /// geometry-rule check, field and raw errors, dormant note, references, effective dimensions,
    /// shape and member solids, mesh checks, envelope and size limit, plant and stake fits,
    /// closure, loops, strap, path, evidence records, plate fit, status. The two early returns give
    /// a model holding only Style, Device, Fixture and one error entry.
    /// </summary>
    public static PlantClipModel Evaluate(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PlantClipDevice? device = default,
        IReadOnlyDictionary<string, string>? raw = default,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Falls back to "S01" when "style" is missing, is not an enum value, or is not in Styles.
        // A text value "S02" therefore still yields S01, because only TemplateEnumValue is
        // accepted.
        var style = values.TryGetValue("style",
                       out var raw0) &&
                   raw0 is TemplateEnumValue se &&
                   PlantClipTemplateDefinition
                       .Styles.Contains(
                           se.Value)
            ? se.Value
            : "S01";
        var model = new PlantClipModel
        {
            Style = style,
            Device = device ??
                     PlantClipDevice
                         .Default,
            Fixture = PlantClipTestFixture
                .Current
        };
        // Every c.Add appends to model.Entries in call order, so the order of the checks below
        // fixes the order of the issues.
        var c = new Ctx(model);
        // Fails when any defined parameter is missing or has the wrong value kind; extra keys in
        // values are ignored.
        if (!IsPlantClip(values))
        {
            c.Add("error", "tplUnknown",
                PlantClipParameterResolver
                    .Phrase(
                        "C-PCL-TPL-UNKNOWN"),
                tab: "shape", group: "main");
            return model;
        }

        // Read once; the same rule value is applied to each member mesh through Variant further
        // down.
        var geoRule =
            PlantClipGeometryRules.Current;
        if (!PlantClipGeometryRules.IsKnown(
                geoRule))
        {
            c.Add("error", "geoRule",
                PlantClipParameterResolver
                    .Phrase("C-PCL-GEO-RULE",
                        geoRule),
                tab: "shape", group: "main");
            return model;
        }

        // The mode picks the dependency tag for each field error and is handed to the shape build.
        var mode = PlantClipParameterResolver
            .Mode(values);
        var errs = PlantClipParameterResolver
            .FieldErrors(values);
        // Raw text turns into a "not a number" error only for a key that is a number field, is
        // active in the current mode, and has no error yet. Raw text for an inactive field adds
        // nothing, and a field already out of range keeps its range message. ActiveKeys is
        // recomputed for each raw entry.
        if (raw is not null)
            foreach (var (k, _) in raw)
                if (PlantClipTemplateDefinition
                        .IsNumber(k)
                    && PlantClipParameterResolver
                        .ActiveKeys(values)
                        .Contains(k)
                    && errs.All(x
                        => x.Key != k))
                    errs.Add((k,
                        PlantClipParameterResolver
                            .Phrase(
                                "field.nan")));
        // Each field error becomes one range error placed on that field's tab and group and tagged
        // with the field's dependency in the current mode.
        foreach (var (key, msg) in errs)
        {
            var (tabE, grpE) =
                PlantClipParameterResolver
                    .PlaceOf(key);
            c.Add("error", "range",
                PlantClipParameterResolver
                    .Phrase("C-PCL-RANGE",
                        PlantClipParameterResolver
                            .Label(key), msg),
                field: key, tab: tabE,
                group: grpE,
                dep: PlantClipTemplateDefinition
                    .FieldDependency(
                        key, mode));
        }

        // All dormant fields are reported in one info entry, anchored on the first field's place,
        // with labels joined by "、".
        var dormant = PlantClipParameterResolver
            .DormantErrors(values);
        if (dormant.Count > 0)
        {
            var (tabD, grpD) =
                PlantClipParameterResolver
                    .PlaceOf(dormant[0]);
            c.Add("info", "dormant",
                PlantClipParameterResolver
                    .Phrase("N-PCL-DORMANT",
                        string.Join("、",
                            dormant.Select(
                                PlantClipParameterResolver
                                    .Label))),
                field: dormant[0],
                tab: tabD, group: grpD,
                dormant: true);
        }

        // Keys that carry a field error. The set goes to the references, suppresses duplicate
        // range errors below, and is handed to the status builder at the end.
        var bad = errs
            .Select(x => x.Key)
            .ToHashSet(StringComparer.Ordinal);
        // True when any erroneous field has the "geo" dependency in this mode. That alone stops
        // the shape build, and then the geoWait note is added instead of geometry.
        var geoHit = bad.Any(k =>
            PlantClipTemplateDefinition
                .FieldDependency(k, mode) ==
            "geo");
        // The fixture note appears only when a fixture is present with NoStop above zero; a null
        // fixture or NoStop of zero or less adds nothing.
        var fixtureModel = model.Fixture;
        if (fixtureModel is
            {
                NoStop: > 0
            })
            c.Add("info", "fixture",
                PlantClipParameterResolver
                    .Phrase("N-PCL-FIXTURE",
                        PlantClipParameterResolver
                            .Phrase(
                                "fx.noStop",
                                PlantClipParameterResolver
                                    .R(fixtureModel
                                        .NoStop, 2))),
                tab: "check",
                group: "status",
                fixture: true);
        // References are built from values, the bad set and raw, and stored on the model before
        // any fit check reads them.
        var refs =
            PlantClipReferences.From(
                values, bad, raw);
        model.References = refs;
        var pl = refs.Plant;
        var sk = refs.Stake;
        var st = refs.Strap;
        // The plant and stake z-range errors are raised only for a reference that is in use.
        if (pl is { Use: true, ZBad: true })
            c.Add("error", "plantRange",
                PlantClipParameterResolver
                    .Phrase("C-PCL-PLANT-RANGE"),
                field: "r.z1", tab: "mount",
                group: "plant", dep: "plant");
        if (sk is { Use: true, ZBad: true })
            c.Add("error", "stakeRange",
                PlantClipParameterResolver
                    .Phrase("C-PCL-STAKE-RANGE"),
                field: "k.z1", tab: "mount",
                group: "stake", dep: "stake");
        // The node range error is held back when r.Dn, r.zn0 or r.zn1 already has a field error,
        // so the same input is not reported twice.
        if (pl is
            {
                Use: true,
                SpecMode: "known",
                SpecBad: true
            } &&
            !bad.Any(k =>
                k is "r.Dn" or "r.zn0"
                    or "r.zn1"))
            c.Add("error", "nodeRange",
                PlantClipParameterResolver
                    .Phrase("C-PCL-NODE-RANGE"),
                field: "r.zn1", tab: "mount",
                group: "plant", dep: "plant");
        var ob = refs.Obstacle;
        // Likewise the obstacle range error is held back when any field beginning with "ob."
        // already has an error.
        if (ob is { Use: true, Bad: true }
            && !bad.Any(k =>
                k.StartsWith("ob.",
                    StringComparison.Ordinal)))
            c.Add("error", "obRange",
                PlantClipParameterResolver
                    .Phrase("C-PCL-OB-RANGE"),
                field: "ob.x1", tab: "mount",
                group: "obst", dep: "obst");
        // Effective dimensions hold the mode and the cavity and stake diameters Dc and Dp, which
        // in derived modes may be null, with the reasons kept in Why.
        var effective =
            PlantClipParameterResolver
                .EffectiveDims(values);
        model.Effective = effective;
        // Blocking flag: it starts as geoHit, becomes true on a derive error, and may be set by
        // StructureChecks. While true, no member solids are built.
        var derive1 = geoHit;
        // Only the derived modes are tested for missing Dc or Dp; in "direct" mode the values are
        // taken as given by the build below.
        if (effective.Mode != "direct" &&
            (effective.Dc is null
             || effective.Dp is null))
        {
            c.Add("error", "derive",
                PlantClipParameterResolver
                    .Phrase("C-PCL-DERIVE",
                        PlantClipParameterResolver
                            .ModeName(effective
                                .Mode),
                        string.Join("、",
                            effective.Why)),
                field: "m.src",
                tab: "shape",
                group: "main",
                dep: "geo");
            derive1 = true;
        }

        // Stays null when the build is blocked; later steps test m for null to skip plant, stake,
        // closure and strap checks and to leave Loops empty.
        PlantClipShape? m = null;
        if (!derive1)
        {
            // Cancellation is checked before the shape build, before each member solid and again
            // before the path step; it throws OperationCanceledException out of Evaluate.
            token.ThrowIfCancellationRequested();
            // The build receives a number lookup closure over values, the window flag "s.win" and
            // the fixture, plus both diameters, which are non-null here because the derive check
            // above passed.
            m = PlantClipShape.Build(style,
                mode, effective.Dc!.Value,
                effective.Dp!.Value,
                k => PlantClipParameterResolver.N(values, k),
                PlantClipParameterResolver.B(values, "s.win"),
                model.Fixture);
            model.Shape = m;
            // StructureChecks only ever sets its flag to true and never clears it. Since derive1
            // is false inside this branch, derive2 starts false and ends true exactly when a
            // blocking structure error was added.
            var derive2 = derive1;
            StructureChecks(c, m, ref derive2);
            derive1 = derive2;
            // Warnings from StructureChecks do not block; only its errors that set the flag stop
            // the member solids.
            if (!derive1)
                foreach (var role in m.Members)
                {
                    token.ThrowIfCancellationRequested();
                    // Each layer of the role becomes a prism named "role.zone" spanning Z0 to Z1
                    // over the role's region for that zone, and the prisms are merged into one
                    // solid with the token passed through.
                    var body =
                        Planter.PlanterSolid.Build(m
                            .Layers(role)
                            .Select(l
                                => Planter
                                    .PlanterLayer
                                    .Prism(
                                        role + "."
                                             + l.Zone,
                                        l.Zone,
                                        l.Z0, l.Z1,
                                        m.RegionOf(
                                            role,
                                            l.Zone)))
                            .ToList(), token);
                    // The geometry rule variant is applied to the mesh only. Fingerprint, Size and
                    // PrintSize come from this varied mesh, while Solid and its Bounds, used for
                    // the envelope below, come from the unvaried body.
                    var mesh =
                        PlantClipGeometryRules
                            .Variant(geoRule,
                                role,
                                body.Mesh);
                    var pose = PlantClipParameterResolver.E(values, PlantClipTemplateDefinition.PoseParameter(role));
                    var (localMin, localMax) =
                        Planter.PlanterGeometry.Bounds(mesh);
                    // Axis-aligned extents of the varied mesh: min (0, -5, 0) and max (20, 5, 8)
                    // give [20, 10, 8].
                    var localSize = new[]
                    {
                        localMax.X - localMin.X,
                        localMax.Y - localMin.Y,
                        localMax.Z - localMin.Z
                    };
                    // Keyed by role, so building the same role twice would keep only the last
                    // part.
                    model.MemberParts[role] = new PlantClipMember
                    {
                        Role = role,
                        Name = PlantClipTemplateDefinition.RoleName(role, style),
                        Solid = body,
                        Fingerprint = Planter.PlanterGeometry.LocalFingerprint(mesh),
                        Size = localSize,
                        Pose = pose,
                        PrintSize = Planter.PlanterGeometry.RotatedSize(mesh, PlantClipTemplateDefinition.PoseFrame(pose))
                    };
                }
        }
        else if (geoHit)
        {
            // Added only when the block came from a geometry-dependent field error; a block from
            // the derive error alone already has its own error entry and gets no wait note.
            c.Add("info", "geoWait",
                PlantClipParameterResolver
                    .Phrase("N-PCL-GEO-WAIT"),
                tab: "shape",
                group: "main");
        }

        // True only when every member role has a built part. A blocked build leaves MemberParts
        // empty, so Drawable is false unless the member list itself is empty, in which case All
        // returns true.
        model.Drawable =
            model.Members.All(r
                => model.MemberParts.ContainsKey(r));
        // Mesh checks per built member: open edges take precedence over the general invalid check,
        // while the component count is reported on its own.
        foreach (var role in model.Members)
        {
            var p = model.Member(role);
            if (p is null)
                continue;
            var roleName = PlantClipTemplateDefinition
                .RoleName(role, style);
            if (p.Solid.OpenEdges > 0)
                c.Add("error", "meshOpen",
                    PlantClipParameterResolver
                        .Phrase(
                            "C-PCL-MESH-OPEN",
                            roleName,
                            p.Solid.OpenEdges),
                    tab: "shape", group: "main");
            else if (!p.Solid.Valid)
                c.Add("error", "meshInvalid",
                    PlantClipParameterResolver
                        .Phrase(
                            "C-PCL-MESH-INVALID",
                            roleName,
                            MeshProblems(p
                                .Solid)),
                    tab: "shape", group: "main");
            if (p.Solid.Components > 1)
                c.Add("error",
                    "disconnected",
                    PlantClipParameterResolver
                        .Phrase(
                            "C-PCL-DISCONNECTED",
                            roleName,
                            p.Solid.Components),
                    tab: "shape", group: "main");
        }

        if (model.Drawable)
        {
            // Envelope is the minimum of the minima and maximum of the maxima over every member's
            // solid bounds: members spanning X 0 to 20 and X 25 to 40 give an envelope of 0 to 40
            // in X.
            var bounds = model
                .Members.Select(
                    r => model.Member(r)!
                        .Solid.Bounds)
                .ToList();
            model.Envelope = (new CadVector3(
                    bounds.Min(b => b.Min.X),
                    bounds.Min(b => b.Min.Y),
                    bounds.Min(b => b.Min.Z)),
                new CadVector3(
                    bounds.Max(b => b.Max.X),
                    bounds.Max(b => b.Max.Y),
                    bounds.Max(b => b.Max.Z)));
            // Members whose local size exceeds 90 on any axis; the tiny margin lets a size of
            // exactly 90.0 pass while 90.000000002 counts as over.
            var over90 = model.Members
                .Where(r => model.Member(
                        r)!.Size.Any(v
                            => v
                               > 90.000_000_001))
                .ToList();
            // The assembly envelope is tested only when there is more than one member; a single
            // member is covered by the per-member check.
            var asmOver = model.Members.Count
                          > 1
                          && model
                              .EnvelopeSize
                              .Any(v
                                  => v
                                     > 90.000_000_001);
            // The 90 default holds only when no member and no assembly envelope is over the limit;
            // otherwise each reason is listed in one info entry joined by "；".
            model.Default90 = over90.Count == 0
                              && !asmOver;
            if (!model.Default90)
            {
                var whys = over90.Select(
                        r
                            => PlantClipParameterResolver
                                .Phrase(
                                    "def.member",
                                    PlantClipTemplateDefinition
                                        .RoleName(r,
                                            style),
                                    PlantClipParameterResolver
                                        .Size(model
                                            .Member(
                                                r)!
                                            .Size)))
                    .ToList();
                if (asmOver)
                    whys.Add(
                        PlantClipParameterResolver
                            .Phrase("def.asm",
                                PlantClipParameterResolver
                                    .Size(
                                        model
                                            .EnvelopeSize)));
                c.Add("info", "def90",
                    PlantClipParameterResolver
                        .Phrase("N-PCL-DEF90",
                            string.Join("；",
                                whys)),
                    tab: "check",
                    group: "out");
            }
        }

        token.ThrowIfCancellationRequested();
        // Plant and stake fit checks need a built shape; without it model.Plant and model.Stake
        // are left as they were.
        if (m is not null)
            PlantChecks(c, m, refs, effective.Mode);
        if (m is not null)
            StakeChecks(c, m, refs,
                effective.Mode);
        // Closure checks run only on a drawable shape outside style S03. Otherwise a placeholder
        // closure is stored with state "na", no contacts and a NaN distance, whose first flag is
        // true exactly when the style is S03.
        if (model.Drawable && m is not null
                           && style != "S03")
            ClosureChecks(c, m);
        else model.Closure =
            new PlantClipClosure(style == "S03", "na", 0, [], false, null, double.NaN,
                0);
        // Loops must be set here because StrapChecks reads model.Loops; without a shape the list
        // is empty.
        model.Loops =
            m is null
                ? []
                : PlantClipLoops.Build(m, refs);
        if (m is not null)
            StrapChecks(c, m, refs, style);
        token.ThrowIfCancellationRequested();
        // The callback turns the path step's positional tuple into named Add arguments and carries
        // the path key, so path issues land in the same Entries list in order.
        if (model.Drawable && m is not null)
            model.Path = PlantClipPaths.Run(
                m, refs, style,
                (lvl, proto, msg, fld, tab,
                        grp, key) =>
                    c.Add(lvl, proto, msg,
                        pathKey: key,
                        field: fld,
                        group: grp,
                        tab: tab));
        // One evidence record per kind, computed from values, the facts gathered on the model, and
        // raw.
        var records = new Dictionary<string,
                PlantClipEvidence>(
                StringComparer.Ordinal);
        foreach (var k in PlantClipTemplateDefinition
                     .EvidenceKinds)
            records[k] =
                PlantClipParameterResolver
                    .RecordState(values,
                        model.Facts, k,
                        raw);
        model.Records = records;
        // Four fixed kinds with their levels: "ck" and "pr" report as info, "as" and "ev" as warn.
        // The records dictionary is indexed directly, so each of these kinds must be among
        // EvidenceKinds. A record in any state other than stale or incomplete adds nothing.
        foreach (var (kind, lvl) in
                 new[]
                 {
                     ("ck", "info"),
                     ("pr", "info"),
                     ("as", "warn"),
                     ("ev", "warn")
                 })
        {
            var rec = records[kind];
            if (rec.State == "stale")
            {
                // The code is derived from level and proto, so "asStale" yields a warn code and
                // "ckStale" an info code.
                c.Add(lvl, kind + "Stale",
                    PlantClipParameterResolver
                        .Phrase(
                            PlantClipText.Code(lvl,
                                kind
                                + "Stale"),
                            PlantClipParameterResolver
                                .RecordWhy(rec)),
                    tab: "check",
                    group: "rec");
            }
            else if (rec.State == "incomplete")
            {
                c.Add(lvl, kind + "Incomplete",
                    PlantClipParameterResolver
                        .Phrase(
                            PlantClipText.Code(lvl,
                                kind
                                + "Incomplete"),
                            PlantClipParameterResolver
                                .RecordWhy(rec)),
                    tab: "check",
                    group: "rec");
            }
        }

        // Added to every model that gets past the two early returns, whatever the other results.
        c.Add("info", "realUnverified",
            PlantClipParameterResolver
                .Phrase(
                    "N-PCL-REAL-UNVERIFIED"),
            tab: "check",
            group: "rec");
        // Plate fit needs every member's print size, so it runs only when the model is drawable.
        if (model.Drawable)
        {
            model.Plate = PlateFit(
                model, model.Device);
        }

        // Runs last so it sees every entry added above together with the bad field set.
        PlantClipStatusBuilder.Build(
            model, bad);
        return model;
    }

    /// <summary>
    /// Precondition check for Evaluate: every parameter in the template definition must be present
    /// with a value of the matching kind.
    /// </summary>
    public static bool IsPlantClip(
        IReadOnlyDictionary<string, TemplateParameterValue>
            values)
    {
        foreach (var d in
                 PlantClipTemplateDefinition
                     .Definition
                     .Parameters)
        {
            if (!values.TryGetValue(d.Id,
                    out var v))
                return false;
            // Kinds outside the four listed accept any value.
            var ok = d.Kind switch
            {
                TemplateParameterKind.Number =>
                    v is TemplateNumberValue,
                TemplateParameterKind.Enum =>
                    v is TemplateEnumValue,
                TemplateParameterKind.Boolean =>
                    v is
                        TemplateBooleanValue,
                TemplateParameterKind.Text =>
                    v is TemplateTextValue,
                _ => true
            };
            if (!ok)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Thin wrapper that turns check results into PlantClipIssue entries on its model; all checks
    /// share one instance per evaluation.
    /// </summary>
    private sealed class Ctx(
        PlantClipModel model)
    {
        public readonly PlantClipModel Model =
            model;

        /// <summary>
        /// The issue code comes from PlantClipText.Code(level, proto), so the same proto at two
        /// levels yields two codes. Optional arguments default to empty tab, group and dependency
        /// and no field.
        /// </summary>
        public void Add(string level,
            string proto,
            string message,
            string? field = null,
            string tab = "", string group = "",
            string dep = "",
            string? pathKey = null,
            bool dormant = false,
            bool fixture = false) =>
            Model.Entries.Add(new PlantClipIssue
            (level, proto,
                PlantClipText.Code(level,
                    proto),
                message, field, tab, group,
                dep, pathKey,
                dormant, fixture));

        /// <summary>
        /// Has and Of match the level exactly and any one of the given protos, in entry order.
        /// </summary>
        public bool Has(string level,
                params string[] protos) =>
            Model.Entries.Any(i =>
                i.Level == level
                && protos.Contains(i.Proto));

        public IEnumerable<PlantClipIssue>
            Of(string level,
                params string[] protos) =>
            Model.Entries.Where(i =>
                i.Level == level
                && protos.Contains(i.Proto));
    }

    /// <summary>
    /// Returns at most three distinct reason phrases joined by "；": duplicate edges first, then
    /// non-positive volume, then up to three problem tags mapped to a phrase key. Example:
    /// duplicates, zero volume and problems [self, touch, other] give dup, neg, hole, hole,
    /// triangulate; Distinct leaves four and Take keeps dup, neg, hole.
    /// </summary>
    private static string MeshProblems(
        Planter.PlanterSolid solid)
    {
        List<string> out1 = [];
        if (solid.DuplicateEdges > 0)
            out1.Add(
                PlantClipParameterResolver
                    .Phrase("mesh.dup",
                        solid.DuplicateEdges));
        if (solid.Volume <= 0)
            out1.Add(PlantClipParameterResolver
                .Phrase("mesh.neg"));
        foreach (var p in solid.Problems
                     .Take(3))
            out1.Add(PlantClipParameterResolver
                .Phrase(p switch
                {
                    "mesh.self" or "mesh.touch"
                        => "mesh.hole",
                    "mesh.cross" => "mesh.cross",
                    _ => "mesh.triangulate"
                }));
        return string.Join("；",
            out1.Distinct().Take(3));
    }

    /// <summary>
    /// Checks the built shape's proportions. Errors set blk to true and so stop member solids;
    /// warnings and info notes never touch blk, and blk is never cleared here.
    /// </summary>
    private static void StructureChecks(
        Ctx c, PlantClipShape m,
        ref bool blk)
    {
        var rc = m.Rc;
        // Written as negated comparisons so NaN diameters also fail: NaN >= 2 is false, so the
        // error is raised. The reported field is "c.Dc" in direct mode and "c.gs" otherwise.
        if (!(m.Dc >= 2) || !(m.Dp >= 1))
        {
            c.Add("error", "cavSmall",
                PlantClipParameterResolver
                    .Phrase("C-PCL-CAV-SMALL",
                        PlantClipParameterResolver
                            .R(m.Dc, 3),
                        PlantClipParameterResolver
                            .R(m.Dp, 3)),
                field: m.Mode == "direct"
                    ? "c.Dc"
                    : "c.gs",
                tab: "shape", group: "main");
            blk = true;
        }

        // The band width W must stay clearly below B: W within E of B already counts as over.
        if (m.W >= m.B - E)
        {
            c.Add("error", "bandOver",
                PlantClipParameterResolver
                    .Phrase("C-PCL-BAND-OVER",
                        PlantClipParameterResolver
                            .R(m.W, 3),
                        PlantClipParameterResolver
                            .R(m.B, 3)),
                field: "s.W", tab: "shape",
                group: "slot");
            blk = true;
        }
        else if (!(m.Style == "S02")
                 && m.ZA < m.Res!.Value - E)
        {
            // Reached only when the band is not over. For styles other than S02 the thickness ZA
            // is compared with the resolution Res, which must be present for these styles.
            c.Add("warn", "zResThin",
                PlantClipParameterResolver
                    .Phrase("N-PCL-Z-RES-THIN",
                        PlantClipParameterResolver
                            .R(m.ZA, 3),
                        PlantClipParameterResolver
                            .R(m.Res!
                                .Value, 3)),
                field: "s.W", tab: "shape",
                group: "slot");
        }
        else if (m.Style == "S02" && m.Window
                 && m.ZA < 1.2)
        {
            // For S02 with the window on, a fixed 1.2 limit replaces Res.
            c.Add("warn", "zResThin",
                PlantClipParameterResolver
                    .Phrase("N-PCL-Z-RES-THIN.2",
                        PlantClipParameterResolver
                            .R(m.ZA, 3),
                        PlantClipParameterResolver
                            .R(1.2, 1)),
                field: "s.W", tab: "shape",
                group: "slot");
        }

        // Wall thickness is tested only when the shape has one.
        if (m.T is { } tw && tw < 1.2)
            c.Add("warn", "wallThin",
                PlantClipParameterResolver
                    .Phrase("N-PCL-WALL-THIN",
                        PlantClipParameterResolver
                            .R(tw, 3),
                        PlantClipParameterResolver
                            .R(1.2, 1)),
                field: "c.t", tab: "shape",
                group: "main");
        // Rib check applies only when K > 0: the error is raised if the rib depth or half its
        // width reaches rc. Example rc = 5, K = 3, Kw = 10: Kw / 2 = 5 >= 5 - 1e-7, so ribBig
        // blocks.
        if (m.K > 0
            && (m.K >= rc - E
                || m.Kw / 2 >= rc - E))
        {
            c.Add("error", "ribBig",
                PlantClipParameterResolver
                    .Phrase("C-PCL-RIB-BIG",
                        PlantClipParameterResolver
                            .R(m.K, 3),
                        PlantClipParameterResolver
                            .R(m.Kw, 3),
                        PlantClipParameterResolver
                            .R(rc, 3)),
                field: "c.k", tab: "shape",
                group: "close");
            blk = true;
        }

        // Ear checks apply to S01 only: ear height must stay below rc and the ear end Xe must lie
        // beyond the outer radius Ro by more than E.
        if (m.Style == "S01")
        {
            if (m.Hh >= rc - E)
            {
                c.Add("error", "earTall",
                    PlantClipParameterResolver
                        .Phrase("C-PCL-EAR-TALL",
                            PlantClipParameterResolver
                                .R(m.Hh, 3),
                            PlantClipParameterResolver
                                .R(rc, 3)),
                    field: "c.eh",
                    tab: "shape", group: "body");
                blk = true;
            }

            if (m.Xe <= m.Ro!.Value + E)
            {
                c.Add("error", "earShort",
                    PlantClipParameterResolver
                        .Phrase("C-PCL-EAR-SHORT",
                            PlantClipParameterResolver
                                .R(m.Xe, 3),
                            PlantClipParameterResolver
                                .R(m.Ro!
                                    .Value, 3)),
                    field: "c.P",
                    tab: "shape", group: "main");
                blk = true;
            }
        }

        // For S03 the seat height Hs must exceed both the cavity radius rc and the stake radius Rp
        // by more than E.
        if (m.Style == "S03"
            && (m.Hs <= rc + E
                || m.Hs <= m.Rp + E))
        {
            c.Add("error", "seatThin",
                PlantClipParameterResolver
                    .Phrase("C-PCL-SEAT-THIN",
                        PlantClipParameterResolver
                            .R(m.Hs, 3),
                        PlantClipParameterResolver
                            .R(rc, 3),
                        PlantClipParameterResolver
                            .R(m.Rp, 3)),
                field: "c.hs", tab: "shape",
                group: "body");
            blk = true;
        }

        foreach (var w in m.Webs)
        {
            // Field for each web: ligaments point to "c.P", floors to "c.hs", the S01 web "AB" to
            // "c.P", and every other web to "s.res".
            var f = w.Kind == "lig"
                ? "c.P"
                : w.Kind == "floor"
                    ? "c.hs"
                    : m.Style == "S01"
                      && w.Id == "AB"
                        ? "c.P"
                        : "s.res";
            var by =
                PlantClipParameterResolver
                    .Phrase("web." + w.Id);
            // Ligament value bands: below -E is a merge error reporting the overlap, within ±E a
            // touch error, below 1.2 a thin warning. Example -0.3 reports merge by 0.3, 5e-8
            // reports touch, 0.8 reports thin. S02 uses the cavity protos, other styles the notch
            // protos.
            if (w.Kind == "lig")
            {
                var what = m.Style == "S02"
                    ? "cavMerge"
                    : "notchMerge";
                var touch = m.Style == "S02"
                    ? "cavTouch"
                    : "notchTouch";
                if (w.Value < -E)
                    c.Add("error", what,
                        PlantClipParameterResolver
                            .Phrase(PlantClipText
                                .Code(
                                    "error",
                                    what),
                                PlantClipParameterResolver
                                    .R(-w.Value, 4)),
                        field: f, tab: "shape",
                        group: "main");
                else if (w.Value <= E)
                    c.Add("error", touch,
                        PlantClipParameterResolver
                            .Phrase(PlantClipText
                                .Code(
                                    "error",
                                    touch)),
                        field: f, tab: "shape",
                        group: "main");
                else if (w.Value < 1.2)
                    c.Add("warn", "ligThin",
                        PlantClipParameterResolver
                            .Phrase("N-PCL-LIG-THIN",
                                by,
                                PlantClipParameterResolver
                                    .R(w.Value, 3),
                                PlantClipParameterResolver
                                    .R(1.2, 1)),
                        field: f, tab: "shape",
                        group: "main");
            }
            else if (w.Kind == "floor")
            {
                // Floors only ever warn, including negative values, and use the fixed 1.2 limit.
                if (w.Value < 1.2)
                    c.Add("warn", "floorThin",
                        PlantClipParameterResolver
                            .Phrase("N-PCL-FLOOR-THIN",
                                by,
                                PlantClipParameterResolver
                                    .R(w.Value, 3),
                                PlantClipParameterResolver
                                    .R(1.2, 1)),
                        field: f, tab: "shape",
                        group: "body");
            }
            else if (w.Value < -E)
            {
                // Remaining webs follow the same bands as ligaments, but the warning limit is Res
                // instead of 1.2.
                c.Add("error", "slotOverlap",
                    PlantClipParameterResolver
                        .Phrase("C-PCL-SLOT-OVERLAP",
                            by,
                            PlantClipParameterResolver
                                .R(-w.Value, 4)),
                    field: f, tab: "shape",
                    group: "slot");
            }
            else if (w.Value <= E)
            {
                c.Add("error", "slotTouch",
                    PlantClipParameterResolver
                        .Phrase("C-PCL-SLOT-TOUCH",
                            by),
                    field: f, tab: "shape",
                    group: "slot");
            }
            else if (w.Value
                     < m.Res!.Value - E)
            {
                c.Add("warn", "slotWeb",
                    PlantClipParameterResolver
                        .Phrase("N-PCL-SLOT-WEB",
                            by,
                            PlantClipParameterResolver
                                .R(w.Value, 3),
                            PlantClipParameterResolver
                                .R(m.Res!
                                    .Value, 3)),
                    field: f, tab: "shape",
                    group: "slot");
            }
        }

        // S02 bridge width uses the fixed 1.2 limit; the window-off note is informational only.
        if (m.Style == "S02" && m.Wb < 1.2)
            c.Add("warn", "bridgeThin",
                PlantClipParameterResolver
                    .Phrase("N-PCL-BRIDGE-THIN",
                        PlantClipParameterResolver
                            .R(m.Wb, 3),
                        PlantClipParameterResolver
                            .R(1.2, 1)),
                field: "c.wb",
                tab: "shape", group: "body");
        if (m.Style == "S02" && !m.Window)
            c.Add("info", "winOff",
                PlantClipParameterResolver
                    .Phrase("N-PCL-WIN-OFF"),
                field: "s.win",
                tab: "shape", group: "close");
    }

    /// <summary>
    /// Seat circle for a reference kind. The plant seat is always centered at the origin with
    /// radius Rc; the stake seat is centered at (P, 0) with radius Rp and does not exist in S01,
    /// giving null. At is a phrase key, not text.
    /// </summary>
    public static
        ((double X, double Y) C, double R, string At)?
        SeatCenter(
            PlantClipShape m, string kind) =>
        kind == "plant"
            ? ((0d, 0d), m.Rc,
                m.Style == "S03"
                    ? "seat.saddle"
                    : "seat.cavity")
            : m.Style == "S01"
                ? null
                : ((m.P, 0d), m.Rp,
                    m.Style == "S03"
                        ? "seat.stakeSaddle"
                        : "seat.stakeCavity");

    /// <summary>
    /// Signed clearance of a circle of radius r centered at c from the plant cavity material, with
    /// a label; the smallest candidate wins.
    /// </summary>
    public static (double Gap, string By)
        PlantGap(PlantClipShape m,
            (double X, double Y) c,
            double
                r)
    {
        List<(double G, string How)> l = [];
        if (m.Style != "S03")
        {
            // Wall clearance is Rc minus the center offset minus r: Rc = 5, c = (1, 0), r = 3
            // gives 5 - 1 - 3 = 1.
            l.Add((m.Rc - Math.Sqrt(
                       c.X * c.X + c.Y * c.Y)
                   - r,
                PlantClipParameterResolver
                    .Phrase("by.plantWall",
                        PlantClipParameterResolver
                            .R(m.Dc, 3))));
            // The rib is modeled as a rectangle from -Kw/2 to Kw/2 in X and from Rc - K up to Rc +
            // 50 in Y, far enough to cover it; its signed distance minus r is one more candidate.
            if (m.Rib is not null)
                l.Add((PlantClipIdeal
                           .SdRect(c.X, c.Y,
                               -m.Kw / 2,
                               m.Kw / 2,
                               m.Rc - m.K,
                               m.Rc + 50)
                       - r,
                    PlantClipParameterResolver
                        .Phrase("by.rib",
                            PlantClipParameterResolver
                                .R(m.K, 3))));
        }
        else
        {
            // S03 saddle: distance is the minimum to the lower half arc and the two axis segments
            // beside it. A center below the axis, outside Rc and between XL and XR lies in the
            // notch and makes the distance negative.
            var notch = c.Y < 0
                        && Math.Sqrt(
                            c.X * c.X + c.Y * c.Y)
                        > m.Rc
                        && c.X > m.XL
                        && c.X < m.XR;
            var ep = Math.Min(
                PlantClipIdeal.ArcDistance(
                    c, (0, 0), m.Rc,
                    Math.PI,
                    2 * Math.PI),
                Math.Min(PlantClipIdeal
                        .SegmentDistance(
                            c,
                            (m.XL, 0),
                            (-m.Rc, 0)),
                    PlantClipIdeal
                        .SegmentDistance(
                            c, (m.Rc, 0),
                            (m.P - m.Rp,
                                0))));
            l.Add(((notch ? -ep : ep) - r,
                PlantClipParameterResolver
                    .Phrase("by.saddle",
                        PlantClipParameterResolver
                            .R(m.Dc, 3))));
        }

        // Every branch adds at least one candidate, so First never sees an empty list; ties keep
        // the earlier candidate.
        return l.OrderBy(x => x.G).First();
    }

    /// <summary>
    /// Signed clearance of a circle from the stake seat material, with a label, by style: S01 uses
    /// a pad and the outer ring, S02 an annulus around (P, 0), S03 a saddle like the plant one.
    /// </summary>
    public static (double Gap, string By)
        StakeGap(PlantClipShape m,
            (double X, double Y) c,
            double
                r,
            string zone)
    {
        if (m.Style == "S01")
        {
            // The pad is a rectangle reaching far to negative X, ending at Xe, spanning -Hh to Hh
            // in Y.
            var pad = PlantClipIdeal
                          .SdRect(c.X, c.Y,
                              -1000,
                              m.Xe, -m.Hh,
                              m.Hh)
                      - r;
            var ring =
                Math.Sqrt(c.X * c.X
                          + c.Y * c.Y)
                - m.Ro!.Value - r;
            // On a tie the pad wins because the test is <=.
            return pad <= ring
                ? (pad,
                    PlantClipParameterResolver
                        .Phrase("by.pad",
                            PlantClipParameterResolver
                                .R(m.Xe, 3)))
                : (ring,
                    PlantClipParameterResolver
                        .Phrase("by.ringWall"));
        }

        (double X, double Y) off = (c.X - m.P, c.Y);
        if (m.Style == "S02")
        {
            // Only the band zone with the window on uses the half annulus.
            var half = zone == "band"
                       && m.Window;
            var dist = Math.Sqrt(
                off.X * off.X + off.Y * off.Y);
            var gap = PlantClipIdeal
                .SdAnnulus(off, m.Rp, m.Rpo!
                    .Value, half);
            // Label choice: a center inside Rp is against the stake wall; outside it, in the half
            // case with positive X offset, against the window; otherwise against the outer stake
            // ring.
            var by = dist < m.Rp
                ? PlantClipParameterResolver
                    .Phrase(half
                            ? "by.stakeWallHalf"
                            : "by.stakeWall",
                        PlantClipParameterResolver
                            .R(m.Dp, 3))
                : half && off.X > 0
                    ? PlantClipParameterResolver
                        .Phrase("by.window",
                            PlantClipParameterResolver
                                .R(m.P, 3))
                    : PlantClipParameterResolver
                        .Phrase("by.stakeRing",
                            PlantClipParameterResolver
                                .R(2 * m.Rpo!
                                    .Value, 3));
            return (gap - r, by);
        }

        // Same notch rule as the plant saddle but around the stake center and radius Rp.
        var notch = off.Y < 0
                    && Math.Sqrt(
                        off.X * off.X
                        + off.Y * off.Y)
                    > m.Rp
                    && c.X > m.XL
                    && c.X < m.XR;
        var e2 = Math.Min(
            PlantClipIdeal.ArcDistance(
                off, (0, 0), m.Rp,
                Math.PI,
                2 * Math.PI),
            Math.Min(PlantClipIdeal
                    .SegmentDistance(
                        c,
                        (m.Rc, 0),
                        (m.P - m.Rp, 0)),
                PlantClipIdeal
                    .SegmentDistance(
                        c,
                        (m.P + m.Rp, 0),
                        (m.XR, 0))));
        return ((notch ? -e2 : e2) - r,
            PlantClipParameterResolver
                .Phrase("by.stakeSaddle",
                    PlantClipParameterResolver
                        .R(m.Dp, 3)));
    }

    /// <summary>
    /// Final clearance comes from the ideal shape's signed distance for the zone; the
    /// style-specific helpers above only supply a more precise label, used when they agree with it
    /// to within 1e-9.
    /// </summary>
    public static (double Gap, string By)
        MaterialGap(
            PlantClipShape m,
            string kind,
            (double X, double Y)
                c,
            double r,
            string zone)
    {
        // Every zone other than "band" is measured against the full ideal shape.
        var whole =
            zone == "band" ? "band" : "full";
        var seat =
            SeatCenter(m, kind);
        (double Gap, string By)?
            special = null;
        // First matching branch sets the candidate: S02 stakes, plant centers inside Rc, S03
        // stakes inside their seat, S01 stakes at or beyond the ear end, then the ring annulus for
        // the remaining non-S03 cases. S03 cases matching none leave it null.
        if (kind == "stake"
            && m.Style == "S02")
            special = StakeGap(m, c, r,
                zone);
        else if (kind == "plant"
                 && Math.Sqrt(
                     c.X * c.X + c.Y * c.Y)
                 < m.Rc)
            special = PlantGap(m, c, r);
        else if (kind == "stake"
                 && m.Style == "S03"
                 && seat is { } st
                 && Math.Sqrt(Math.Pow(
                         c.X - st.C.X, 2)
                     + Math.Pow(c.Y - st.C.Y,
                         2))
                 < m.Rp)
            special = StakeGap(m, c, r,
                zone);
        else if (kind == "stake"
                 && m.Style == "S01"
                 && c.X >= m.Xe - 1e-9)
            special = StakeGap(m, c, r,
                zone);
        else if (m.Style != "S03")
        {
            var dist = Math.Sqrt(
                c.X * c.X + c.Y * c.Y);
            special = (
                PlantClipIdeal.SdAnnulus(c,
                    m.Rc,
                    m.Ro!.Value,
                    false) - r,
                dist > m.Ro!.Value
                    ? PlantClipParameterResolver
                        .Phrase("by.ringOuter",
                            PlantClipParameterResolver
                                .R(2
                                    * m.Ro!
                                        .Value, 3))
                    : PlantClipParameterResolver
                        .Phrase("by.ring"));
        }

        var fluid =
            m.IdealAt(whole).Sd(c.X, c.Y)
            - r;
        // A candidate that disagrees with the ideal distance is dropped, and the generic ideal
        // label is used instead.
        if (special is { } s
            && Math.Abs(s.Gap - fluid)
            <= 1e-9)
            return s;
        return (fluid,
            PlantClipParameterResolver
                .Phrase(whole == "band"
                        && m.IdealBand
                        is not null
                    ? "by.idealBand"
                    : "by.idealFull"));
    }

    /// <summary>
    /// Samples the reference over the slot width 0 to B, splits each covered segment by shape zone
    /// layers, and computes a clearance per piece. Spec is the worst non-base piece, Base the worst
    /// base piece and Current the worse of the two; Seat is the worst seat circle result.
    /// </summary>
    public static PlantClipFitCheck
        SectionCheck(
            PlantClipShape m,
            PlantClipAxisReference r,
            string unknown = "")
    {
        var cov =
            r.Segments(0, m.B);
        var parts = new List<PlantClipGapPart>();
        foreach (var seg in cov.Segments)
        foreach (var layer in m.Zones)
        {
            // Overlap of segment and layer: segment 0 to 4 with layer 3 to 6 gives 3 to 4.
            // Overlaps of 1e-9 or less are skipped.
            var z0 = Math.Max(seg.Z0,
                layer.Z0);
            var z1 = Math.Min(seg.Z1,
                layer.Z1);
            if (z1 - z0 <= 1e-9)
                continue;
            var (gap, by) =
                MaterialGap(m, r.Kind,
                    r.C!.Value, seg.R,
                    layer.Zone);
            parts.Add(new(gap, by,
                seg.Part, seg.D,
                z0, z1));
        }

        // Minimum by gap; a later piece must be smaller by more than 1e-12 to win, so near ties
        // keep the earliest piece.
        PlantClipGapMin? Min(
            IEnumerable<PlantClipGapPart>
                l)
        {
            PlantClipGapPart? b = null;
            foreach (var x in l)
                if (b is null
                    || x.Gap < b.Gap - 1e-12)
                    b = x;
            return b is null
                ? null
                : Gather(b);
        }

        // Gathers every piece of the same part whose gap equals the minimum to within 1e-9 and
        // merges their z ranges. Example (0,1), (1,2), (3,4) merge to (0,2) and (3,4), because 1
        // <= 1 + 1e-9 joins the first two.
        PlantClipGapMin? Gather(
            PlantClipGapPart q)
        {
            List<(double, double)> iv
                = parts
                    .Where(x =>
                        x.Part == q.Part
                        && Math.Abs(x.Gap
                                    - q
                                        .Gap)
                        <= 1e-9)
                    .Select(x => (x.Z0,
                        x.Z1))
                    .OrderBy(x => x.Item1)
                    .ToList();
            List<(double, double)> merged =
                [];
            foreach (var x in iv)
                if (merged.Count > 0
                    && x.Item1
                    <= merged[^1].Item2 + 1e-9)
                    merged[^1] = (merged[^1].Item1,
                        Math.Max(
                            merged[^1].Item2,
                            x.Item2));
                else merged.Add(x);
            var loc =
                PlantClipParameterResolver
                    .Phrase("loc",
                        PlantClipParameterResolver
                            .R(q.D, 3),
                        PlantClipReferences
                            .IntervalsText(
                                merged));
            // A throwaway segment with only the part set is built to reach its name key for this
            // reference kind.
            var n = PlantClipParameterResolver.Phrase(new PlantClipSegment(q.Part, 0, 0, 0, 0)
                .NameKey(r.Kind));
            return new(q.Gap, q.By,
                q.Part, n, q.D, merged, loc,
                PlantClipParameterResolver
                    .Phrase("at", n, loc));
        }

        // Spec is listed first, so on a tie within 1e-12 Current keeps the spec result.
        var c = Min(parts.Where(q
            => q.Part != "base"));
        var d = Min(parts.Where(q
            => q.Part == "base"));
        PlantClipGapMin? e = null;
        foreach (var g in new[] { c, d })
            if (g is not null
                && (e is null
                    || g.Gap < e.Gap - 1e-12))
                e = g;
        // For every covered segment the seat gap is seat radius minus center offset minus segment
        // radius: seat R = 5, offset 1, segment radius 3 gives 1. Offset, dx and dy are the same
        // for every segment, so only the radius changes the gap; Out is true when the center lies
        // on or outside the seat circle.
        var seat = SeatCenter(m, r.Kind);
        PlantClipSeat? seatIssue = null;
        if (seat is { } s)
            foreach (var seg in cov.Segments)
            {
                var dx = r.C!.Value.X - s.C.X;
                var dy = r.C!.Value.Y - s.C.Y;
                var d0 = Math.Sqrt(
                    dx * dx + dy * dy);
                var gap = s.R - d0 - seg.R;
                if (seatIssue is null
                    || gap
                    < seatIssue.Gap - 1e-12)
                {
                    var name =
                        PlantClipParameterResolver
                            .Phrase(seg
                                .NameKey(
                                    r.Kind));
                    seatIssue = new(gap,
                        seg.Part,
                        seg.D, seg.Z0,
                        seg.Z1, d0,
                        d0 >= s.R, dx, dy,
                        PlantClipParameterResolver
                            .Phrase("seat.at",
                                name,
                                PlantClipParameterResolver
                                    .R(seg.D, 3),
                                PlantClipReferences
                                    .ZText(seg
                                            .Z0,
                                        seg.Z1)));
                }
            }

        // Use is always true here; an empty unknown text is stored as null.
        return new()
        {
            Use = true,
            Coverage = cov,
            Current = e,
            Base = d,
            Spec = c,
            Parts = parts,
            Seat = seatIssue,
            Unknown =
                unknown.Length == 0
                    ? null
                    : unknown
        };
    }

    /// <summary>
    /// Turns a gap minimum into at most one issue: below -1e-7 a penetration error with the depth,
    /// within E a touch warning, up to 0.01 a near warning, above that nothing. Example -0.002
    /// reports penetration 0.002, and 0.005 reports near. A null minimum adds nothing.
    /// </summary>
    private static void Classify(Ctx c,
        PlantClipGapMin? q,
        string pen,
        string touch, string near,
        string field, string tab,
        string group)
    {
        if (q is null)
            return;
        if (q.Gap < -1e-7)
            c.Add("error", pen,
                PlantClipParameterResolver
                    .Phrase(PlantClipText
                            .Code("error",
                                pen), q.Loc,
                        q.By,
                        PlantClipParameterResolver
                            .R(-q.Gap, 4)),
                field: field, tab: tab,
                group: group);
        else if (q.Gap <= E)
            c.Add("warn", touch,
                PlantClipParameterResolver
                    .Phrase(PlantClipText
                            .Code("warn",
                                touch), q.Loc,
                        q.By),
                field: field, tab: tab,
                group: group);
        else if (q.Gap <= 0.01)
            c.Add("warn", near,
                PlantClipParameterResolver
                    .Phrase(PlantClipText
                            .Code("warn",
                                near), q.Loc,
                        q.By,
                        PlantClipParameterResolver
                            .R(q.Gap, 4)),
                field: field, tab: tab,
                group: group);
    }

    /// <summary>
    /// True when a minimum exists and its gap is within E of zero in either direction.
    /// </summary>
    public static bool NominalContact(
        PlantClipGapMin? q) =>
        q is not null
        && Math.Abs(q.Gap) <= E;


    /// <summary>
    /// Fit of the plant reference: classifies base and node clearances, seat position,
    /// eccentricity, coverage, rib effect and the goal diameter, then stores a PlantClipFitCheck on
    /// the model.
    /// </summary>
    private static void PlantChecks(Ctx c,
        PlantClipShape m,
        PlantClipReferences refs,
        string mode)
    {
        var model = c.Model;
        var p = refs.Plant;
        // An unused plant stores a bare check; the off note appears only in direct mode.
        if (!p.Use)
        {
            model.Plant = new()
            {
                Use = false
            };
            if (mode == "direct")
                c.Add("info", "plantOff",
                    PlantClipParameterResolver
                        .Phrase(
                            "N-PCL-PLANT-OFF"),
                    field: "r.use",
                    tab: "mount",
                    group: "plant");
            return;
        }

        // Reason the fit is unknown: missing position, an unknown or unrecognized source, or an
        // unknown diameter; empty when everything is known.
        var d = p.C is null
            ? PlantClipParameterResolver
                .Phrase("unk.plantPos")
            : p.Source is "unk" or "unrec"
                ? PlantClipParameterResolver
                    .Phrase("unk.plantSrc",
                        PlantClipParameterResolver
                            .Phrase("src." +
                                    p.Source))
                : !p.Known
                    ? PlantClipParameterResolver
                        .Phrase("unk.plantD")
                    : "";
        // Without a position there is no coverage, so the whole classification block below is
        // skipped and only the unknown reason is kept.
        var check = p.C is null
            ? new PlantClipFitCheck
            {
                Use = true,
                Unknown = d
            }
            : SectionCheck(m, p, d);
        // Effective opening: S03 uses Dc; other styles use twice the smaller of Rc and Rc - K when
        // a rib is present. Example Rc = 5, K = 1 gives 8.
        var acc = m.Style == "S03"
            ? m.Dc
            : 2 * Math.Min(m.Rc,
                m.Rib is null
                    ? m.Rc
                    : m.Rc - m.K);
        var ecc = p.C is not null
            ? Math.Sqrt(
                p.C.Value.X * p.C.Value.X
                + p.C.Value.Y * p.C.Value.Y)
            : 0;
        // Nominal radial clearance when the diameter is known: Dc = 10, D = 9 gives 0.5.
        double? nominalGap = p.Known
            ? (m.Dc - p.D) / 2
            : null;
        (double Gap, string By)? goal = null;
        if (check.Coverage is not null)
        {
            // When the seat check finds the center outside, blame goes to the offset axis with the
            // larger component, with ties going to "r.dx"; otherwise no axis is chosen.
            var out1 = check.Seat?.Out == true
                ? Math.Abs(check.Seat.Dy)
                  > Math.Abs(check.Seat.Dx)
                    ? "r.dy"
                    : "r.dx"
                : null;
            var field = out1
                        ?? (mode == "direct"
                            ? "c.Dc"
                            : "c.gs");
            // Base clearance points at the offset axis on the mount tab when the seat is out,
            // otherwise at the cavity diameter field on the shape tab.
            Classify(c, check.Base,
                "plantPen", "plantTouch",
                "plantNear", field,
                out1 is not null
                    ? "mount"
                    : "shape",
                out1 is not null
                    ? "plant"
                    : "main");
            Classify(c, check.Spec,
                "nodePen", "nodeTouch",
                "nodeNear",
                out1 ?? "r.Dn", "mount",
                "plant");
            // A seat error is suppressed when base or node already penetrates, so one cause is not
            // reported twice.
            var notch = check.Base?.Gap
                is < -1e-7
                || check.Spec?.Gap
                is < -1e-7;
            if (check.Seat is
                {
                    Out: true,
                    Gap: < -1e-7
                } &&
                !notch)
            {
                var ax =
                    Math.Abs(check.Seat.Dy)
                    > Math.Abs(check.Seat.Dx)
                        ? "r.dy"
                        : "r.dx";
                // The tail says whether the current minimum is nominal contact, naming its label,
                // or otherwise gives its gap; with no current minimum it falls back to 0 and an
                // empty label.
                var tail =
                    NominalContact(
                        check.Current)
                        ? PlantClipParameterResolver
                            .Phrase(
                                "seat.colTouch",
                                check.Current
                                    ?.By
                                ?? "")
                        : PlantClipParameterResolver
                            .Phrase(
                                "seat.colNone",
                                PlantClipParameterResolver
                                    .R(
                                        check.Current
                                            ?.Gap
                                        ?? 0, 4),
                                check.Current
                                    ?.By
                                ?? "");
                c.Add("error",
                    "plantSeat",
                    PlantClipParameterResolver
                        .Phrase(
                            "C-PCL-PLANT-SEAT",
                            check.Seat.At,
                            PlantClipParameterResolver
                                .Phrase(SeatCenter(
                                    m,
                                    "plant")
                                    !.Value
                                    .At),
                            PlantClipParameterResolver
                                .R(check.Seat
                                    .Offset, 3),
                            PlantClipParameterResolver
                                .R(check.Seat
                                    .Dx, 3),
                            PlantClipParameterResolver
                                .R(check.Seat
                                    .Dy, 3),
                            PlantClipParameterResolver
                                .R(-check.Seat
                                    .Gap, 4),
                            tail),
                    field: ax, tab: "mount",
                    group: "plant");
            }

            // Eccentricity note when there is a current minimum and the center is off the origin
            // by more than E; the nominal gap is included only when the diameter is known.
            if (check.Current is { } ecur
                && ecc > E)
                c.Add("info",
                    "plantEcc",
                    nominalGap is { } gN
                        ? PlantClipParameterResolver
                            .Phrase(
                                "N-PCL-PLANT-ECC",
                                PlantClipParameterResolver
                                    .R(ecc, 3),
                                PlantClipParameterResolver
                                    .R(ecur
                                        .Gap, 4),
                                ecur.At,
                                PlantClipParameterResolver
                                    .R(gN, 4))
                        : PlantClipParameterResolver
                            .Phrase(
                                "N-PCL-PLANT-ECC.2",
                                PlantClipParameterResolver
                                    .R(ecc, 3),
                                PlantClipParameterResolver
                                    .R(ecur
                                        .Gap, 4),
                                ecur.At),
                    field: "r.dx", tab: "mount",
                    group: "plant");
            var usetxt = PlantKnownText(p);
            // No-cover note only for a known plant; partial cover is noted whatever Known is.
            if (check.Cover == "none"
                && p.Known)
                c.Add("info",
                    "plantNoCover",
                    PlantClipParameterResolver
                        .Phrase(
                            "N-PCL-PLANT-NO-COVER",
                            PlantClipParameterResolver
                                .R(m.B, 2), usetxt),
                    field: p.Z is not null
                        ? "r.z0"
                        : "r.Ds",
                    tab: "mount",
                    group: "plant");
            else if (check.Cover == "part")
                c.Add("info",
                    "plantPartial",
                    PlantClipParameterResolver
                        .Phrase(
                            "N-PCL-PLANT-PARTIAL",
                            PlantClipParameterResolver
                                .R(m.B, 2),
                            PlantClipReferences
                                .KnownText(check
                                        .Coverage,
                                    "plant"),
                            PlantClipReferences
                                .IntervalsText(
                                    check
                                        .Coverage
                                        .Unknown)),
                    field: "r.z0",
                    tab: "mount",
                    group: "plant");
        }

        // The rib note needs a rib and either a current minimum or a known diameter.
        if (m.Rib is not null)
        {
            if (check.Current is not null
                || p.Known)
                c.Add("info", "ribIn",
                    PlantClipParameterResolver
                        .Phrase(
                            "N-PCL-RIB-IN",
                            PlantClipParameterResolver
                                .R(m.K, 3),
                            PlantClipParameterResolver
                                .R(acc, 3),
                            PlantClipParameterResolver
                                .R(m.Dc, 3)),
                    field: "c.k",
                    tab: "shape",
                    group: "close");
        }

        // Goal check needs a known plant with a position and goal diameter, centered inside Rc.
        // The goal circle of radius Dg / 2 goes through PlantGap; below -1e-7 it is unmet, within
        // E at its edge.
        if (p.Known && p.C is { } c0
                    && p.Dg is { } dg
                    && Math.Sqrt(c0.X * c0.X
                                 + c0.Y * c0.Y)
                    < m.Rc)
        {
            var g = PlantGap(m, c0, dg / 2);
            goal = g;
            if (g.Gap < -1e-7)
                c.Add("warn", "goalUnmet",
                    PlantClipParameterResolver
                        .Phrase("N-PCL-GOAL-UNMET",
                            PlantClipParameterResolver
                                .R(dg, 3),
                            PlantClipParameterResolver
                                .R(acc, 3),
                            g.By,
                            PlantClipParameterResolver
                                .R(-g.Gap, 4)),
                    field: "r.Dg",
                    tab: "mount",
                    group: "plant");
            else if (g.Gap <= E)
                c.Add("warn", "goalEdge",
                    PlantClipParameterResolver
                        .Phrase("N-PCL-GOAL-EDGE",
                            PlantClipParameterResolver
                                .R(dg, 3),
                            g.By),
                    field: "r.Dg",
                    tab: "mount",
                    group: "plant");
        }

        // Goal state: "empty" or "invalid" from the input itself, "ok" when a goal gap was
        // computed, otherwise "held" with a reason that checks, in order, seat out, missing
        // position, unknown diameter, then other.
        var goalState = p.DgState == "empty"
            ? ("empty", "")
            : p.DgState == "invalid"
                ? ("invalid", "")
                : goal is not null
                    ? ("ok", "")
                    : ("held",
                        PlantClipParameterResolver
                            .Phrase(check.Seat is
                                { Out: true }
                                ? "goal.held.seat"
                                : p.C is null
                                    ? "goal.held.pos"
                                    : !p.Known
                                        ? "goal.held.unknown"
                                        : "goal.held.other"));

        if (p.SpecMode == "unk")
            c.Add("info", "nodeUnk",
                PlantClipParameterResolver
                    .Phrase("N-PCL-NODE-UNK"),
                field: "r.nn", tab: "mount",
                group: "plant");
        // A fresh check is stored so the derived values can be added alongside the coverage,
        // minima and seat from SectionCheck.
        model.Plant = new PlantClipFitCheck
        {
            Use = true,
            Coverage = check.Coverage,
            Current = check.Current,
            Base = check.Base,
            Spec = check.Spec,
            Parts = check.Parts,
            Seat = check.Seat,
            Unknown = d.Length > 0
                      ? d
                      : null,
            Effective = acc,
            Eccentricity = ecc,
            NominalGap = nominalGap,
            Goal = goal,
            GoalState = goalState
        };
    }

    /// <summary>
    /// Describes the known z range of the plant, or that it is bad or unknown, and adds the node
    /// range when the spec mode is known and present.
    /// </summary>
    private static string PlantKnownText(
        PlantClipAxisReference pl)
    {
        var head = pl is
            { Known: true, Z: { } z }
            ? PlantClipParameterResolver
                .Phrase("kz.plant",
                    PlantClipReferences.ZText(
                        z.Z0, z.Z1))
            : pl.Known
                ? PlantClipParameterResolver
                    .Phrase("kz.plantBad")
                : PlantClipParameterResolver
                    .Phrase("kz.plantUnk");
        return pl.SpecMode == "known"
               && pl.SpecZ is { } sz
            ? PlantClipParameterResolver
                .Phrase("kz.withNode", head,
                    PlantClipReferences
                        .ZText(sz.Z0,
                            sz.Z1))
            : PlantClipParameterResolver
                .Phrase("kz.only", head);
    }

    /// <summary>
    /// Same construction for the stake, with the cap range in place of the node range.
    /// </summary>
    private static string StakeKnownText(
        PlantClipAxisReference sk)
    {
        var head = sk is
            { Known: true, Z: { } z }
            ? PlantClipParameterResolver
                .Phrase("kz.stake",
                    PlantClipReferences.ZText(
                        z.Z0, z.Z1))
            : sk.Known
                ? PlantClipParameterResolver
                    .Phrase("kz.stakeBad")
                : PlantClipParameterResolver
                    .Phrase("kz.stakeUnk");
        return sk is
            {
                SpecMode: "known",
                SpecZ: { } sz
            }
            ? PlantClipParameterResolver
                .Phrase("kz.withCap", head,
                    PlantClipReferences
                        .ZText(sz.Z0,
                            sz.Z1))
            : PlantClipParameterResolver
                .Phrase("kz.only", head);
    }

    /// <summary>
    /// Fit of the stake reference. Unlike PlantChecks, an unused stake gets its off note in every
    /// mode, and the check from SectionCheck is stored as is.
    /// </summary>
    private static void StakeChecks(Ctx c,
        PlantClipShape m,
        PlantClipReferences refs,
        string mode)
    {
        var model = c.Model;
        var k = refs.Stake;
        if (!k.Use)
        {
            model.Stake = new()
            {
                Use = false
            };
            c.Add("info", "stakeOff",
                PlantClipParameterResolver
                    .Phrase(
                        "N-PCL-STAKE-OFF"),
                field: "k.use", tab: "mount",
                group: "stake");
            return;
        }

        var d = k.C is null
            ? PlantClipParameterResolver
                .Phrase("unk.stakePos")
            : k.Source is "unk" or "unrec"
                ? PlantClipParameterResolver
                    .Phrase("unk.stakeSrc",
                        PlantClipParameterResolver
                            .Phrase("src." +
                                    k.Source))
                : !k.Known
                    ? PlantClipParameterResolver
                        .Phrase("unk.stakeD")
                    : "";
        var check = k.C is null
            ? new PlantClipFitCheck
            {
                Use = true,
                Unknown = d
            }
            : SectionCheck(m, k, d);
        if (check.Coverage is not null
            && k.C is not null)
        {
            var pos = k.C!.Value;
            // A center off P in X by more than E moves blame from the cavity diameter to the stake
            // position field on the mount tab.
            var off = Math.Abs(pos.X - m.P)
                      > E;
            var f1 = off ? "k.P0" : mode == "direct" ? "c.Dp" : "c.gp";
            var t1 = off ? "mount" : "shape";
            var g1 = off ? "stake" : "main";
            Classify(c, check.Base,
                "stakePen", "stakeTouch",
                "stakeNear",
                f1,
                t1, g1);
            Classify(c, check.Spec,
                "capPen", "capTouch",
                "capNear", "k.Dc", "mount",
                "stake");
            var notch = check.Base?.Gap
                is < -1e-7
                || check.Spec?.Gap
                is < -1e-7;
            // For S02 any seat penetration is an error; other styles report it only when the
            // center lies outside the seat. Base or cap penetration again suppresses it.
            if (check.Seat is
                    { } seat
                && (m.Style == "S02"
                    || seat.Out)
                && seat.Gap
                < -1e-7 && !notch)
            {
                var tail =
                    NominalContact(
                        check.Current)
                        ? PlantClipParameterResolver
                            .Phrase(
                                "seat.colTouch",
                                check.Current
                                    ?.By
                                ?? "")
                        : PlantClipParameterResolver
                            .Phrase(
                                "seat.colNone",
                                PlantClipParameterResolver
                                    .R(
                                        check.Current
                                            ?.Gap
                                        ?? 0, 4),
                                check.Current
                                    ?.By
                                ?? "");
                c.Add("error",
                    "stakeSeat",
                    PlantClipParameterResolver
                        .Phrase(
                            "C-PCL-STAKE-SEAT",
                            seat.At,
                            PlantClipParameterResolver
                                .Phrase(SeatCenter(
                                    m,
                                    "stake")
                                    !.Value
                                    .At),
                            PlantClipParameterResolver
                                .R(seat
                                    .Offset, 3),
                            PlantClipParameterResolver
                                .R(pos.X - m.P, 3),
                            PlantClipParameterResolver
                                .R(pos.Y, 3),
                            PlantClipParameterResolver
                                .R(-seat.Gap, 4),
                            tail),
                    field: off ? "k.P0" : f1,
                    tab: t1,
                    group: g1);
            }

            // Tight warning for styles other than S01 when the clearance is above 0.01 and below
            // 0.1999999, e.g. 0.15. Gaps of 0.01 or less are already handled by Classify, and the
            // upper bound sits just under 0.2 so a gap of 0.2 passes.
            if (m.Style != "S01"
                && check.Current
                    is
                    { Gap: > 0.01 and < 0.1999999 } cur)
                c.Add("warn", "stakeTight",
                    PlantClipParameterResolver
                        .Phrase(
                            "N-PCL-STAKE-TIGHT",
                            PlantClipParameterResolver
                                .R(cur.Gap, 4),
                            cur.At,
                            PlantClipParameterResolver
                                .R(0.2, 1)),
                    field:
                    cur.Part == "cap"
                        ? "k.Dc"
                        : "c.Dp",
                    tab: cur.Part == "cap"
                        ? "mount"
                        : "shape",
                    group: cur.Part == "cap"
                        ? "stake"
                        : "main");
            // Informational only: the stake center is off (P, 0) in X or Y by more than E.
            if (Math.Abs(pos.X - m.P) > E
                || Math.Abs(pos.Y) > E)
                c.Add("info", "stakeOff2",
                    PlantClipParameterResolver
                        .Phrase(
                            "N-PCL-STAKE-OFF2",
                            PlantClipParameterResolver
                                .R(pos.X - m.P, 3),
                            PlantClipParameterResolver
                                .R(pos.Y, 3)),
                    field: "k.P0", tab: "mount",
                    group: "stake");
            var usetxt = StakeKnownText(k);
            if (check.Cover == "none"
                && k.Known)
                c.Add("info",
                    "stakeNoCover",
                    PlantClipParameterResolver
                        .Phrase(
                            "N-PCL-STAKE-NO-COVER",
                            PlantClipParameterResolver
                                .R(m.B, 2), usetxt),
                    field: k.Z is not null
                        ? "k.z0"
                        : "k.Dr",
                    tab: "mount",
                    group: "stake");
            else if (check.Cover == "part")
                c.Add("info",
                    "stakePartial",
                    PlantClipParameterResolver
                        .Phrase(
                            "N-PCL-STAKE-PARTIAL",
                            PlantClipParameterResolver
                                .R(m.B, 2),
                            PlantClipReferences
                                .KnownText(check
                                        .Coverage,
                                    "stake"),
                            PlantClipReferences
                                .IntervalsText(
                                    check
                                        .Coverage
                                        .Unknown)),
                    field: "k.z0",
                    tab: "mount",
                    group: "stake");
        }

        if (k.SpecMode == "unk")
            c.Add("info", "capUnk",
                PlantClipParameterResolver
                    .Phrase(
                        "N-PCL-CAP-UNK"),
                field: "k.cap", tab: "mount",
                group: "stake");
        model.Stake = check;
    }

    /// <summary>
    /// Contact of a stop line between closure and body: for each closure and body layer pair with
    /// common height h, the overlap length on the line y = s.Y is multiplied by h and summed into
    /// area, and the longest length is kept as peak. Example h = 2 with [0,3] and [1,4] gives
    /// length 2 and area 4.
    /// </summary>
    public static PlantClipStopContact
        StopContact(
            PlantClipShape m,
            PlantClipStop s)
    {
        double area = 0, peak = 0;
        foreach (var cz in m.Layers(
                     "closure"))
        foreach (var bz in m.Layers("body"))
        {
            var h = Math.Min(cz.Z1, bz.Z1)
                    - Math.Max(cz.Z0, bz.Z0);
            if (h <= 1e-9)
                continue;
            List<(double, double)> cross(
                    IReadOnlyList<
                        Planter
                            .PlanterRegion>
                        r)
            {
                List<(double, double)> v = [];
                foreach (var e
                         in PlantClipPlanar
                             .Edges(r))
                {
                    var a = e.a;
                    var b = e.b;
                    // Only edges lying on the stop line within 1e-9 at both ends count; each is
                    // clipped to the stop's X range widened by 0.05 on each side.
                    if (Math.Abs(a.Item2
                                 - s.Y) >=
                        1e-9
                        || Math.Abs(b.Item2
                                    - s.Y) >=
                        1e-9)
                        continue;
                    var x0 = Math.Max(
                        Math.Min(a.Item1,
                            b.Item1),
                        s.X0 - .05);
                    var x1 = Math.Min(
                        Math.Max(a.Item1,
                            b.Item1),
                        s.X1 + .05);
                    if (x1 > x0)
                        v.Add((x0, x1));
                }

                return PlantClipPlanar
                    .IntervalUnion(v);
            }

            var i = Inter(
                cross(m.Rings("closure",
                    cz.Zone)),
                cross(m.Rings("body",
                    bz.Zone)));
            area += i * h;
            peak = Math.Max(peak, i);
        }

        return new(s,
            area, peak);

        // Sums pairwise interval overlaps; the inputs come from IntervalUnion, so within each list
        // intervals are not counted twice.
        double Inter(
            List<(double, double)> a,
            List<(double, double)> b)
        {
            double o = 0;
            foreach (var x in a)
            foreach (var y in b)
                o += Math.Max(0,
                    Math.Min(x.Item2,
                        y.Item2)
                    - Math.Max(x.Item1,
                        y.Item1));
            return o;
        }
    }

    /// <summary>
    /// Sets the closure state by precedence: "pen" when the closure overlaps the body in full rings
    /// or, for two layered members, in band rings; "face" when stop contact area exceeds 0.01;
    /// "line" when the sweep distance is within E; otherwise "gap".
    /// </summary>
    private static void ClosureChecks(
        Ctx c, PlantClipShape m)
    {
        var body = m.Rings("body", "full");
        var closure =
            m.Rings("closure", "full");
        var pen =
            PlantClipPlanar.Overlap(body,
                closure)
            || m.Layered("body")
            && m.Layered("closure")
            && PlantClipPlanar.Overlap(
                m.Rings("body", "band"),
                m.Rings("closure", "band"));
        // Sweeps the closure toward -Y by up to 20 against the body; dist is how far it moves
        // before meeting the body, and the first hit line, when present, supplies hitDist.
        var (lines, hit, dist) =
            PlantClipPlanar.SweepPolygon(
                closure, (0, -1),
                20, body);
        var hitDist = lines.Count > 0
            ? (double?)lines[0].Item1
            : null;
        var contacts = m.Stops
            .Select(s =>
                StopContact(m, s))
            .ToList();
        var total = contacts.Sum(s
            => s.Area);
        var touches = contacts.Count(s
            => s.Area > .01);
        string state;
        if (pen)
        {
            state = "pen";
            c.Add("error",
                "closePen",
                PlantClipParameterResolver
                    .Phrase(
                        "C-PCL-CLOSE-PEN"),
                field: "c.k", tab: "shape",
                group: "close");
        }
        else if (total > .01)
        {
            state = "face";
        }
        else if (dist <= E)
        {
            state = "line";
            c.Add("warn", "stopLine",
                PlantClipParameterResolver
                    .Phrase(
                        "N-PCL-STOP-LINE"),
                field: null,
                tab: "shape",
                group: "close");
        }
        else
        {
            state = "gap";
            // The missing-stop error carries the fixture flag when the shape has NoStop above
            // zero, and includes the hit distance only when the sweep met a line.
            c.Add("error",
                "stopMissing",
                hitDist is { }
                    d
                    ? PlantClipParameterResolver
                        .Phrase(
                            "C-PCL-STOP-MISSING",
                            PlantClipParameterResolver
                                .R(dist, 3),
                            PlantClipParameterResolver
                                .R(d, 3))
                    : PlantClipParameterResolver
                        .Phrase(
                            "C-PCL-STOP-MISSING.2",
                            PlantClipParameterResolver
                                .R(dist, 3)),
                field: null,
                tab: "shape",
                group: "close",
                fixture: m.NoStop > 0);
        }

        c.Model.Closure = new(false,
            state, total,
            contacts, pen, hitDist, dist,
            touches);
    }

    /// <summary>
    /// Checks the strap against the slot and references, then each built loop for length, head
    /// space, reference gaps and obstacles, then the spacing between two built loops.
    /// </summary>
    private static void StrapChecks(
        Ctx c, PlantClipShape m,
        PlantClipReferences refs,
        string style)
    {
        var model = c.Model;
        var t = refs.Strap;
        var plant = refs.Plant;
        var stake = refs.Stake;
        if (!t.Use)
        {
            model.Strap = new(false,
                t.Source, null, "na");
            c.Add("info", "strapOff",
                PlantClipParameterResolver
                    .Phrase(style != "S03"
                        ? "N-PCL-STRAP-OFF"
                        : "N-PCL-STRAP-OFF.2"),
                field: "t.use",
                tab: "mount",
                group: "strap");
            return;
        }

        // With the strap in use but not known, only a reason is stored and no further strap or
        // loop checks run.
        if (!t.Known)
        {
            model.Strap = new(true,
                t.Source,
                t.Source is "unk"
                    or "unrec"
                    ? PlantClipParameterResolver
                        .Phrase("strap.unkSrc",
                            PlantClipParameterResolver
                                .Phrase("src." +
                                        t.Source))
                    : PlantClipParameterResolver
                        .Phrase("strap.unkBad"),
                "na");
            return;
        }

        var bw = t.B;
        var th = t.T;
        // Width: reaching W within E is an error; otherwise a side clearance (W - bw) / 2 under
        // 0.1 warns. Example W = 6, bw = 5.9 gives 0.05, a warning.
        if (bw >= m.W - E)
            c.Add("error",
                "strapWide",
                PlantClipParameterResolver
                    .Phrase(style == "S02"
                            ? "C-PCL-STRAP-WIDE.2"
                            : "C-PCL-STRAP-WIDE",
                        PlantClipParameterResolver
                            .R(bw, 3),
                        PlantClipParameterResolver
                            .R(m.W, 3)),
                field: "t.B",
                tab: "mount",
                group: "strap");
        else if ((m.W - bw) / 2 < 0.1)
            c.Add("warn",
                "strapWideNear",
                PlantClipParameterResolver
                    .Phrase(
                        "N-PCL-STRAP-WIDE-NEAR",
                        PlantClipParameterResolver
                            .R((m.W - bw)
                               / 2, 3),
                        PlantClipParameterResolver
                            .R(0.1, 1)),
                field: "t.B",
                tab: "mount",
                group: "strap");
        if (style != "S02")
        {
            // Thickness against the slot height H applies outside S02, which needs H for these
            // styles: reaching it within E is an error, less than 0.2 to spare a warning.
            var cap = m.H!.Value;
            if (th >= cap - E)
                c.Add("error",
                    "strapThick",
                    PlantClipParameterResolver
                        .Phrase(
                            "C-PCL-STRAP-THICK",
                            PlantClipParameterResolver
                                .R(th, 3),
                            PlantClipParameterResolver
                                .R(cap, 3)),
                    field: "t.T",
                    tab: "mount",
                    group: "strap");
            else if (cap - th < 0.2)
                c.Add("warn",
                    "strapThickNear",
                    PlantClipParameterResolver
                        .Phrase(
                            "N-PCL-STRAP-THICK-NEAR",
                            PlantClipParameterResolver
                                .R(cap - th, 3),
                            PlantClipParameterResolver
                                .R(0.2, 1)),
                    field: "t.T",
                    tab: "mount",
                    group: "strap");
        }

        // The head passes if it fits in W by H with E margin in either orientation; S02 always
        // passes.
        var head = style == "S02"
                   || (t.Hw <= m.W - E
                       && t.Hh <= m.H!.Value - E)
                   || (t.Hh <= m.W - E
                       && t.Hw <= m.H!
                           .Value - E);
        // Rule is "ok" or "bad" only for head-first order outside S02, otherwise "na".
        var rule = style == "S02"
            ? "na"
            : t.Order == "head"
                ? head
                    ? "ok"
                    : "bad"
                : "na";
        model.Strap = new(true, t.Source,
            null, rule);
        if (style != "S02"
            && t.Order == "head" && !head)
            c.Add("error",
                "headBlock",
                PlantClipParameterResolver
                    .Phrase(
                        "C-PCL-HEAD-BLOCK",
                        PlantClipParameterResolver
                            .R(t.Hw, 3),
                        PlantClipParameterResolver
                            .R(t.Hh, 3),
                        PlantClipParameterResolver
                            .R(m.W, 3),
                        PlantClipParameterResolver
                            .R(m.H!
                                .Value, 3)),
                field: "t.ord",
                tab: "mount",
                group: "strap");
        else if (style != "S02"
                 && t.Order == "tail")
            c.Add("info",
                "headOut",
                PlantClipParameterResolver
                    .Phrase(
                        "N-PCL-HEAD-OUT"),
                field: "t.ord",
                tab: "mount",
                group: "strap");
        foreach (var lp in model.Loops)
        {
            if (!lp.Built)
            {
                // A reason containing the fixed marker text points the note at the z start field
                // of the wrapped object, plant or stake by the first wrap, instead of at the strap
                // group.
                var obj =
                    lp.Why.Contains("截面",
                        StringComparison
                            .Ordinal);
                var plantLoop =
                    lp.Wraps.Count > 0
                    && lp.Wraps[0]
                    == "plant";
                c.Add("info", "loopUnk",
                    PlantClipParameterResolver
                        .Phrase(
                            "N-PCL-LOOP-UNK",
                            lp.Name,
                            lp.Why.Length > 0
                                ? lp.Why
                                : PlantClipParameterResolver
                                    .Phrase(
                                        "loop.objUnknown"
                                    )),
                    field: obj
                        ? plantLoop
                            ? "r.z0"
                            : "k.z0"
                        : null,
                    tab: "mount",
                    group: obj
                        ? plantLoop
                            ? "plant"
                            : "stake"
                        : "strap");
                continue;
            }

            // Each mixed contact of a built loop gets a note with the loop's z range, the known
            // coverage of the wrapped object and twice its own radius.
            foreach (var ct in lp.Contact
                         .Where(x => x.Mixed))
            {
                var env =
                    lp.Env[ct.Wrap];
                c.Add("info",
                    "loopMixed",
                    PlantClipParameterResolver
                        .Phrase(
                            "N-PCL-LOOP-MIXED",
                            lp.Name,
                            PlantClipReferences
                                .ZText(lp.Zb
                                    .Item1,
                                    lp.Zb
                                        .Item2),
                            PlantClipReferences
                                .KnownText(env
                                        .Coverage,
                                    ct.Wrap),
                            PlantClipParameterResolver
                                .R(2
                                   * ct
                                       .Own, 3),
                            ct.At),
                    field: ct.Wrap ==
                           "plant"
                        ? "r.zn0"
                        : "k.zc",
                    tab: "mount",
                    group:
                    ct.Wrap ==
                    "plant"
                        ? "plant"
                        : "stake");
            }

            // Length checks, first match only: unknown needed length, a blank available length,
            // then an available length shorter than needed by more than E. A null available length
            // that is not blank adds nothing.
            if (lp.Lneed is null)
                c.Add("info", "lenUnk",
                    PlantClipParameterResolver
                        .Phrase(
                            "N-PCL-LEN-UNK.2",
                            lp.Name),
                    field: "t.Lb",
                    tab: "mount",
                    group: "strap");
            else if (t.La is null
                     && t.LaBlank)
                c.Add("info", "lenUnk",
                    PlantClipParameterResolver
                        .Phrase(
                            "N-PCL-LEN-UNK",
                            lp.Name,
                            PlantClipParameterResolver
                                .R(lp
                                    .Lneed!
                                    .Value, 2)),
                    field: "t.La",
                    tab: "mount",
                    group: "strap");
            else if (t.La is not null
                     && t.La.Value <
                     lp.Lneed!.Value -
                     E)
                c.Add("error",
                    "lenShort",
                    PlantClipParameterResolver
                        .Phrase(
                            "C-PCL-LEN-SHORT",
                            lp.Name,
                            PlantClipParameterResolver
                                .R(lp
                                    .Lneed!
                                    .Value, 2),
                            PlantClipParameterResolver
                                .R(lp
                                    .Lc!
                                    .Value, 2),
                            PlantClipParameterResolver
                                .R(t
                                    .Lb!
                                    .Value, 2),
                            PlantClipParameterResolver
                                .R(t
                                    .Lt!
                                    .Value, 2),
                            PlantClipParameterResolver
                                .R(
                                    t.La!
                                        .Value, 2)),
                    field: "t.La",
                    tab: "mount",
                    group: "strap");
            // The head box is rebuilt on each loop; hits are reported as an error, and otherwise
            // unknown checks as info.
            lp.Head = PlantClipLoops.HeadBox(
                lp, t, m);
            if (lp.Head is not null)
            {
                PlantClipLoops.HeadHits(
                    lp, refs, m,
                    style);
                if (lp.HeadHits.Count > 0)
                {
                    c.Add("error",
                        "headSpace",
                        PlantClipParameterResolver
                            .Phrase(
                                "C-PCL-HEAD-SPACE",
                                lp.Name,
                                string
                                    .Join("、",
                                        lp
                                            .HeadHits)),
                        field: "t.hh",
                        tab: "mount",
                        group: "strap");
                }
                else if (lp.HeadUnknown.Count
                         > 0)
                {
                    c.Add("info",
                        "headUnk",
                        PlantClipParameterResolver
                            .Phrase(
                                "N-PCL-HEAD-UNK",
                                lp.Name,
                                string.Join(
                                    "；",
                                    lp.HeadUnknown)),
                        field: "t.hw",
                        tab: "mount",
                        group: "strap");
                }
            }

            // For each used reference with a position, the loop's hull distance is compared with
            // every segment in the loop's z range. Inside the hull the gap is distance minus
            // segment radius; outside, the strap thickness is also subtracted.
            foreach (
                var (axRef, gapKey) in
                new (PlantClipAxisReference
                        Reference,
                    string Key)[]
                {
                    (plant, "strapPlant"),
                    (stake, "strapStake")
                })
            {
                if (!axRef.Use)
                    continue;
                if (axRef.C
                    is not { } lc)
                    continue;
                var segs =
                    axRef.Segments(lp.Zb.Item1,
                        lp.Zb.Item2);
                // With no segments in range the gap is stored as null but the cover and unknown
                // spec are still recorded.
                if (segs.Segments.Count == 0)
                {
                    lp.RefGap[axRef.Kind] = new(null, "",
                        segs
                            .Cover,
                        segs
                            .UnknownSpec);
                    continue;
                }

                var hull =
                    lp.Hull.Distance(lc);
                (double G, PlantClipSegment
                        S)? best = null;
                foreach (var seg
                         in segs.Segments)
                {
                    // Example outside the hull: distance 2, thickness 0.5, segment radius 1 gives
                    // 0.5; inside, the same values give 1.
                    var d1 = hull.Inside
                        ? hull.Distance
                          - seg.R
                        : hull.Distance -
                          th - seg.R;
                    if (best is null
                        || d1 < best.Value.G)
                        best = (d1, seg);
                }

                var seatIss =
                    PlantClipReferences
                        .SegmentText(
                            best!.Value.S,
                            axRef.Kind);
                var gap = best!.Value.G;
                lp.RefGap[axRef.Kind] = new(gap, seatIss, segs.Cover, segs.UnknownSpec);
                // Below -E an error is raised, with ".2" appended to the code when the center lies
                // outside the hull. Blame goes to "r.Dn" for a plant node part or "k.Dc" for a
                // stake cap part, otherwise to no field.
                if (gap < -E)
                    c.Add("error", gapKey,
                        PlantClipParameterResolver
                            .Phrase(
                                PlantClipText
                                    .Code(
                                        "error",
                                        gapKey) +
                                (hull.Inside
                                    ? ""
                                    : ".2"),
                                lp.Name,
                                best!.Value
                                    .S.Part ==
                                "base"
                                    ? PlantClipParameterResolver
                                        .Phrase(
                                            "ref." +
                                            axRef
                                                .Kind)
                                    : PlantClipParameterResolver
                                        .Phrase(
                                            best!
                                                .Value
                                                .S
                                                .NameKey(
                                                    axRef
                                                        .Kind)),
                                seatIss,
                                PlantClipParameterResolver
                                    .R(-gap, 4)),
                        field:
                        axRef.Kind ==
                        "plant"
                            ? best!.Value
                                .S
                                .Part ==
                              "node"
                                ? "r.Dn"
                                : null
                            : best!.Value.S
                              .Part ==
                          "cap"
                                ? "k.Dc"
                                : null,
                        tab: "mount",
                        group:
                        axRef.Kind ==
                        "plant"
                            ? best!.Value
                                .S
                                .Part ==
                              "node"
                                ? "plant"
                                : "strap"
                            : best!.Value.S
                              .Part ==
                          "cap"
                                ? "stake"
                                : "strap");
            }

            // Contact note for the plant loop in contact mode, naming the first contact location
            // or the stem when there are none.
            if (lp.Id == "plant"
                && t.PlantLoop == "contact")
                c.Add("info",
                    "loopContact",
                    PlantClipParameterResolver
                        .Phrase(
                            "N-PCL-LOOP-CONTACT",
                            lp.Name,
                            lp.Contact.Count
                            > 0
                                ? lp
                                    .Contact[
                                        0]
                                    .At
                                : PlantClipParameterResolver
                                    .Phrase(
                                        "ref.stem")),
                    field: "t.pm",
                    tab: "mount",
                    group: "strap");
            // When the obstacle box overlaps the loop's z range, the band between the hull offset
            // by the strap thickness and the hull itself is tested against the obstacle rectangle.
            if (refs.Obstacle.Box is
                    {
                        } ob
                && PlantClipReferences
                    .Overlaps((ob.ZMin, ob.ZMax),
                        lp.Zb.Item1,
                        lp.Zb.Item2))
            {
                var outer =
                    Clipper2Lib.Clipper.Difference(
                        PlantClipPlanar.Path(
                            lp.Hull.Polyline(
                                th)),
                        PlantClipPlanar.Path(
                            lp.Hull.Polyline(0)),
                        Clipper2Lib.FillRule.NonZero);
                var box = new Planter
                    .PlanterRegion(Planter
                        .PlanterPlanar.Rect(
                            ob.Min, ob.YMin,
                            ob.Max, ob.YMax),
                    [],
                    (ob.Max - ob.Min) *
                    (ob.YMax - ob.YMin));
                if (PlantClipPlanar.Overlap(
                        PlantClipPlanar.ToRegions(
                            outer),
                        [box]))
                    c.Add("error",
                        "strapHit",
                        PlantClipParameterResolver
                            .Phrase(
                                "C-PCL-STRAP-HIT",
                                lp.Name),
                        field: "ob.x0",
                        tab: "mount",
                        group: "obst");
            }
        }

        // Spacing is measured only when exactly two loops are built: the smallest boundary
        // distance of each hull's points to the other, with overlapping hulls stored as -1 and
        // reported as crossing.
        var built = model.Loops
            .Where(lp => lp.Built)
            .ToList();
        if (built.Count
            == 2)
        {
            var h1 = built[0].Hull
                .Polyline(th);
            var h2 = built[1].Hull
                .Polyline(th);
            var gap =
                double.PositiveInfinity;
            foreach (var p in h1)
                gap = Math.Min(gap,
                    Planter.PlanterPlanar
                        .BoundaryDistance(p,
                            h2));
            foreach (var p in h2)
                gap = Math.Min(gap,
                    Planter.PlanterPlanar
                        .BoundaryDistance(p,
                            h1));
            var cross =
                PlantClipPlanar.Overlap(
                    [new(h1, [], 0)],
                    [new(h2, [], 0)]);
            model.LoopGap = cross
                ? -1
                : gap;
            if (cross)
                c.Add("error",
                    "strapCross",
                    PlantClipParameterResolver
                        .Phrase(
                            "C-PCL-STRAP-CROSS",
                            built[
                                0].Name,
                            built[
                                1]
                                .Name),
                    field: "s.res",
                    tab: "shape",
                    group: "slot");
        }

        // Informational note for S02 with the window off, independent of the loops.
        if (style == "S02"
            && !m.Window)
            c.Add("info",
                "strapAxial",
                PlantClipParameterResolver
                    .Phrase(
                        "N-PCL-STRAP-AXIAL"),
                field: "s.win",
                tab: "shape",
                group: "close");
    }

    /// <summary>
    /// Checks whether members fit the device separately and together. Sizes are print sizes per
    /// member; "row" lays them along X with 5 between each, "col" along Y, and both must fit the
    /// device height. Example [30,20,10] and [40,15,12]: row 75 by 20 by 12, column 40 by 40 by 12.
    /// </summary>
    public static PlantClipPlateFit
        PlateFit(PlantClipModel model,
            PlantClipDevice dev)
    {
        var roles = model.Members;
        var sizes = roles
            .Select(r =>
                model.PrintSize(r))
            .ToList();
        var separate = sizes
            .Select(dev.Fits)
            .ToList();
        // With fewer than two members the overall fit is simply the first member's fit, false when
        // there are none, and the layout text is empty.
        if (roles.Count < 2)
            return new(separate,
                separate.Count > 0
                && separate[0], "",
                sizes);
        var rowLength = sizes.Sum(sm
                            => sm[0])
                        + 5 *
                        (sizes.Count - 1);
        var rowW = sizes.Max(sm
            => sm[1]);
        var rowH = sizes.Max(sm
            => sm[2]);
        var colW = sizes.Max(sm
            => sm[0]);
        var colLength = sizes.Sum(sm
                            => sm[1])
                        + 5 *
                        (sizes.Count - 1);
        // Each bound allows 1e-9 above the device size; row wins over column when both fit.
        var rowFits = rowLength
                      <= dev.X + 1e-9
                      && rowW <= dev.Y +
                      1e-9
                      && rowH <= dev.Z +
                      1e-9;
        var colFits = colW <=
                      dev.X + 1e-9
                      && colLength <=
                      dev.Y + 1e-9
                      && rowH <= dev.Z +
                      1e-9;
        return new(separate,
            rowFits || colFits,
            rowFits
                ? "row"
                : colFits
                    ? "col"
                    : "none", sizes);
    }
}
