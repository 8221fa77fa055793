using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Threading;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.NapkinRing;

/// <summary>
/// The shared napkin-ring evaluator: resolve → build → edge-budget admission → relations → status,
/// with a bounded result cache.
/// </summary>
public static class NapkinRingEvaluator
{
    public const double Eps = 1e-7;

    /// <summary>The issue codes that travel with a diagnostic-only outcome.</summary>
    public static IReadOnlySet<string> DiagnosticCodes { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "contentOut", "contentRing", "boreHit", "rootGap", "rootTangent", "rootNarrow", "rootCut",
        "residZero", "residThrough", "textFit", "textOut",
    };

    private static readonly ConcurrentDictionary<string, NapkinRingEvaluation> Cache = new(StringComparer.Ordinal);
    private static readonly ConcurrentQueue<string> CacheOrder = new();
    private const int CacheLimit = 32;

    /// <summary>Test-only: every <see cref="EvaluateCached"/> computation run on this async context
    /// waits the given span first. Scoped through AsyncLocal so no other caller sees it.</summary>
    public static IDisposable SlowEvaluationForTests(TimeSpan delay)
    {
        var before = SlowEvaluation.Value;
        SlowEvaluation.Value = delay;
        return new Scoped(() => SlowEvaluation.Value = before);
    }
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly AsyncLocal<TimeSpan?> SlowEvaluation = new();

    private sealed class Scoped(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }

    /// <summary>Clears the result cache and the geometry cache.</summary>
    public static void ClearCaches()
    {
        Cache.Clear();
        while (CacheOrder.TryDequeue(out _))
        {
        }
        NapkinRingGeometryCache.ClearAll();
    }

    /// <summary>One full evaluation through the bounded cache, so identical inputs share one body build.</summary>
    public static NapkinRingEvaluation EvaluateCached(NapkinRingInputs inputs, NapkinRingDevice? device = null, CancellationToken token = default)
    {
        // Rejects a null inputs object before the key is built, since CacheKey and everything
        // after it read inputs.
        ArgumentNullException.ThrowIfNull(inputs);
        var key = CacheKey(inputs, device);
        // While a test fixture override is active, the cache is neither read nor written, so
        // overridden results never leak to other callers.
        var isolated = NapkinRingTestFixtures.HasOverride;
        if (!isolated && Cache.TryGetValue(key, out var hit)) return hit;
        // One evaluation at a time process-wide; a caller blocked here can still be released by
        // cancelling the token.
        Gate.Wait(token);
        try
        {
            // Checked again under the gate, because another caller may have stored this key while
            // this one waited.
            if (!isolated && Cache.TryGetValue(key, out hit)) return hit;
            if (SlowEvaluation.Value is { } delay) Task.Delay(delay, token).GetAwaiter().GetResult();
            var result = Evaluate(inputs, device, token);
            // Pending outcomes are never stored, so a later call recomputes once the glyph source
            // is ready. TryAdd refuses a duplicate key, and then the key is not queued twice.
            if (!result.Pending && !isolated && Cache.TryAdd(key, result))
            {
                // Keys are evicted oldest-first until the count is back to 32. For example, the
                // 33rd stored key evicts the first one queued.
                CacheOrder.Enqueue(key);
                while (Cache.Count > CacheLimit && CacheOrder.TryDequeue(out var oldest)) Cache.TryRemove(oldest, out _);
            }
            return result;
        }
        finally
        {
            // Released in finally so a throw or a cancellation inside the evaluation never leaves
            // the gate held.
            Gate.Release();
        }
    }

    /// <summary>Background peer of <see cref="EvaluateCached"/>.</summary>
    public static Task<NapkinRingEvaluation> EvaluateAsync(NapkinRingInputs inputs, NapkinRingDevice? device = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // The token also cancels the task before it starts. The work still goes through the same
        // gate and cache as the synchronous path.
        return Task.Run(() => EvaluateCached(inputs, device, token), token);
    }

