/*
 * Turns hand-stamp inputs into a finished evaluation: it resolves a spec, builds the layered
 * model, gathers issues, builds the body solid and an optional handle solid, checks each mesh,
 * measures the combined envelope and dimensions, evaluates relations, and ends every path in
 * Finish. EvaluateCached wraps this in a shared cache of at most 32 runs, evicted oldest first,
 * and lets only one evaluation run at a time through a single-entry semaphore. EvaluateAsync and
 * SwitchEvaluation both go through that cache. Evaluate turns any exception other than
 * cancellation into an evaluation carrying one "internal" issue, and ClearCaches resets this cache
 * together with the builders' caches.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Clipper2Lib;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.HandStamp;

public static class HandStampEvaluator
{
    public const double Eps = .0000001d;
    // Error codes that only mark a diagnostic: any other error blocks the solid build.
    public static IReadOnlySet<string> DiagnosticCodes { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "contactMismatch","handleOff","handleEdge","contentOut",
        "flangeOff","flangeEdge"
    };
    /// <summary>
    /// Upper bound on stored evaluations; once an insert pushes the count past it, the oldest keys
    /// are removed.
    /// </summary>
    const int CacheLimit = 32;
    /// <summary>
    /// Finished evaluations keyed by CacheKey; CacheOrder records the keys in insertion order so
    /// eviction can drop the oldest.
    /// </summary>
    static readonly ConcurrentDictionary<string, HandStampEvaluation> Cache = new(StringComparer.Ordinal);
    static readonly ConcurrentQueue<string> CacheOrder = new();
    /// <summary>
    /// Lets one caller at a time run uncached work, so two threads asking for the same key do not
    /// both build it.
    /// </summary>
    static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// AsyncLocal, so a test delay affects only the async flow that set it.
    /// </summary>
    static readonly AsyncLocal<TimeSpan?> SlowEvaluation = new();

    /// <summary>
    /// Sets a delay for the current flow and returns a scope whose disposal restores the earlier
    /// value, so nested scopes unwind correctly.
    /// </summary>
    public static IDisposable SlowEvaluationForTests(TimeSpan delay)
    {
        var before = SlowEvaluation.Value;
        SlowEvaluation.Value = delay;
        return new Scope(() => SlowEvaluation.Value = before);
    }

    public static void ClearCaches()
    {
        Cache.Clear();
        // The queue has no Clear here, so it is drained one key at a time.
        while (CacheOrder.TryDequeue(out _))
        {
        }
        HandStampGeometryCache.Clear();
        HandStampLayers.ClearCache();
        HandStampSolid.ClearCache();
        HandStampModelBuilder.ClearCache();
        HandStampRelations.ClearCache();
    }

    /// <summary>
    /// Retrieves a finished run unless a solid override forces a fresh
    /// build. A pending run is never stored.
    /// </summary>
    public static HandStampEvaluation EvaluateCached(
        HandStampInputs inputs,
        HandStampDevice? device = null,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        var key = CacheKey(inputs, device);
        // A run under a solid or fixture override is neither returned from the
        // cache nor stored under the shared key.
        var transient = HandStampSolid.HasTestOverride || HandStampTestFixtures.HasOverride;
        // Fast path without the gate; transient runs skip it so an override never sees a result
        // built without it.
        if (!transient && Cache.TryGetValue(key, out var cached)) return cached;

        // The wait sits outside the try, so a cancelled wait throws without releasing a gate it
        // never took.
        Gate.Wait(token);
        try
        {
            // Checked again under the gate, because another caller may have stored this key while
            // this one was waiting.
            if (!transient && Cache.TryGetValue(key, out cached)) return cached;

            // The test delay runs inside the gate, so it also holds back every other waiting
            // caller.
            if (SlowEvaluation.Value is { } delay)
                Task.Delay(delay, token).GetAwaiter().GetResult();

            var evaluation = Evaluate(inputs, device, token);
            // TryAdd fails when the key is already present, so a key is enqueued only once.
            // Example: adding a 33rd distinct key makes the count 33, and the oldest key is
            // dequeued and removed, leaving 32.
            if (!evaluation.Pending && !transient && Cache.TryAdd(key, evaluation))
            {
                CacheOrder.Enqueue(key);
                while (Cache.Count > CacheLimit && CacheOrder.TryDequeue(out var old))
                    Cache.TryRemove(old, out _);
            }

            return evaluation;
        }
        finally
        {
            Gate.Release();
        }
    }

    public static Task<HandStampEvaluation> EvaluateAsync(
        HandStampInputs inputs,
        HandStampDevice? device = null,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // The token is passed to Task.Run as well, so a token cancelled before the task starts
        // leaves the task cancelled without ever evaluating.
        return Task.Run(() => EvaluateCached(inputs, device, token), token);
    }

    /// <summary>Returns a retained evaluation without ever running the model.</summary>
    public static HandStampEvaluation? TryCached(
        HandStampInputs inputs,
        HandStampDevice? device = null)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // Reads the cache directly, ignoring solid and fixture overrides, and returns null on a
        // miss.
        return Cache.TryGetValue(CacheKey(inputs, device), out var value) ? value : null;
    }

    /// <summary>
    /// The one evaluator key: the template input key, every raw spelling,
    /// both text line keys, the device key, the geometry rule and epoch,
    /// the check rules and the test fixture key.
    /// </summary>
    public static string CacheKey(HandStampInputs inputs, HandStampDevice? device)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // Raw entries are appended in ordinal name order, so two dictionaries holding the same
        // spellings give the same key whatever their insertion order.
        var key = new StringBuilder(HandStampParameterResolver.InputKey(inputs.Values));
        if (inputs.Raw is { Count: > 0 })
            foreach (var (name, text) in inputs.Raw.OrderBy(p => p.Key, StringComparer.Ordinal))
                key.Append("|raw:").Append(name).Append('=').Append(text);
        // A missing line writes "-", and a null device uses the default device's key, so passing
        // null and passing the default share one cache entry.
        key.Append("|t1:").Append(inputs.Line1?.Key ?? "-")
           .Append("|t2:").Append(inputs.Line2?.Key ?? "-");
        key.Append("|dev:").Append((device ?? HandStampDevice.Default).Key);
        key.Append("|rule:").Append(inputs.Rule?.ToString(CultureInfo.InvariantCulture) ?? "-")
           .Append(':').Append(HandStampGeometryRules.Epoch);
        key.Append("|ck:").Append(HandStampCheckRules.Current);
        key.Append('|').Append(HandStampTestFixtures.Key);
        return key.ToString();
    }

    public static HandStampEvaluation Evaluate(
        HandStampInputs inputs,
        HandStampDevice? device = null,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        try
        {
            return EvaluateCore(inputs, device, token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The failure result carries the inputs, resolved spec, device and key but no model,
            // and Finish is not called, so only the status is built for it.
            var failure = new HandStampEvaluation
            {
                Values = inputs.Values, Raw = inputs.Raw,
                Spec = HandStampParameterResolver.Resolve(inputs.Values, inputs.Raw),
                Device = device ?? HandStampDevice.Default,
                InputKey = CacheKey(inputs, device)
            };
            failure.Issues.Add(HandStampIssue.Create("internal", null, null,
                [ex.Message]));
            HandStampStatusBuilder.Build(failure);
            return failure;
        }
    }

    private static HandStampEvaluation EvaluateCore(
        HandStampInputs inputs,
        HandStampDevice? device,
        CancellationToken token)
    {
        // Runs before anything else, so anything it throws (other than a cancellation) ends up as
        // an internal issue through Evaluate.
        HandStampTestFixtures.ThrowIfRequested();
        var values = inputs.Values;
        var spec = HandStampParameterResolver.Resolve(values, inputs.Raw);
        // An explicit rule in the inputs takes precedence over the current geometry rule.
        var rule = inputs.Rule ?? HandStampGeometryRules.Current;
        var result = new HandStampEvaluation
        {
            Values = values, Raw = inputs.Raw, Spec = spec, Rule = rule,
            Device = device ?? HandStampDevice.Default,
            InputKey = CacheKey(inputs, device)
        };

        // An unknown rule returns at once with a single geoRule issue, before any spec issues are
        // copied in.
        if (!HandStampGeometryRules.IsKnown(rule))
        {
            result.Issues.Add(HandStampIssue.Create("geoRule", null, null, [rule.ToString(CultureInfo.InvariantCulture)]));
            Finish(result, inputs);
            return result;
        }

        foreach (var basic in spec.Issues)
            result.Issues.Add(Basic(basic, spec));

        // The model is not built until the spec is ready for geometry.
        if (!spec.GeometryReady)
        {
            Finish(result, inputs);
            return result;
        }
        // Cancellation is checked between the costly stages; the resulting
        // OperationCanceledException passes through Evaluate uncaught.
        token.ThrowIfCancellationRequested();

        var model = HandStampModelBuilder.Build(spec, inputs.Line1, inputs.Line2, token);
        result.Model = model;

        foreach (var d in model.Diagnostics)
            result.Issues.Add(HandStampIssueText.FromDiagnostic(d, spec, model));

        // A pending run stops before the solid build below and is never cached.
        result.Pending = model.TextPending;
        var edges = model.Edges;
        result.Edges = edges;
        // Counts are formatted with group separators, e.g. 12345 becomes "12,345". Because this
        // code is not among DiagnosticCodes, the issue blocks the solid only if it is created as
        // an error.
        if (edges > HandStampTestFixtures.EdgeBudget)
            result.Issues.Add(HandStampIssue.Create("edgeBudget", null, null,
                [edges.ToString("N0", CultureInfo.InvariantCulture),
                    HandStampTestFixtures.EdgeBudget.ToString("N0", CultureInfo.InvariantCulture)]));

        // Errors coded "range" count toward neither flag. Example: errors {handleOff, range} give
        // diagnosticOnly true and blocked false, so the solid is still built.
        var diagnosticOnly = result.Issues.Any(i => i is { IsError: true, Code: not "range" }
            && DiagnosticCodes.Contains(i.Code));
        var blocked = result.Issues.Any(i => i is { IsError: true, Code: not "range" }
            && !DiagnosticCodes.Contains(i.Code));
        // A blocked, layerless or pending model has nothing to solidify.
        if (blocked || !model.HasLayers || result.Pending)
        {
            Finish(result, inputs);
            return result;
        }
        token.ThrowIfCancellationRequested();

        result.DiagnosticOnly = diagnosticOnly;
        // When the model has a "handle" member, the main solid is built from the "body" member
        // layers only, and the handle gets a solid of its own.
        var bodyOnly = model.MemberLayers.ContainsKey("handle");
        var solid = HandStampSolid.Build(bodyOnly
            ? model.MemberLayers["body"]
            : model.Layers, token);
        result.Solid = solid;
        if (bodyOnly)
        {
            token.ThrowIfCancellationRequested();
            var body = spec.Body;
            result.HandleSolid = HandStampSolid.Build(
                HandStampLayers.HandleLocal(body), token);
            // Non-finite handle coordinates fall back to 0. Example: HandleX 5, HandleY 3, T 2
            // give the offset (-5, 3, -2).
            result.HandleOffset = new CadVector3(
                -(double.IsFinite(body.HandleX) ? body.HandleX : 0),
                double.IsFinite(body.HandleY) ? body.HandleY : 0,
                -body.T);
        }
        result.Members = bodyOnly ? ["body", "handle"] : ["body"];
        result.Drawable = true;
        // Every member solid is checked: an invalid mesh or a split solid is reported.
        foreach (var role in result.Members)
        {
            var part = result.Part(role);
            // With separate members, "handle" keeps its name and "body" is reported as
            // "faceBlock"; with a single body no qualified code is attached.
            var at = bodyOnly ? role == "handle" ? "handle" : "faceBlock" : null;
            // An invalid mesh is reported and skips the island check; any component count other
            // than one, including zero, is reported as an island.
            if (!part.Valid)
                result.Issues.Add(HandStampIssue.Create("meshInvalid",
                    at == null ? null : "meshInvalid." + at, null,
                    [HandStampIssueText.MeshFaults(part)]));
            else if (part.Components != 1)
                result.Issues.Add(HandStampIssue.Create("island",
                    at == null ? null : "island." + at, null,
                    [part.Components.ToString(CultureInfo.InvariantCulture),
                        diagnosticOnly
                            ? HandStampParameterResolver.Phrase("island.cause")
                            : ""]));
        }

        // The envelope is the union of every member, the handle placed at its offset.
        var envelope = solid.Box;
        var handleSolid = result.HandleSolid;
        if (handleSolid is not null)
        {
            var ho = result.HandleOffset;
            // The handle box is moved by the offset before the union. Example: body X 0..40 and
            // handle X -5..5 at offset X -10 give placed X -15..-5 and envelope X -15..40.
            var placed = new HandStampBox3(
                handleSolid.Box.X0 + ho.X, handleSolid.Box.X1 + ho.X,
                handleSolid.Box.Y0 + ho.Y, handleSolid.Box.Y1 + ho.Y,
                handleSolid.Box.Z0 + ho.Z, handleSolid.Box.Z1 + ho.Z);
            envelope = new HandStampBox3(
                Math.Min(envelope.X0, placed.X0), Math.Max(envelope.X1, placed.X1),
                Math.Min(envelope.Y0, placed.Y0), Math.Max(envelope.Y1, placed.Y1),
                Math.Min(envelope.Z0, placed.Z0), Math.Max(envelope.Z1, placed.Z1));
        }
        result.EnvelopeBox = envelope;
        var env = envelope.Size;
        result.EnvelopeSize = env;
        // strictly over ninety: ninety itself still passes.
        result.Default90 = env.Any(s => s > 90 + 1e-9);
        if (result.Default90)
            result.Issues.Add(HandStampIssue.Create("def90", null, null, [HandStampParameterResolver.Size(env)]));

        // MemberSizes holds one entry per role in Members, each taken from that member's part.
        result.Dims = Dims(spec, model, env) with
        {
            MemberSizes = result.Members.ToDictionary(role => role, role => result.Part(role).Size,
                StringComparer.Ordinal)
        };

        token.ThrowIfCancellationRequested();
        // Relations are evaluated only for drawable runs, from the spec and model through
        // RelationInput.
        var relations = HandStampRelations.Evaluate(RelationInput(spec, model), token);
        result.Relations = relations;
        foreach (var issue in HandStampRelations.Issues(relations))
            result.Issues.Add(HandStampIssueText.FromRelation(issue, relations, spec));

        // Added to every run that reaches this point, i.e. every drawable run.
        result.Issues.Add(HandStampIssue.Create("realUnverified", null, null, []));

        Finish(result, inputs);
        return result;
    }

    /// <summary>
    /// The switch answer: the envelope size of a drawable run and the heads of
    /// every error the cached evaluation reports.
    /// </summary>
    public static HandStampSwitchEvaluation SwitchEvaluation(
        HandStampInputs inputs,
        HandStampDevice? device = null,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        var evaluation = EvaluateCached(inputs, device, token);
        // Size is null for a run that is not drawable, while error heads are listed either way.
        var size = evaluation.Drawable ? evaluation.EnvelopeSize : null;
        var sources = new List<string>();
        sources.AddRange(evaluation.Errors.Select(i => i.Head));
        return new HandStampSwitchEvaluation(size, new ReadOnlyCollection<string>(sources));
    }

    /// <summary>The function the switch calls: the device is captured once at wiring.</summary>
    public static Func<IReadOnlyDictionary<string, TemplateParameterValue>, HandStampSwitchEvaluation> SwitchEvaluator(
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, HandStampInputs>? inputs = null,
        HandStampDevice? device = null) => values =>
        SwitchEvaluation(inputs?.Invoke(values) ?? new HandStampInputs(values, null, null, null), device);

    /// <summary>
    /// A group is flagged as having reference errors when any spec reference error key starts with
    /// that group's prefix, "pp." for paper and "ob." for obstacle.
    /// </summary>
    public static HandStampRelationInput RelationInput(HandStampSpec spec, HandStampModel model)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(model);
        var errors = spec.ReferenceErrors;
        var p = spec.Paper;
        var paper = new HandStampPaperInput(p.Use, HandStampParameterResolver.SourceKnown(p.Source),
            errors.Any(k => k.StartsWith("pp.", StringComparison.Ordinal)),
            p.X, p.Y, p.W, p.D, p.Z, p.ErrorZ);
        var o = spec.Obstacle;
        var obstacle = new HandStampObstacleInput(o.Use, HandStampParameterResolver.SourceKnown(o.Source),
            errors.Any(k => k.StartsWith("ob.", StringComparison.Ordinal)),
            o.X, o.Y, o.Z, o.W, o.Depth, o.Height, o.ErrorX, o.ErrorY, o.ErrorZ);
        var m = spec.Motion;
        var motion = new HandStampProcessInput(m.D0, m.D1, m.X, m.Y, m.InputErrors);
        return new HandStampRelationInput(model.Layers, spec.Body.H, model.C, spec.Face.IsNegative,
            paper, obstacle, motion);
    }

    /// <summary>
    /// Called on every return path of EvaluateCore: it records the evidence state for each evidence
    /// kind and then builds the status.
    /// </summary>
    static void Finish(HandStampEvaluation result, HandStampInputs inputs)
    {
        var facts = result.Facts;
        foreach (var k in HandStampTemplateDefinition.EvidenceKinds)
            result.Evidence[k] = HandStampParameterResolver.RecordState(result.Values, facts, k, inputs.Raw);
        HandStampStatusBuilder.Build(result);
    }

    static HandStampIssue Basic(HandStampBasicIssue basic, HandStampSpec spec)
    {
        // A range issue tied to a field takes its message from the field errors first, then the
        // content errors; a default match has a null Field, which means nothing was found.
        if (basic.Code == "range" && basic.Field is { } f)
        {
            var field = spec.FieldErrors.FirstOrDefault(e => e.Field == f);
            if (field.Field is not null)
                return HandStampIssue.Create(basic.Code, null, f,
                    [HandStampTemplateDefinition.FieldLabel(f), field.Message],
                    basic.Level, (basic.Tab, basic.Group));
            var content = spec.ContentErrors.FirstOrDefault(e => e.Field == f);
            if (content.Field is not null)
                return HandStampIssue.Create(basic.Code, null, f,
                    [HandStampTemplateDefinition.FieldLabel(f),
                        f == "i.items"
                            ? HandStampParameterResolver.Phrase("content.unreadableItems")
                            : content.Message], basic.Level, (basic.Tab, basic.Group));
        }
        if (basic.Code == "txtLong" && basic.Field is { } tf)
        {
            // the line the field belongs to is named in the message
            var line = spec.Line(tf.StartsWith("t2.", StringComparison.Ordinal) ? 2 : 1);
            return HandStampIssue.Create(basic.Code, null, tf,
                [HandStampTemplateDefinition.LineName(line.Line),
                    line.Text, line.ScalarLength.ToString(CultureInfo.InvariantCulture),
                    CacheLimit.ToString(CultureInfo.InvariantCulture)],
                basic.Level, (basic.Tab, basic.Group));
        }
        // Fallback for any other issue: the code is reused as the second code and the spec's
        // message is kept, with no arguments.
        return new HandStampIssue(basic.Code, basic.NativeCode, basic.Level,
            basic.Tab, basic.Group, basic.Field, basic.Code, Array.Empty<string>(), basic.Message);
    }

    /// <summary>
    /// Gathers the reported measures: page sizes only for text lines in the Ok state, keyed by line
    /// number, and the line spacing only when both lines are on.
    /// </summary>
    static HandStampDims Dims(HandStampSpec spec, HandStampModel model, IReadOnlyList<double> env)
    {
        var b = spec.Body;
        var pages = new Dictionary<int, IReadOnlyList<double>>();
        foreach (var line in model.Content?.Lines ?? Array.Empty<HandStampTextLine>())
            if (line.State == HandStampTextLineState.Ok)
                pages[line.Line] = [line.Width, line.Height];
        double? script = spec.Line(1).On && spec.Line(2).On
            ? Math.Abs(spec.Line(1).Y - spec.Line(2).Y)
            : null;
        var joined = b.Joined;
        // The hole size is reported only when the model's A region has paths; otherwise it is
        // null.
        var hole = model.A.Count > 0 ? Wh(model.A) : null;
        var regionArea = model.AreaC;
        var top = model.Top;
        var topArea = top?.Area ?? 0;
        return new HandStampDims(Wh(model.Q), hole, regionArea, topArea,
            env, b.TotalHeight, b.T, b.H, model.Residual,
            b.HandleOn ? b.HandleHeight : null,
            b.HandleOn ? b.RootDiameter : null,
            b.HandleOn ? b.GripDiameter : null,
            spec.Face.BorderOn ? spec.Face.BorderWidth : null,
            spec.Face.BorderOn ? spec.Face.BorderGap : null,
            spec.Face.Margin, script, pages)
        {
            Joined = joined,
            // The joined-body measures are reported only for a joined body.
            FlangeDiameter = joined ? b.FlangeDiameter : null,
            FlangeThickness = joined ? b.FlangeThickness : null,
            ConeHeight = joined ? b.ConeHeight : null,
            ConeSteps = joined ? b.ConeSteps : null,
            ThreadClearance = joined ? b.ThreadClearance : null,
            HoleDiameter = joined ? b.HoleRadius * 2 : null,
            ChamferDiameter = joined ? b.ChamferRadius * 2 : null,
            HoleDepth = joined ? HandStampBodySpec.HoleDepth : null,
            HoleCeiling = joined ? b.HoleCeiling : null,
            BearingArea = joined ? b.BearingArea : null,
            BridgeArea = joined ? b.BridgeArea : null,
            ThreadMargin = joined ? model.Thread?.Gap.Margin : null,
            ThreadMinimumGap = joined ? model.Thread?.Gap.Minimum : null
        };

        // A region with no bounds measures [0, 0] rather than null.
        static IReadOnlyList<double> Wh(Paths64 region) =>
            CookieCutterPlanar.Bounds(region)
                is { } bounds ? [bounds.Width, bounds.Height] : [0, 0];
    }

    /// <summary>
    /// Runs the restore action captured when the scope was created, putting back the value that was
    /// in place before.
    /// </summary>
    sealed class Scope(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }
}
