/*
 * Turns stencil inputs into one StencilEvaluation that product code and diagnostics both read. The
 * cached entry points build a string key from the inputs, device, rule epoch, check rules and
 * fixture key. Finished results are kept in a 32-entry concurrent map, and a one-slot semaphore
 * lets only one fresh evaluation run at a time. Evaluate wraps EvaluateCore, which stops early on
 * an unknown rule, unready geometry, blocking errors, missing material or layers, or pending text.
 * Otherwise it builds the solid, checks it, measures it and runs relations, and each of these
 * paths ends in Finish. Any exception other than cancellation becomes an "internal" error result.
 */
using System.Collections.Concurrent;
using System.Globalization;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>网版评估入口：产品与诊断共用同一份结果。</summary>
public static class StencilEvaluator
{
    public const double Eps = 1e-7;
    /// <summary>
    /// Upper bound on cached evaluations; once an add pushes the count past it, the oldest keys in
    /// insertion order are evicted.
    /// </summary>
    private const int CacheLimit = 32;
    private static readonly ConcurrentDictionary<string, StencilEvaluation> Cache =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Keys in the order they were added, enqueued only when TryAdd succeeds, so eviction walks the
    /// same keys the map holds.
    /// </summary>
    private static readonly ConcurrentQueue<string> CacheOrder = new();
    /// <summary>
    /// One permit: only one evaluation runs at a time across all threads, while cache hits on the
    /// fast path skip it.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// AsyncLocal, so the delay follows the caller's execution context, including tasks started
    /// from it, and not other callers.
    /// </summary>
    private static readonly AsyncLocal<TimeSpan?> SlowEvaluation = new();

    /// <summary>仅供测试：把该调用内一切网版评估钉慢。</summary>
    public static IDisposable SlowEvaluationForTests(TimeSpan delay)
    {
        // The previous value is captured so nested scopes unwind to the value that was in force
        // before each one.
        var before = SlowEvaluation.Value;
        SlowEvaluation.Value = delay;
        // Disposing the scope puts back the captured value; it does not clear the delay outright.
        return new Scope(() => SlowEvaluation.Value = before);
    }

    private sealed class Scope : IDisposable
    {
        private readonly Action restore;

        public Scope(Action restore) => this.restore = restore;

        public void Dispose() => restore();
    }

