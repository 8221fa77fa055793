/*
 * Turns one set of cookie-cutter inputs into a complete evaluation result and keeps a small
 * process-wide cache of finished results. Evaluate resolves the parameters and builds the planar
 * model. It then builds a solid for the cutter and, for S02 with stamp layers, for the stamp.
 * After that it derives sizes, thin dimensions, relation findings from the process core, and
 * material and handle checks, and Finish fills evidence and status on every exit. EvaluateCached
 * and EvaluateAsync place that work behind one semaphore and a string key built by CacheKey.
 * RelationIssue and the name helpers turn process-core findings into issues whose details are
 * phrases.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using Clipper2Lib;
using TorviNia.Core.Templates;

using static TorviNia.Core.Templates.CookieCutterParameterResolver;

namespace TorviNia.Geometry.Templates.CookieCutter;

/// <summary>
/// 纯输入评估。进程缓存只保存完整结果。
/// </summary>
public static class CookieCutterEvaluator
{
    /// <summary>
    /// Tolerance for the press check and the handle-height comparison further down.
    /// </summary>
    public const double Eps = 1e-7;
    /// <summary>
    /// Upper bound on cached results; after each insert the oldest keys are removed until the count
    /// is back at this limit.
    /// </summary>
    private const int CacheLimit = 32;
    /// <summary>
    /// Keys are compared ordinally, so two keys match only when CacheKey produced the exact same
    /// characters.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CookieCutterEvaluation> Cache = new(StringComparer.Ordinal);
    /// <summary>
    /// Records keys in insertion order so that eviction removes the oldest result first; only keys
    /// that TryAdd actually stored are queued here.
    /// </summary>
    private static readonly ConcurrentQueue<string> CacheOrder = new();
    /// <summary>
    /// Lets only one evaluation run at a time across the whole process, whatever thread or task
    /// calls in.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// AsyncLocal keeps a test delay within the calling async flow, so evaluations started
    /// elsewhere in parallel never see it.
    /// </summary>
    private static readonly AsyncLocal<TimeSpan?> SlowEvaluation = new();

    /// <summary>只供确定性测试模拟慢求值；不改变桌面运行路径上的默认行为。</summary>
    public static IDisposable SlowEvaluationForTests(TimeSpan delay)
    {
        // Saves the previous delay so that disposing a nested scope restores the outer scope's
        // value instead of clearing it.
        TimeSpan? before = SlowEvaluation.Value;
        SlowEvaluation.Value = delay;
        return new Scope(() => SlowEvaluation.Value = before);
    }

    private sealed class Scope(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }

    public static void ClearCaches()
    {
        // Both the map and the order queue are emptied together; a key left only in the queue
        // would be dequeued later and TryRemove would find nothing.
        Cache.Clear();
        CacheOrder.Clear();
        // The geometry and process caches are cleared too, so the next evaluation recomputes every
        // stage rather than reusing earlier pieces.
        CookieCutterGeometryCache.Clear();
        CookieCutterProcess.ClearCache();
    }

    public static CookieCutterEvaluation EvaluateCached(
        CookieCutterInputs inputs,
        CookieCutterDevice? device = null,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // The key is computed before any locking; a hit here returns without touching the gate.
        string key = CacheKey(inputs, device);
        if (Cache.TryGetValue(key, out var cached)) return cached;

        // Waiting sits outside the try, so a cancellation while waiting throws without calling
        // Release on a gate that was never taken.
        Gate.Wait(token);
        try
        {
            // Checked again after entering, because another caller may have stored this key while
            // this one was waiting.
            if (Cache.TryGetValue(key, out cached)) return cached;
            // The test delay runs while the gate is held, which lets tests see other callers
            // blocked behind a slow evaluation.
            if (SlowEvaluation.Value is { } delay) Task.Delay(delay, token).GetAwaiter().GetResult();
            var fresh = Evaluate(inputs, device, token);
            // Pending results and results built under test overrides are returned but never
            // stored; a failed TryAdd on a duplicate key also skips the enqueue.
            if (!fresh.Pending
                && !CookieCutterSolid.HasTestOverride
                && !CookieCutterTestFixtures.HasOverride
                && Cache.TryAdd(key, fresh))
            {
                CacheOrder.Enqueue(key);
                // Example: storing the 33rd distinct key makes Count 33, so one key, the oldest
                // queued, is dequeued and removed, leaving 32.
                while (Cache.Count > CacheLimit && CacheOrder.TryDequeue(out var evicted))
                    Cache.TryRemove(evicted, out _);
            }
            return fresh;
        }
        finally
        {
            Gate.Release();
        }
    }

    public static Task<CookieCutterEvaluation> EvaluateAsync(
        CookieCutterInputs inputs,
        CookieCutterDevice? device = null,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // Runs the cached path on the thread pool; if the token is already cancelled the task ends
        // cancelled without evaluating.
        return Task.Run(() => EvaluateCached(inputs, device, token), token);
    }

    /// <summary>只检索已有结果。命中仍是完整的求值结果，绝不挂一个不完整的次级结果。</summary>
    public static CookieCutterEvaluation? TryCached(CookieCutterInputs inputs, CookieCutterDevice? device = null)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // A pure lookup that takes no gate and does no evaluation; on a miss the caller gets null.
        return Cache.TryGetValue(CacheKey(inputs, device), out var value) ? value : null;
    }

    /// <summary>规范化输入与原始输入文本分别作为身份分片。</summary>
    public static string CacheKey(CookieCutterInputs inputs, CookieCutterDevice? device)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // The key starts from the resolved input key, and raw entries follow sorted ordinally, so
        // dictionary order cannot change it. Example: raw {b=2, a=1} appends "|raw:a=1|raw:b=2".
        var key = new StringBuilder(CookieCutterParameterResolver.InputKey(inputs.Values));
        if (inputs.Raw is { Count: > 0 } raw)
            foreach (var (itemKey, raw1) in raw.OrderBy(p => p.Key, StringComparer.Ordinal))
                key.Append("|raw:").Append(itemKey).Append('=').Append(raw1);
        // A missing text or rule is written as "-", so a null text and a null rule each still
        // produce a fixed segment.
        key.Append("|tx:").Append(inputs.Text?.Key ?? "-");
        key.Append("|store:").Append(CookieCutterGeometryCache.StoreId(inputs.Store));
        key.Append("|dev:").Append((device ?? CookieCutterDevice.Default).Key);
        // Both the requested rule and the geometry-rule epoch go into the key, so a change of
        // epoch makes every older key miss.
        key.Append("|rule:").Append(inputs.Rule?.ToString(CultureInfo.InvariantCulture) ?? "-")
            .Append(':').Append(CookieCutterGeometryRules.Epoch);
        // The current check-rule value is part of the key as well, so results from a different
        // check rule are never reused.
        key.Append("|ck:").Append(CookieCutterCheckRules.Current);
        return key.ToString();
    }

    public static CookieCutterEvaluation Evaluate(
        CookieCutterInputs inputs,
        CookieCutterDevice? device = null,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        try
        {
            // Cancellation passes through unchanged; every other exception is caught and reported
            // as a result instead.
            return EvaluateCore(inputs, device, token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The fallback result carries the values, raw inputs, resolved spec and device, but no
            // rule or model.
            var result = new CookieCutterEvaluation { Values = inputs.Values, Raw = inputs.Raw,
                Spec = CookieCutterParameterResolver.Resolve(inputs.Values, inputs.Raw), Device = device ?? CookieCutterDevice.Default };
            // A single "internal" issue carries the exception message. Only the status builder
            // runs here, so evidence is not filled on this path.
            result.Issues.Add(CookieCutterIssue.Create("internal", details: [ex.Message]));
            CookieCutterStatusBuilder.Build(result);
            return result;
        }
    }

    private static CookieCutterEvaluation EvaluateCore(
        CookieCutterInputs inputs,
        CookieCutterDevice? device,
        CancellationToken token)
    {
        // A test hook may throw here; Evaluate turns that exception into the "internal" issue.
        CookieCutterTestFixtures.ThrowIfRequested();
        var values = inputs.Values;
        var spec = CookieCutterParameterResolver.Resolve(values, inputs.Raw);
        // No requested rule means the current geometry rule is used.
        int rule = inputs.Rule ?? CookieCutterGeometryRules.Current;
        var result = new CookieCutterEvaluation { Values = values, Raw = inputs.Raw, Spec = spec, Rule = rule, Device = device ?? CookieCutterDevice.Default };
        // An unknown rule stops evaluation before any geometry is built, leaving only the
        // "geoRule" issue.
        if (!CookieCutterGeometryRules.IsKnown(rule))
        {
            result.Issues.Add(CookieCutterIssue.Create("geoRule", details: [rule.ToString(CultureInfo.InvariantCulture)]));
            Finish(result, inputs);
            return result;
        }

        foreach (var basic in spec.Issues)
        {
            // Only "range" issues are looked up in the field errors; every other code gets a null
            // field and is copied as-is with its native code.
            string? field = basic.Code == "range" ? basic.Field : null;
            // If no field error matches, the default entry has a null Key, and the original issue
            // is copied unchanged.
            var fieldError = field == null ? default : spec.FieldErrors.FirstOrDefault(e => e.Key == field);
            // A matched range issue is rebuilt with the field as its tab, the field label and
            // error code as details, and the original tab and group as location.
            result.Issues.Add(fieldError.Key == null
                ? new CookieCutterIssue(basic.Code, CookieCutterTemplateDefinition.NativeCode(basic.Code, basic.Level), basic.Level,
                    basic.Tab, basic.Group, basic.Field, basic.Code, Array.Empty<string>(), basic.Message)
                : CookieCutterIssue.Create("range", tab: fieldError.Key, details: [CookieCutterTemplateDefinition.FieldLabel(fieldError.Key), fieldError.Code],
                    location: (basic.Tab, basic.Group)));
        }
        // When the spec is not ready for geometry, the result keeps only the parameter issues and
        // skips model building.
        if (!spec.GeometryReady) { Finish(result, inputs); return result; }

        token.ThrowIfCancellationRequested();
        var model = CookieCutterModel.Build(spec, inputs.Text, inputs.Store, token);
        result.Model = model;
        result.Issues.AddRange(model.Issues);
        result.Pending = model.Pattern?.TextPending ?? false;
        // Counts points over all paths of Omega and the pattern region. Going over 60000 adds an
        // issue but does not by itself stop the build.
        int edges = model.Omega.Sum(p => p.Count) + model.PatternRegion.Sum(p => p.Count);
        result.Edges = edges;
        if (edges > 60000)
            result.Issues.Add(CookieCutterIssue.Create("edgeBudget", details:
                [edges.ToString("N0", CultureInfo.InvariantCulture), 60000.ToString("N0", CultureInfo.InvariantCulture)]));
        // Solids are built only with no error other than "range", at least one cutter layer, and
        // no pending text. Range errors alone do not block the build.
        if (result.Issues.Any(i => i.IsError && i.Code != "range") || model.Cutter.Count == 0 || result.Pending)
        { Finish(result, inputs); return result; }

        token.ThrowIfCancellationRequested();
        var position = CookieCutterMaterial.Position(spec);
        result.Position = position;
        var parts = new Dictionary<string, CookieCutterMemberResult>(StringComparer.Ordinal);
        // Builds one member's solid and stores it with its Z offset. It reports "meshInvalid" with
        // at most two problems, or "island" when a valid solid has other than one component.
        void Build(string role, IReadOnlyList<CookieCutterLayer> layers, double offset)
        {
            var solid = CookieCutterSolid.Build(role, layers, token);
            parts[role] = new() { Role = role, Layers = layers, Solid = solid, OffsetZ = offset };
            if (!solid.Valid)
                result.Issues.Add(CookieCutterIssue.Create("meshInvalid", details:
                    [CookieCutterTemplateDefinition.RoleName(role), string.Join("；", solid.Problems.Take(2))]));
            else if (solid.Components != 1)
                result.Issues.Add(CookieCutterIssue.Create("island", details:
                    [CookieCutterTemplateDefinition.RoleName(role), solid.Components.ToString(CultureInfo.InvariantCulture)]));
        }
        Build("cutter", model.Cutter, position.Zc);
        // A stamp solid exists only for S02 and only when the model produced stamp layers.
        if (spec.IsS02 && model.Stamp != null) Build("stamp", model.Stamp, position.B);
        result.Parts = parts;
        // Members follow the order given for the structure, keeping only roles that were actually
        // built here.
        result.Members = [.. CookieCutterTemplateDefinition.MembersOf(spec.Structure)
            .Where(parts.ContainsKey)];
        result.Drawable = true;
        // The envelope is the union of the world boxes of every built member.
        var envelope = result.Members.Select(m => parts[m].WorldBox).Aggregate((a, b) => a.Union(b));
        result.EnvelopeBox = envelope;
        result.EnvelopeSize = envelope.Size;
        // The small margin above 90 means a size of exactly 90 is not flagged; 90.0000001 is.
        result.Default90 = result.Members.Any(m => parts[m].Size.Any(s => s > 90.000000001))
            || envelope.Size.Any(s => s > 90.000000001);
        if (result.Default90)
        {
            string why = string.Join("；", result.Members.Select(m =>
                CookieCutterTemplateDefinition.RoleName(m) + " " + Size(parts[m].Size)));
            // The extra phrase about the union size is appended only when more than one member was
            // built.
            if (result.Members.Count > 1) why += CookieCutterParameterResolver.Phrase("def90.union", Size(envelope.Size));
            result.Issues.Add(CookieCutterIssue.Create("def90", details: [why]));
        }

        // Returns width and height of a region's bounds, or [0, 0] when the region has no bounds.
        double[] Extent(Paths64 region)
        {
            var bounds = CookieCutterPlanar.Bounds(region);
            return bounds == null ? [0, 0] : [bounds.Value.Width, bounds.Value.Height];
        }
        // Uses the first wall layer; failing that, the second-to-last layer. Example: 5 layers
        // give index 3, and a single layer clamps to index 0.
        var thinHost = model.Cutter.FirstOrDefault(l => l.Kind == CookieCutterLayerKind.CutterWall)
            ?? model.Cutter[Math.Max(0, model.Cutter.Count - 2)];
        // Extents in order: Omega, the chosen wall host, the last and first cutter layers, then
        // the base plate or null. They are followed by H and the stamp's Z size, or null.
        result.Dims = new CookieCutterDims(
            Extent(model.Omega),
            Extent(thinHost.Region),
            Extent(model.Cutter[^1].Region),
            Extent(model.Cutter[0].Region),
            model.BasePlate != null ? Extent(model.BasePlate) : null,
            spec.Cutter.H, parts.TryGetValue("stamp", out var stampPart) ? stampPart.Size[2] : null);
        // Stamp and inner values are recorded only for S02, and the inner width only when a
        // pattern region exists.
        double? stampBt = spec.IsS02 ? spec.Stamp.Tb : null;
        double? innerWidth = spec.IsS02 && model.PatternRegion.Count > 0 ? spec.Inner.Width : null;
        // Missing values count as +infinity so they never win the minimum. Example: Te 0.8, Tw
        // 1.2, no stamp or inner gives 0.8.
        result.Thin = (spec.Cutter.Te, spec.Cutter.Tw, stampBt, innerWidth,
            new[] { spec.Cutter.Te, spec.Cutter.Tw, stampBt ?? double.PositiveInfinity, innerWidth ?? double.PositiveInfinity }.Min());
        token.ThrowIfCancellationRequested();
        result.Relations = Relations(model, spec, token);
        result.Issues.AddRange(result.Relations.Issues);

        // The material state chooses the branch: "off" and "unknown" each add one issue, and any
        // other state runs the depth, imprint and height checks.
        var material = CookieCutterMaterial.Evaluate(spec, position);
        result.Material = material;
        if (material.State == "off") result.Issues.Add(CookieCutterIssue.Create("matOff"));
        else if (material.State == "unknown") result.Issues.Add(CookieCutterIssue.Create("matUnk", details:
            [Phrase(material.Why), R(spec.Inner.Relief), position.DemoPosition ? Phrase("matUnk.demo") : ""]));
        else
        {
            if (spec.IsS02)
            {
                // For S02, the depth found is checked against the relief goal. "bad" shows D less
                // the error when the error is positive, and "unconf" shows the D±error range.
                double goal = spec.Inner.Relief;
                if (material.State == "bad") result.Issues.Add(CookieCutterIssue.Create("depthGoal", tab: "k.d", details:
                    [R(goal), R(material.D) + (material.ErrorD > 0 ? "−" + R(material.ErrorD) : "")]));
                else if (material.State == "unconf") result.Issues.Add(CookieCutterIssue.Create("depthUnconf", tab: "k.d", details:
                    [R(goal), R(material.D - material.ErrorD), R(material.D + material.ErrorD)]));
                // No press beyond Eps means the stamp leaves no imprint.
                if (material.Press <= Eps) result.Issues.Add(CookieCutterIssue.Create("noImprint", tab: "m.B", details:
                    [R(material.B), R(material.Tip), R(material.D)]));
            }
            // "cutterLow" takes precedence; "gripLow" is checked only when the cutter is not low.
            if (material.CutterLow) result.Issues.Add(CookieCutterIssue.Create("cutterLow", tab: "c.H", details:
                [R(spec.Cutter.H), material.ErrorD > 0 ? Phrase("cutterLow.err") : "", R(material.D + material.ErrorD)]));
            else if (material.GripLow) result.Issues.Add(CookieCutterIssue.Create("gripLow", tab: "c.hg", details:
                [R(spec.Cutter.H - spec.Cutter.Hg), R(material.D + material.ErrorD)]));
        }
        if (spec.IsS02 && parts.ContainsKey("stamp"))
        {
            // Example: B 10, Tb 2, Hh 20 put the handle top at 32. With Zc 0 and H 30 the meeting
            // height is 30, so the gap is 2 and no issue is raised.
            double handleTop = position.B + spec.Stamp.Tb + spec.Stamp.Hh;
            double meetZ = position.Zc + spec.Cutter.H;
            result.Handle = (handleTop, meetZ, handleTop - meetZ);
            if (handleTop <= meetZ + Eps)
                result.Issues.Add(CookieCutterIssue.Create("handleLow", tab: "k.hh",
                    details: [R(handleTop), R(meetZ)]));
        }
        // Every evaluation that reaches this point carries this issue.
        result.Issues.Add(CookieCutterIssue.Create("realUnverified"));
        Finish(result, inputs);
        return result;
    }

    /// <summary>
    /// Called on every non-exception exit of EvaluateCore. It records one evidence entry per
    /// evidence kind, then builds the status from the complete issue list.
    /// </summary>
    private static void Finish(CookieCutterEvaluation result, CookieCutterInputs inputs)
    {
        var facts = result.Facts;
        foreach (var kind in CookieCutterTemplateDefinition.EvidenceKinds)
            result.Evidence[kind] = RecordState(result.Values, facts, kind, inputs.Raw);
        CookieCutterStatusBuilder.Build(result);
    }

    /// <summary>把工艺核心的结果接到已有的发现与界线词汇上。</summary>
    private static CookieCutterRelationOutcome Relations(
        CookieCutterModel model, CookieCutterSpec spec, CancellationToken token)
    {
        // Runs the process core on the spec, Omega and the cutter and stamp layers; each of its
        // issues is then translated through RelationIssue.
        var core = CookieCutterProcess.Evaluate(
            CookieCutterRelationInput.FromSpec(spec, model.Omega, model.Cutter, model.Stamp), token);

        var issues = core.Issues.Select(i => RelationIssue(i, core)).ToList();
        string fitWhy = "";
        // The fit text combines position and error, then separation when the fit is Off, or
        // clearance unless the input was invalid.
        if (core.Fit is { } fit)
            fitWhy = FitAt(fit) + FitError(fit)
                + (fit.Status == CookieCutterFitStatus.Off
                    ? "；" + G(fit.Base.Separation0)
                    : fit.InputInvalid ? "" : "；" + G(fit.Clearance));
        // Lists only non-mirror phases, each with its length, joined with "、".
        string pathWhy = string.Join("、", core.Phases
            .Where(ph => !ph.Mirror).Select(ph => Phrase("path." + ph.Code) + " " + R(ph.Length)));
        return new CookieCutterRelationOutcome(true, core.Fit?.Code ?? "na", core.Code, issues)
        {
            Detail = core,
            FitWhy = fitWhy,
            PathWhy = pathWhy,
            HasPossible = core.Rows.Any(x => x.Poss.Count > 0),
        };
    }

    private static string FitAt(CookieCutterFitResult f)
        => Phrase("fit.at", R(f.Sx), R(f.Sy));

    private static string FitError(CookieCutterFitResult f)
        => f.HasError ? Phrase("fit.err", R(f.ErrorX), R(f.ErrorY)) : "";

    private static CookieCutterIssue RelationIssue(CookieCutterRelationIssue i, CookieCutterProcessResult rel)
    {
        // Every relation issue is placed on the "mold" tab within the issue's own group.
        var location = ("mold", i.Group);
        var fit = rel.Fit;
        // Each case that lacks its fit or row data falls through to the generic issue at the end,
        // which carries only the code, field and level.
        switch (i.Code)
        {
            case "fitHit":
                if (fit != null)
                {
                    var hit = fit.HitLayers;
                    // Only the first hit layer's G0 is used. A negative finite value is shown as a
                    // positive overlap; for example, G0 of -0.3 shows as 0.3.
                    double over = hit.Count > 0 ? hit[0].G0 : double.NaN;
                    string reached = over < 0 && double.IsFinite(over) ? Phrase("fitHit.over", G(-over)) : "";
                    return CookieCutterIssue.Create("fitHit", tab: i.Field, details:
                        [LayerNames(hit.Select(l => l.Layer)), FitAt(fit), FitError(fit), reached], level: i.Level, location: location);
                }
                break;
            case "fitPoss":
                if (fit != null)
                {
                    var poss = fit.PossibleLayers;
                    var range = poss.Count > 0 ? poss[0].Range : (CookieCutterSignRange?)null;
                    // The witness phrase appears only when the first possible layer has both a
                    // positive and a negative sample, and the negative value is shown negated.
                    string witness = range is { Positive: { } p, Negative: { } n }
                        ? Phrase("fitPoss.witness", R(p.X), R(p.Y), G(p.Value), R(n.X), R(n.Y), G(-n.Value)) : "";
                    return CookieCutterIssue.Create("fitPoss", tab: i.Field, details:
                        [LayerNames(poss.Select(l => l.Layer)), FitAt(fit), FitError(fit), witness], level: i.Level, location: location);
                }
                break;
            case "fitUnconf":
                if (fit != null)
                    return CookieCutterIssue.Create("fitUnconf", tab: i.Field, details: [FitAt(fit), FitError(fit)], level: i.Level, location: location);
                break;
            case "notAligned":
                if (fit != null)
                    return CookieCutterIssue.Create("notAligned", tab: i.Field, details: [FitAt(fit), G(fit.Base.Separation0)], level: i.Level, location: location);
                break;
            case "fitTouch":
                if (fit != null)
                    return CookieCutterIssue.Create("fitTouch", tab: i.Field, details: [FitAt(fit)], level: i.Level, location: location);
                break;
            case "pathInput":
                return CookieCutterIssue.Create("pathInput", tab: i.Field, details: [string.Join("、",
                    rel.InputErrors.Select(CookieCutterTemplateDefinition.FieldLabel))], level: i.Level, location: location);
            case "pathHit":
                if (i.Row is { } row)
                {
                    var e = row.Error;
                    // The cover is said to differ when any error component along X, Y or Z is
                    // positive.
                    bool coverDiffers = e.HasValue && (e.Value.X > 0 || e.Value.Y > 0 || e.Value.Z > 0);
                    string cov = row.Cover.Count > 0
                        ? Phrase("pathHit.cover", LayerNames(row.Used), coverDiffers ? Phrase("pathHit.coverEmpty") : "") : "";
                    if (row.Joint.Count > 0)
                        cov += Phrase("pathHit.joint", CookieCutterIntervals.Text(row.Joint), LayerNames(row.JointLayers));
                    string poss = row.Poss.Count > 0 ? Phrase("pathHit.poss", CookieCutterIntervals.Text(row.Poss)) : "";
                    return CookieCutterIssue.Create("pathHit", tab: i.Field,
                        details: [RowTag(row), CookieCutterIntervals.Text(row.Hit), cov, poss], level: i.Level, location: location)
                        with { Subject = RowName(row) };
                }
                break;
            case "pathPoss":
                if (i.Row is { } possRow)
                {
                    var er = possRow.Error;
                    // Error components are joined with "／"; a row without an error shows "0".
                    string evx = er is { } evv
                        ? string.Join("／", new[] { evv.X, evv.Y, evv.Z }.Select(x => R(x)))
                        : "0";
                    return CookieCutterIssue.Create("pathPoss", tab: i.Field,
                        details: [RowTag(possRow), evx, CookieCutterIntervals.Text(possRow.Poss)], level: i.Level, location: location)
                        with { Subject = RowName(possRow) };
                }
                break;
            case "pathPTouch":
                if (i.Row is { } pRow)
                    return CookieCutterIssue.Create("pathPTouch", tab: i.Field,
                        details: [RowTag(pRow), CookieCutterIntervals.Text(pRow.PTouch)], level: i.Level, location: location)
                        with { Subject = RowName(pRow) };
                break;
            case "refUnk":
                if (i.Row is { } refRow)
                    return CookieCutterIssue.Create("refUnk", tab: i.Field,
                        details: [RowName(refRow), Phrase("refUnk." + (refRow.Why ?? "unk"))], level: i.Level, location: location)
                        with { Subject = RowName(refRow) };
                break;
        }
        return CookieCutterIssue.Create(i.Code, tab: i.Field, level: i.Level, location: location);
    }

    private static string RowTag(CookieCutterPathRow r)
        => Phrase("path.tag", Phrase("path." + (r.Phase == CookieCutterPhaseId.Cut ? "cut" : "stamp")),
            ObjectName(r), MemberName(r));

    private static string RowName(CookieCutterPathRow r) => ObjectName(r) + "·" + MemberName(r);

    private static string ObjectName(CookieCutterPathRow r) => Phrase("path.obj." + r.Kind) + (r.Hold ? Phrase("path.hold") : "");

    /// <summary>
    /// Only the Stamp member maps to the stamp role; every other member is named as the cutter.
    /// </summary>
    private static string MemberName(CookieCutterPathRow r)
        => CookieCutterTemplateDefinition.RoleName(r.Member == CookieCutterMember.Stamp ? "stamp" : "cutter");

    /// <summary>定位文字所需的层名称。</summary>
    public static string LayerName(CookieCutterLayerRef layer)
    {
        // A phrase keyed by the layer's part takes priority; edge layers show a 1-based step, so
        // Step 0 shows as 1, next to the fixed 8.
        string part = "layer." + layer.Part;
        if (CookieCutterParameterResolver.Phrases.ContainsKey(part))
            return layer.Kind == CookieCutterLayerKind.CutterEdge
                ? Phrase(part, (layer.Step + 1).ToString(CultureInfo.InvariantCulture),
                    8.ToString(CultureInfo.InvariantCulture))
                : Phrase(part);
        // Without a phrase the name comes from the layer kind, and any kind not listed gets the
        // final default name.
        return layer.Kind switch
        {
            CookieCutterLayerKind.CutterEdge => "刃口过渡" + (layer.Step + 1).ToString(CultureInfo.InvariantCulture) + "/"
                                                 + 8.ToString(CultureInfo.InvariantCulture),
            CookieCutterLayerKind.CutterWall => "主壁", CookieCutterLayerKind.CutterGrip => "握边",
            CookieCutterLayerKind.StampRelief => "印纹", CookieCutterLayerKind.StampBase => "底板",
            CookieCutterLayerKind.StampRoot => "握柄根部加强", _ => "握柄",
        };
    }

    public static string LayerNames(IEnumerable<CookieCutterLayerRef> layers)
    {
        ArgumentNullException.ThrowIfNull(layers);
        // Names are joined with "、" in the order given.
        return string.Join("、", layers.Select(LayerName));
    }
}