    /// <summary>The finished outcome this exact (values, device) key already has in the cache, or null
    /// (no compute, no mutation).</summary>
    public static NapkinRingEvaluation? TryCached(NapkinRingInputs inputs, NapkinRingDevice? device = null)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // This reads the cache without the gate or the fixture check, so it may return an entry
        // that EvaluateCached would bypass under an override.
        return Cache.TryGetValue(CacheKey(inputs, device), out var hit) ? hit : null;
    }

    /// <summary>The deterministic cache key: canonical resolved values + raw alias text + glyph identity
    /// + device key + geometry rule + check rules + test generation.</summary>
    public static string CacheKey(NapkinRingInputs inputs, NapkinRingDevice? device)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        var values = NapkinRingParameterResolver.InputKey(inputs.Values);
        var sb = new StringBuilder(values);
        var raw = inputs.Raw;
        if (raw is not null && raw.Count > 0)
        {
            // Raw entries are sorted by key with an ordinal comparison, so the same raw text
            // always gives the same key whatever the dictionary order.
            foreach (var (key, value) in raw.OrderBy(static p => p.Key, StringComparer.Ordinal)) sb.Append("|raw:").Append(key).Append('=').Append(value);
        }
        sb.Append("|t1:").Append(inputs.GlyphKey);
        sb.Append("|dev:").Append((device ?? NapkinRingDevice.Default).Key);
        // The requested rule is written as "-" when absent. The current rule and epoch are always
        // included, so a change to either leaves older entries unmatched.
        sb.Append("|rule:").Append(inputs.Rule?.ToString(CultureInfo.InvariantCulture) ?? "-").Append(':').Append(NapkinRingGeometryRules.Current).Append(':').Append(NapkinRingGeometryRules.Epoch);
        sb.Append("|ck:").Append(NapkinRingCheckRules.Current);
        // The test generation is the last part of the key, so results made under different fixture
        // states never share an entry.
        sb.Append('|').Append(NapkinRingTestFixtures.Key);
        return sb.ToString();
    }

    /// <summary>
    /// Evaluate runs uncached and stores members. EvaluatePrecheck is the same pipeline without
    /// storing.
    /// </summary>
    public static NapkinRingEvaluation Evaluate(NapkinRingInputs inputs, NapkinRingDevice? device = null, CancellationToken token = default) =>
        Run(inputs, device, store: true, token);

    /// <summary>The exact <see cref="Evaluate"/> pipeline with member storing suppressed. Never cached.</summary>
    public static NapkinRingEvaluation EvaluatePrecheck(NapkinRingInputs inputs, NapkinRingDevice? device = null, CancellationToken token = default) =>
        Run(inputs, device, store: false, token);

    /// <summary>The view's side: the envelope size of a drawn body, the error heads, and the actual height.</summary>
    public static NapkinRingSwitchEvaluation SwitchEvaluation(NapkinRingInputs inputs, NapkinRingDevice? device = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        var evaluation = EvaluateCached(inputs, device, token);
        var size = evaluation.Drawable ? evaluation.EnvelopeSize : null;
        var heads = new List<string>();
        heads.AddRange(evaluation.Errors.Select(static i => i.Head));
        return new NapkinRingSwitchEvaluation(size, heads, evaluation.Dims?.ActualHeight);
    }

    /// <summary>A value-driven peer of <see cref="SwitchEvaluation"/>.</summary>
    public static Func<IReadOnlyDictionary<string, TemplateParameterValue>, NapkinRingSwitchEvaluation> SwitchEvaluator(
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, NapkinRingInputs>? inputs = null,
        NapkinRingDevice? device = null) =>
        values => SwitchEvaluation(inputs?.Invoke(values) ?? new NapkinRingInputs(values, null, null), device);

    /// <summary>Whether an issue belongs to the mesh-consuming stages: the mesh-refusal codes, and the
    /// bare <c>island</c> (one without a field).</summary>
    public static bool IsMeshStage(NapkinRingIssue issue)
    {
        ArgumentNullException.ThrowIfNull(issue);
        return issue.Code is "meshInvalid" or "def90" ||
               (issue.Code is "island" && issue.Field is null);
    }

    /// <summary>
    /// Any failure except cancellation becomes a single "internal" error on a fresh evaluation.
    /// Cancellation still propagates to the caller.
    /// </summary>
    private static NapkinRingEvaluation Run(NapkinRingInputs inputs, NapkinRingDevice? device, bool store, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        try
        {
            return EvaluateCore(inputs, device, store, token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The spec is resolved again here because the throw may have happened before
            // EvaluateCore held one. This resolve itself is not guarded.
            var r = new NapkinRingEvaluation { Values = inputs.Values, Raw = inputs.Raw, Spec = NapkinRingParameterResolver.Resolve(inputs.Values, inputs.Raw), Device = device ?? NapkinRingDevice.Default, InputKey = CacheKey(inputs, device) };
            r.Issues.Add(NapkinRingIssue.Of("internal", "error", NapkinRingParameterResolver.Phrase("internal", ex.Message)));
            NapkinRingStatusBuilder.Build(r);
            return r;
        }
    }

    private static NapkinRingEvaluation EvaluateCore(NapkinRingInputs inputs, NapkinRingDevice? device, bool store, CancellationToken token)
    {
        NapkinRingTestFixtures.ThrowIfRequested();
        // Stage 1: resolve — owns every value default; never gates.
        var values = inputs.Values;
        var spec = NapkinRingParameterResolver.Resolve(values, inputs.Raw);
        // A test fixture rule wins over the input's rule, which wins over the current rule.
        var rule = NapkinRingTestFixtures.Rule ?? inputs.Rule ?? NapkinRingGeometryRules.Current;
        var e = new NapkinRingEvaluation { Values = values, Raw = inputs.Raw, Spec = spec, Rule = rule, Device = device ?? NapkinRingDevice.Default, InputKey = CacheKey(inputs, device) };
        // An unknown rule ends the evaluation before the spec's own issues are added, so geoRule
        // is the only issue reported.
        if (!NapkinRingGeometryRules.IsKnown(rule))
        {
            e.Issues.Add(NapkinRingIssue.Of("geoRule", "error", NapkinRingParameterResolver.Phrase("geoRule", rule.ToString(CultureInfo.InvariantCulture))));
            Finish(e, inputs);
            return e;
        }
        foreach (var basic in spec.Issues) e.Issues.Add(NapkinRingIssue.FromBasic(basic));
        if (!spec.GeometryReady)
        {
            Finish(e, inputs);
            return e;
        }
        token.ThrowIfCancellationRequested();

        // The rule is cleared from the inputs passed to the build, so the model is not handed the
        // requested rule.
        var model = NapkinRingModel.Build(spec, inputs with { Rule = null }, store, token);
        e.Model = model;
        e.Edges = model.EdgeCount;
        e.Pending = model.TextPending;
        var issues = model.Issues.Select(NapkinRingIssue.FromModel).ToList();
        // One post-build edge ceiling (60,000 unless a test overrides it).
        var chainBudget = NapkinRingTestFixtures.EdgeBudget ?? 60000;
        // The ceiling applies only to a ready model and only when the model has not already
        // reported edgeBudget, so the issue is never added twice.
        var edgeBudget = model.Ready && model.EdgeCount > chainBudget && !issues.Any(static issue => issue.Code == "edgeBudget");
        var memberDropped = NapkinRingTestFixtures.MemberDropped && model.Body is not null;
        // An edge-budget refusal or a dropped member removes the mesh-stage issues; the edge-budget
        // refusal is added in their place.
        if (edgeBudget || memberDropped)
        {
            // Mesh-stage issues describe a mesh that is now being refused, so they are dropped
            // before the refusal is added.
            issues = issues.Where(static issue => !IsMeshStage(issue)).ToList();
            if (edgeBudget) issues.Add(NapkinRingIssue.FromModel(new NapkinRingModelIssue("edgeBudget", "error", NapkinRingParameterResolver.Phrase("edgeBudget", model.EdgeCount.ToString("N0", CultureInfo.InvariantCulture), chainBudget.ToString("N0", CultureInfo.InvariantCulture)))));
        }
        e.Issues.AddRange(issues);
        // A pending glyph source: the caller gets one Pending evaluation and recomputes later.
        if (e.Pending)
        {
            Finish(e, inputs);
            return e;
        }
        if (model.Body is null || edgeBudget || memberDropped)
        {
            // After an edge-budget refusal, the edgeBudget error already explains why there is no
            // body, so memberMissing is added only when nothing else does.
            if (!edgeBudget && (memberDropped || !e.Issues.Any(static i => i.IsError)))
            {
                // No body and no error explaining why: report the missing member.
                e.Issues.Add(NapkinRingIssue.Of("memberMissing", "error", NapkinRingParameterResolver.Phrase("memberMissing", NapkinRingTemplateDefinition.RoleName("body"))));
            }
            Finish(e, inputs);
            return e;
        }
        var body = model.Body;
        e.Body = body;
        e.Drawable = true;
        e.DiagnosticOnly = model.DiagnosticOnly;
        e.Members = new[] { "body" };
        e.EnvelopeBox = body.Box;
        e.EnvelopeSize = body.Size;
        e.Default90 = model.Default90;

        // Stage: the relation chain on the drawn body's own cut path.
        token.ThrowIfCancellationRequested();
        // Relations are evaluated only after a body is drawn; every earlier return leaves
        // Relations null.
        var relationInput = NapkinRingRelationInput.From(spec, model.PlaqueParts);
        var relations = NapkinRingRelations.Evaluate(relationInput, token);
        e.Relations = relations;
        foreach (var rel in NapkinRingRelations.Issues(relations)) e.Issues.Add(NapkinRingIssue.FromRelation(rel));

        // Every drawn outcome carries this issue, added last after the relation issues.
        e.Issues.Add(NapkinRingStatusBuilder.RealUnverified());
        Finish(e, inputs);
        return e;
    }

    /// <summary>Records the per-kind evidence from the outcome's facts, then builds the status.</summary>
    private static void Finish(NapkinRingEvaluation r, NapkinRingInputs inputs)
    {
        // Evidence is recomputed from the final facts (signature and validity), so Finish must run
        // after all issues are in.
        foreach (var kind in NapkinRingTemplateDefinition.EvidenceKinds)
            r.Evidence[kind] = NapkinRingParameterResolver.RecordState(r.Values, r.Facts, kind, inputs.Raw);
        NapkinRingStatusBuilder.Build(r);
    }
}