    /// <summary>由输入、设备与规则版本组成的缓存键。</summary>
    public static string CacheKey(StencilInputs inputs, StencilDevice? device)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // The key starts from the resolved parameter key, and each later segment is prefixed with
        // a tag so segments cannot run together.
        var builder = new System.Text.StringBuilder(
            StencilParameterResolver.InputKey(inputs.Values));
        if (inputs.Raw is { Count: > 0 } raw)
        {
            // Raw entries are sorted ordinally so dictionary order never changes the key; {b=2,
            // a=1} gives "|raw:a=1|raw:b=2".
            foreach (var (key, raw0) in raw.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                builder.Append("|raw:").Append(key).Append('=').Append(raw0);
            }
        }
        // An absent text line writes "-", so no text and no second line still yield distinct,
        // stable keys.
        builder.Append("|t1:")
            .Append(inputs.Text?.Line1?.Key ?? "-")
            .Append("|t2:")
            .Append(inputs.Text?.Line2?.Key ?? "-");
        // A null device is keyed as StencilDevice.Default, so both share one cache entry.
        builder.Append("|dev:").Append((device ?? StencilDevice.Default).Key);
        // A null rule writes "-", and the geometry rule epoch is appended so results computed
        // under another epoch stop matching.
        builder.Append("|rule:").Append(inputs.Rule?.ToString(CultureInfo.InvariantCulture) ?? "-")
            .Append(':').Append(StencilGeometryRules.Epoch);
        builder.Append("|ck:").Append(StencilCheckRules.Current);
        builder.Append('|').Append(StencilTestFixtures.Key);
        return builder.ToString();
    }

    /// <summary>
    /// Empties this evaluator's result cache and its order queue, then the shared geometry and
    /// relation caches.
    /// </summary>
    public static void ClearCaches()
    {
        Cache.Clear();
        while (CacheOrder.TryDequeue(out _))
        {
        }
        StencilGeometryCache.ClearAll();
        StencilRelations.ClearCache();
    }

    /// <summary>按入口形状取结果；同稿只做一次，超界即取最旧的退场。</summary>
    public static StencilEvaluation EvaluateCached(
        StencilInputs inputs, StencilDevice? device = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        var key = CacheKey(inputs, device);
        // When a test override is active, the cache is neither read nor written, so overridden
        // results never leak into normal calls.
        var testInput = StencilSolid.HasTestOverride || StencilTestFixtures.HasOverride;
        // The lock-free fast path returns a hit without waiting on the gate.
        if (!testInput && Cache.TryGetValue(key, out var hit))
        {
            return hit;
        }
        // Wait sits outside the try, so a cancelled wait throws without reaching the Release in
        // finally.
        Gate.Wait(token);
        try
        {
            // The lookup is repeated after taking the gate, because another thread may have stored
            // this key while this one waited.
            if (!testInput && Cache.TryGetValue(key, out hit))
            {
                return hit;
            }
            if (SlowEvaluation.Value is { } drill)
            {
                // The test delay runs inside the gate, so it also holds back every other
                // evaluation; the wait honours the token.
                Task.Delay(drill, token).GetAwaiter().GetResult();
            }
            var fresh = Evaluate(inputs, device, token);
            // 事实未到齐的半成品绝不写缓存
            if (!fresh.Pending && !testInput && Cache.TryAdd(key, fresh))
            {
                // Enqueued only after a successful add, so each key enters the queue once per stay
                // in the cache.
                CacheOrder.Enqueue(key);
                // With 32 entries cached, adding a 33rd makes the count 33, so the oldest key is
                // dequeued and removed, leaving 32.
                while (Cache.Count > CacheLimit && CacheOrder.TryDequeue(out var stale))
                {
                    Cache.TryRemove(stale, out _);
                }
            }
            // Results that are pending or come from test input are still returned, just not
            // stored.
            return fresh;
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>把整条重评估丢进线程池。</summary>
    public static Task<StencilEvaluation> EvaluateAsync(
        StencilInputs inputs, StencilDevice? device = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // The whole cached evaluation, including any wait on the gate, runs on a pool thread; a
        // token cancelled before start cancels the task.
        return Task.Run(() => EvaluateCached(inputs, device, token), token);
    }

    /// <summary>只读查询，绝不起评估。</summary>
    public static StencilEvaluation? TryCached(StencilInputs inputs, StencilDevice? device = null)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // Only a lookup: a miss returns null and never starts an evaluation.
        return Cache.TryGetValue(CacheKey(inputs, device), out var hit) ? hit : null;
    }

    /// <summary>
    /// Uncached and outside the gate. Any exception except cancellation is turned into an error
    /// result, so callers get a value instead of an exception.
    /// </summary>
    public static StencilEvaluation Evaluate(
        StencilInputs inputs, StencilDevice? device = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        try
        {
            return EvaluateCore(inputs, device, token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // 上游任一形状健壮性缺陷都不得把界面带挂：
            // 换成一个读得懂的错误态，由调用方照常显示。
            var fault = new StencilEvaluation
            {
                Values = inputs.Values,
                Raw = inputs.Raw,
                Spec = StencilParameterResolver.Resolve(inputs.Values, inputs.Raw),
                Device = device ?? StencilDevice.Default,
                InputKey = CacheKey(inputs, device),
            };
            // The error result carries the exception message as a single "internal" error.
            fault.Issues.Add(new StencilIssue(
                "internal", "error",
                StencilParameterResolver.Phrase("internal", ex.Message), null, null));
            // Status is built directly, without Finish, so this result gets no evidence records.
            StencilStatusBuilder.Build(fault);
            return fault;
        }
    }

    /// <summary>不阻断体检的诊断类错误码。</summary>
    public static IReadOnlySet<string> DiagnosticCodes { get; } = new HashSet<string>(
        ["islandFree", "bridgeFloat", "bridgeDangling", "bridgeTouch", "bridgeCut",
            "contentOut", "holeOut", "holeContent", "holeOverlap"], StringComparer.Ordinal);

    /// <summary>
    /// Each return path goes through Finish; the order of early exits decides which issues a caller
    /// can see.
    /// </summary>
    private static StencilEvaluation EvaluateCore(
        StencilInputs inputs, StencilDevice? device, CancellationToken token)
    {
        // A test fixture can throw here on request, which exercises the error path in Evaluate.
        StencilTestFixtures.ThrowIfRequested();
        var values = inputs.Values;
        var spec = StencilParameterResolver.Resolve(values, inputs.Raw);
        // A null rule falls back to the current rule, while the cache key still records "-" for
        // it.
        var rule = inputs.Rule ?? StencilGeometryRules.Current;
        var result = new StencilEvaluation
        {
            Values = values,
            Raw = inputs.Raw,
            Spec = spec,
            Rule = rule,
            Device = device ?? StencilDevice.Default,
            InputKey = CacheKey(inputs, device)
        };
        // An unknown rule gives a single error and returns before any spec issues are copied.
        if (!StencilGeometryRules.IsKnown(rule))
        {
            result.Issues.Add(new StencilIssue(
                "geoRule", "error",
                StencilParameterResolver.Phrase("geoRule", rule.ToString(CultureInfo.InvariantCulture)),
                null, null));
            Finish(result, inputs);
            return result;
        }
        // 形状事实（P）：几何未就绪即阻断 M
        foreach (var issue in spec.Issues)
        {
            result.Issues.Add(StencilIssueText.FromBasic(issue));
        }
        // Unready geometry returns with only the spec's own issues, before any model is built.
        if (!spec.GeometryReady)
        {
            Finish(result, inputs);
            return result;
        }
        token.ThrowIfCancellationRequested();
        var model = StencilModel.Build(spec, inputs.Text, token);
        result.Model = model;
        result.Edges = model.EdgeCount;
        // Pending text marks the result as unfinished, and EvaluateCached then declines to cache
        // it.
        result.Pending = model.TextPending;
        result.Issues.AddRange(model.Issues);

        // 诊断事实位：只带诊断类错误的稿继续跑体检
        var diagnostic = result.Issues.Any(i =>
            i.IsError && i.Code != "range" && DiagnosticCodes.Contains(i.Code));
        // An error blocks only when its code is neither "range" nor diagnostic; with only
        // "bridgeFloat", diagnostic is true and evaluation continues to the solid.
        if (result.Issues.Any(i => i.IsError && i.Code != "range" && !DiagnosticCodes.Contains(i.Code))
            || !model.HasMaterial || model.Layers.Count == 0 || result.Pending)
        {
            // 有材料却没有层，等于空白切割件——明确的不可用事实
            if (model.HasMaterial && model.Layers.Count == 0)
            {
                // The empty-mesh error is added only when no error exists yet, so an earlier cause
                // is not buried under a second error.
                if (!result.Issues.Any(i => i.IsError))
                {
                    result.Issues.Add(new StencilIssue(
                        "meshInvalid", "error",
                        StencilParameterResolver.Phrase("meshInvalid",
                            StencilParameterResolver.Phrase("meshInvalid.empty")), null, null));
                }
            }
            Finish(result, inputs);
            return result;
        }
        token.ThrowIfCancellationRequested();
        // Set only on paths that reach the solid, marking a drawable result whose only errors are
        // diagnostic.
        result.DiagnosticOnly = diagnostic;
        // When fixtures give layers, plate thickness is the highest layer top Z1; when they give
        // null, it is model.T.
        var layers = StencilTestFixtures.LayersOf(model);
        var plate = StencilSolid.Build(
            model.M,
            layers?.Max(l => l.Z1) ?? model.T,
            token);
        result.Solid = plate;
        result.Members = ["body"];
        // Drawable is set even when the plate turns out invalid; validity is reported as an issue
        // instead.
        result.Drawable = true;
        if (!plate.Valid)
        {
            result.Issues.Add(new StencilIssue(
                "meshInvalid", "error",
                StencilParameterResolver.Phrase(
                    "meshInvalid", StencilIssueText.MeshFaults(plate)),
                null, null));
        }
        else if (plate.Components != 1)
        {
            // Pieces are used only to place the island marker.
            var pieces = StencilMaterial.PiecesOf(model.M);
            // The location is null when the cause is diagnostic or there are no pieces; otherwise
            // it is the centroid of the first piece's outline.
            result.Issues.Add(new StencilIssue(
                "island", "error",
                StencilParameterResolver.Phrase("island",
                    plate.Components.ToString(CultureInfo.InvariantCulture),
                    diagnostic ? StencilParameterResolver.Phrase("island.cause") : ""),
                null, diagnostic | pieces.Count <= 0
                    ? null
                    : CookieCutterPlanar.Centroid(pieces[0].Outer)));
        }
        result.EnvelopeBox = plate.Box;
        var env = plate.Size;
        result.EnvelopeSize = env;
        // The tiny tolerance keeps floating noise from tripping the check: 90.0000000005 passes,
        // 90.01 is flagged as info only.
        result.Default90 = env.Any(s => s > 90.000000001);
        if (result.Default90)
        {
            result.Issues.Add(new StencilIssue(
                "def90", "info",
                StencilParameterResolver.Phrase("def90", StencilParameterResolver.Size(env)), null, null));
        }
        // Dimensions are pure numbers, gathered after the envelope is known.
        result.Dims = Dims(model, plate, env);

        // 相交路由：跑在 M 上
        token.ThrowIfCancellationRequested();
        // Relations run on the model with the fixture layers and taper; their issues keep opening,
        // row, joint and witness for placement.
        result.Relations = StencilRelations.Evaluate(
            StencilRelations.Input(model, layers, StencilTestFixtures.Taper), token);
        foreach (var issue in StencilRelations.Issues(result.Relations))
        {
            result.Issues.Add(issue.Issue with
            {
                Opening = issue.Opening,
                RowName = issue.RowName,
                Joint = issue.Joint,
                Witness = issue.Witness
            });
        }
        // Added on every full evaluation, never on the early returns.
        result.Issues.Add(new StencilIssue(
            "realUnverified", "info",
            StencilParameterResolver.Phrase("realUnverified"), null, null));
        Finish(result, inputs);
        return result;
    }

    /// <summary>参数切换只需要包络尺寸与错误标题；不可绘时尺寸为空。</summary>
    public static StencilSwitchEvaluation SwitchEvaluation(
        StencilInputs inputs, StencilDevice? device = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // Goes through the cache, so switching back to a seen parameter set reuses the stored
        // result.
        var evaluation = EvaluateCached(inputs, device, token);
        return new StencilSwitchEvaluation(
            evaluation.Drawable ? evaluation.EnvelopeSize : null,
            [.. evaluation.Errors.Select(i => i.Head)]);
    }

    /// <summary>给参数切换用的评估器。</summary>
    public static Func<IReadOnlyDictionary<string, TemplateParameterValue>, StencilSwitchEvaluation>
        SwitchEvaluator(
            Func<IReadOnlyDictionary<string, TemplateParameterValue>, StencilInputs>? inputs = null,
            StencilDevice? device = null)
    {
        // Without an input factory, inputs are built from the values alone, with the other two
        // arguments null.
        return values => SwitchEvaluation(
            inputs?.Invoke(values) ?? new StencilInputs(values, null, null), device);
    }

    /// <summary>
    /// Evidence is recorded for each evidence kind before the status is built, so the status can
    /// read it.
    /// </summary>
    private static void Finish(StencilEvaluation r, StencilInputs inputs)
    {
        var facts = r.Facts;
        foreach (var kind in StencilTemplateDefinition.EvidenceKinds)
        {
            r.Evidence[kind] = StencilParameterResolver.RecordState(r.Values, facts, kind, inputs.Raw);
        }
        StencilStatusBuilder.Build(r);
    }

    /// <summary>标注用的尺寸真值（纯数据，零几何体）。</summary>
    private static StencilDims Dims(StencilModel model, StencilSolidResult solid, IReadOnlyList<double> env)
    {
        // Missing outer bounds report [0, 0] for the outline size.
        var outer = CookieCutterPlanar.Bounds(model.O);
        // Only bridges with a placement are measured, since width and length come from it.
        var bridges = model.LiveBridges.Where(x => x.Placement is not null).Select(x => new StencilBridgeDim(
                x.Id, x.Placement!.Value.Width, x.EffectiveWidth, x.Occlusion, x.Placement.Value.Length,
                [x.EndNameA, x.EndNameB]))
            .ToArray();
        // A gap exists only with exactly two holes: centres (0,0) and (3,4) give 5.
        var holeGap = model.Holes.Count == 2
            ? Math.Sqrt(Math.Pow(model.Holes[0].Center.X - model.Holes[1].Center.X, 2)
                        + Math.Pow(model.Holes[0].Center.Y - model.Holes[1].Center.Y, 2))
            : (double?)null;
        var text = new Dictionary<int, IReadOnlyList<double>>();
        // Only lines in the Ok state are kept, keyed by line number, as [width, height].
        foreach (var line in model.Text.Where(line => line.State == HandStampTextLineState.Ok))
        {
            text[line.Line] = new[] { line.Width, line.Height };
        }
        return new StencilDims(outer is { } bounds ? [bounds.Width, bounds.Height] : [0, 0],
            env, model.T, model.AreaM, solid.Volume,
            model.Openings.Sum(o => o.Area), model.Openings.Count(o => !o.Hole),
            model.Openings.Count(o => o.Hole), model.Components, bridges,
            holeGap, text);
    }
}

/// <summary>诊断层事实 → 结构化提示。相交事实由 StencilRelations 自己产出。</summary>
public static class StencilIssueText
{
    /// <summary>P 层已译好的提示直接转成结构化提示。</summary>
    public static StencilIssue FromBasic(StencilBasicIssue basic)
    {
        ArgumentNullException.ThrowIfNull(basic);
        // The field passes through and the location stays null; tab and group override placement.
        return new StencilIssue(
            basic.Code,
            basic.Level,
            basic.Message,
            basic.Field,
            null)
        {
            // 定位按标签页与分组
            PlaceOverride = (basic.Tab, basic.Group)
        };
    }

    /// <summary>把网格诊断译成可行动的话；同一类只列一次，多种则计数。</summary>
    public static string MeshFaults(StencilSolidResult solid)
    {
        ArgumentNullException.ThrowIfNull(solid);
        // Codes are mapped to phrases, an unknown code falls back to the export phrase, and
        // duplicates are removed.
        var kinds = solid.Faults.Select(f => StencilParameterResolver.Phrase(
            f switch
            {
                "mesh.touch" => "meshInvalid.touch",
                "mesh.self" => "meshInvalid.self",
                "mesh.cross" => "meshInvalid.cross",
                "mesh.triangulate" => "meshInvalid.triangulate",
                "mesh.open" => "meshInvalid.open",
                "mesh.nonManifold" => "meshInvalid.nonManifold",
                "mesh.duplicate" => "meshInvalid.duplicate",
                "mesh.winding" => "meshInvalid.winding",
                "mesh.degenerate" => "meshInvalid.degenerate",
                "mesh.volume" => "meshInvalid.volume",
                _ => "meshInvalid.export"
            })).Distinct(StringComparer.Ordinal).ToList();
        // A failed solid with no listed faults still gets the export phrase, so the message is
        // never empty.
        if (kinds.Count == 0)
        {
            kinds.Add(StencilParameterResolver.Phrase("meshInvalid.export"));
        }
        // Up to three kinds are joined; with five, the first three are listed along with the total
        // 5.
        return kinds.Count <= 3
            ? string.Join("；", kinds)
            : StencilParameterResolver.Phrase("meshInvalid.more",
                string.Join("；", kinds.Take(3)), kinds.Count.ToString(CultureInfo.InvariantCulture));
    }
}
