/*
 * Turns a photo plaque parameter set into a checked result: it validates the rule, fields and
 * tones, builds the model, runs structural checks, resolves the image source and signal field,
 * builds the assembly, and then evaluates part meshes, envelope, relations and evidence before
 * PhotoPlaqueStatusBuilder.Build finalises the status. Whenever a stage leaves nothing to draw,
 * evaluation stops early with Drawable false, but the issues gathered so far are kept. Each issue
 * is recorded through Ctx, which derives the proto, the native code and the screen placement.
 * Process-wide dictionaries hold finished results, full-resolution fields and coarse proxy fields.
 * Each dictionary is bounded, and a paired queue records insertion order so the oldest key is
 * evicted first.
 */
using System.Collections.Concurrent;
using System.Globalization;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PhotoPlaque;

public static class PhotoPlaqueEvaluator
{
    /// <summary>
    /// Tolerance for the geometric comparisons; for example, a band of exactly 1.5 passes the `&lt;
    /// 1.5 - Eps` thin test.
    /// </summary>
    public const double Eps = 1e-7;

    /// <summary>
    /// Holds finished results under CacheKey strings, capped at CacheLimit entries. A cache hit
    /// does not reorder anything, so eviction goes strictly by insertion order and is not
    /// least-recently-used.
    /// </summary>
    static readonly ConcurrentDictionary<string, PhotoPlaqueResult> Cache = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys in the order they were added to Cache; the head of the queue is the next key to evict.
    /// </summary>
    static readonly ConcurrentQueue<string> CacheOrder = new();
    /// <summary>
    /// An AsyncLocal value, so a delay set through SlowEvaluationForTests applies only to the
    /// execution flow that set it.
    /// </summary>
    static readonly AsyncLocal<TimeSpan?> SlowEvaluation = new();

    /// <summary>
    /// Signal fields built at the requested pitch, keyed by FieldKeyOf and capped at 24 entries
    /// through Remember.
    /// </summary>
    static readonly ConcurrentDictionary<string, PhotoPlaqueSignalField> FieldCache = new(StringComparer.Ordinal);
    static readonly ConcurrentQueue<string> FieldOrder = new();
    static readonly ConcurrentDictionary<string, PhotoPlaqueSignalField> ProxyCache = new(StringComparer.Ordinal);
    static readonly ConcurrentQueue<string> ProxyOrder = new();

    /// <summary>
    /// Uppercases the part of proto before the first dot and puts a hyphen before each capital
    /// after the first character. For example, ("error", "bandZero.x") gives "C-PLQ-BAND-ZERO", and
    /// any level other than "error" gets the "N-PLQ-" prefix.
    /// </summary>
    public static string NativeCode(string level, string proto)
    {
        var head = proto.Split('.')[0];
        var id = string.Concat(head.Select((c, i) =>
            char.IsUpper(c) && i > 0 ? $"-{c}" : char.ToUpperInvariant(c).ToString()));
        return (level == "error" ? "C-PLQ-" : "N-PLQ-") + id;
    }

    /// <summary>
    /// Returns a scope that restores the previous delay when it is disposed, so nested scopes
    /// unwind correctly.
    /// </summary>
    public static IDisposable SlowEvaluationForTests(TimeSpan delay)
    {
        var before = SlowEvaluation.Value;
        SlowEvaluation.Value = delay;
        return new Scope(() => SlowEvaluation.Value = before);
    }

    /// <summary>
    /// Returns the stored result when the key is present. On a miss it evaluates and stores the
    /// result only if the result is final.
    /// </summary>
    public static PhotoPlaqueResult EvaluateCached(
        PhotoPlaqueInputs inputs,
        PhotoPlaqueDevice? device = null,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        var key = CacheKey(inputs, device);
        if (Cache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        // The optional delay runs only on a miss, after the lookup, which widens the window in
        // which concurrent callers miss together.
        if (SlowEvaluation.Value is { } delay)
        {
            Thread.Sleep(delay);
        }

        var result = Evaluate(inputs, device, token);
        // Pending and proxy results are provisional, so they are not stored; a later call can then
        // compute the result with the finished field. When TryAdd loses a race, the other thread's
        // entry stays and this thread's result is returned without being enqueued.
        if (!result.Pending && !result.Proxy && Cache.TryAdd(key, result))
        {
            CacheOrder.Enqueue(key);
            // With a limit of 32, adding the 33rd key dequeues and removes the oldest key until
            // the count is back at 32.
            while (Cache.Count > CacheLimit && CacheOrder.TryDequeue(out var oldest))
            {
                Cache.TryRemove(oldest, out _);
            }
        }
        return result;
    }

    /// <summary>
    /// Looks up the result without evaluating; returns null on a miss, including for pending or
    /// proxy results, since those are never stored.
    /// </summary>
    public static PhotoPlaqueResult? TryCached(PhotoPlaqueInputs inputs, PhotoPlaqueDevice? device = null)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        return Cache.TryGetValue(CacheKey(inputs, device), out var result) ? result : null;
    }

    const int CacheLimit = 32;

    /// <summary>
    /// Builds the key from the input key, the raw entries sorted ordinally (so dictionary order
    /// cannot change the key), the source key, any test fixture, the device key, the rule with the
    /// rule epoch, and the sync flag. With no raw values, source, fixture or rule, and sync off,
    /// the key ends in "|src:-|fx:-|dev:&lt;device key&gt;|rule:-:&lt;epoch&gt;|sync:0".
    /// </summary>
    public static string CacheKey(PhotoPlaqueInputs inputs, PhotoPlaqueDevice? device)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        var key = new System.Text.StringBuilder(PhotoPlaqueParameterResolver.InputKey(inputs.Values));
        if (inputs.Raw is { Count: > 0 } raw)
        {
            foreach (var (name, value) in raw.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                key.Append("|raw:").Append(name).Append('=').Append(value);
            }
        }
        key.Append("|src:").Append(inputs.Source?.Key ?? "-");
        var fixture = PhotoPlaqueTestFixtures.Current;
        // The "R" invariant format round-trips the fixture's Cut value, so two distinct doubles
        // never share a key.
        key.Append("|fx:").Append(fixture is null ? "-" : $"{fixture.Cut.ToString("R", CultureInfo.InvariantCulture)},{fixture.Obstacle21}");
        key.Append("|dev:").Append((device ?? PhotoPlaqueDevice.Default).Key);
        // The rule epoch is part of the key, so results keyed under a different epoch value are
        // not reused.
        key.Append("|rule:").Append(inputs.Rule?.ToString(CultureInfo.InvariantCulture) ?? "-").Append(':')
            .Append(PhotoPlaqueGeometryRules.Epoch);
        key.Append("|sync:").Append(inputs.Sync ? '1' : '0');
        return key.ToString();
    }

    /// <summary>
    /// Cancellation propagates to the caller. Any other exception becomes a result holding a single
    /// "internal" error with the exception message; that result has no Rule, Dims or meshes set.
    /// </summary>
    public static PhotoPlaqueResult Evaluate(
        PhotoPlaqueInputs inputs,
        PhotoPlaqueDevice? device = null,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        try
        {
            return EvaluateCore(inputs, device, token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            var internalFailure = new PhotoPlaqueResult
            {
                Values = inputs.Values,
                Raw = inputs.Raw,
                Device = device ?? PhotoPlaqueDevice.Default,
                Source = inputs.Source ?? PhotoPlaqueSource.Missing(null),
            };
            // The field is null, so Ctx places this issue under ("mnt", "status").
            new Ctx(internalFailure).Add("error", "internal", null, [ex.Message]);
            PhotoPlaqueStatusBuilder.Build(internalFailure);
            return internalFailure;
        }
    }

    /// <summary>
    /// Runs the stages in a fixed order, and each early return still calls Build so the status
    /// matches the issues collected so far.
    /// </summary>
    static PhotoPlaqueResult EvaluateCore(
        PhotoPlaqueInputs inputs,
        PhotoPlaqueDevice? device,
        CancellationToken token)
    {
        var values = inputs.Values;
        // Uses the current rule when none is given; an unknown rule yields only a geoRule error,
        // with no other checks run.
        var rule = inputs.Rule ?? PhotoPlaqueGeometryRules.Current;
        var image = PhotoPlaqueParameterResolver.ImageResource(values);
        var source = inputs.Source ?? PhotoPlaqueSource.Missing(image);
        var result = new PhotoPlaqueResult
        {
            Values = values,
            Raw = inputs.Raw,
            Rule = rule,
            Device = device ?? PhotoPlaqueDevice.Default,
            Source = source,
        };
        var c = new Ctx(result);
        if (!PhotoPlaqueGeometryRules.IsKnown(rule))
        {
            c.Add("error", "geoRule", null, [rule.ToString(CultureInfo.InvariantCulture)]);
            PhotoPlaqueStatusBuilder.Build(result);
            return result;
        }

        var editable = source.Editable;
        // Field errors map each field to its raw text. The "geo" dependencies block drawing, while
        // the "ref" dependencies are recorded for the process and reference checks in Relations.
        var errors = PhotoPlaqueParameterResolver.FieldErrors(values, raw: inputs.Raw, sourceEditable: editable);
        var geometryBad = errors.Where(e => PhotoPlaqueTemplateDefinition.FieldDependency(e.Key) == "geo")
            .Select(e => e.Key).ToList();
        result.GeometryFieldsBad = geometryBad.Count > 0;
        result.ReferenceFieldsBad = [.. errors.Where(e =>
            PhotoPlaqueTemplateDefinition.FieldDependency(e.Key) == "ref").Select(e => e.Key)];

        // Each field error becomes its own "range" issue carrying the field label and the raw
        // input.
        foreach (var (field, raw) in errors)
        {
            c.Add("error", "range", field, [PhotoPlaqueTemplateDefinition.FieldLabel(field), raw]);
        }

        // All dormant fields are reported together as a single info issue, with their labels
        // joined by "、".
        var dormant = PhotoPlaqueParameterResolver.DormantErrors(values, inputs.Raw, sourceEditable: editable);
        if (dormant.Count > 0)
        {
            c.Add("info", "dormant", null, [string.Join("、", dormant.Select(PhotoPlaqueTemplateDefinition.FieldLabel))]);
        }
        // The `&&` short-circuits, so ToneError runs and adds tone issues only for editable
        // sources.
        var toneError = editable && ToneError(c, values);

        // TryModel returns null when model creation fails on a missing key or a wrong type.
        var m = TryModel(values);
        result.Dims = m;
        // Source resolution and structure checks are skipped here, so Pending keeps its default
        // value.
        if (result.GeometryFieldsBad || toneError || m is null)
        {
            result.Drawable = false;
            PhotoPlaqueStatusBuilder.Build(result);
            return result;
        }
        StructureChecks(c, m);

        // This is evaluated before SourceAndField, so only structural errors count. Because the
        // proto is the text before the dot, "chamferBig.fx" also matches "chamferBig".
        var cannotBuildMesh = result.Issues.Any(i => i.Level == "error" &&
            i.Proto is "bandZero" or "chamferBig" or "bandLow" or "thkInv");
        // SourceAndField still runs when the mesh cannot be built, so source problems are reported
        // in the same pass.
        var field2 = SourceAndField(c, values, m, image, source, inputs.Sync, token);
        if (field2 is null || cannotBuildMesh)
        {
            result.Drawable = false;
            if (cannotBuildMesh)
            {
                // A finished field would still not make this result drawable, so Pending is
                // cleared. Any genPending issue already added by SourceAndField stays in Issues.
                result.Pending = false;
            }
            PhotoPlaqueStatusBuilder.Build(result);
            return result;
        }
        result.Field = field2;

        // Cancellation is checked on both sides of the assembly build, the most expensive step.
        token.ThrowIfCancellationRequested();
        // The mesh hook is passed only when PhotoPlaqueTestRules.Has is true; otherwise the hook
        // is null.
        var assembly = PhotoPlaqueAssembly.Build(
            m, field2,
            PhotoPlaqueTestRules.Has ? mesh => PhotoPlaqueTestRules.Apply(rule, mesh) : null);
        result.Assembly = assembly;
        result.PanelMesh = assembly.PanelMesh;
        result.Pieces = assembly.Pieces;
        result.SupportBoxes = assembly.SupportBoxes;
        token.ThrowIfCancellationRequested();
        result.ZActual = assembly.ActualThickness;
        result.ZAt = assembly.ThinnestAt;
        // The thinnest point is the smaller of the measured minimum and m.Tm. For example, a
        // measured 0.55 with Tm 2 gives 0.55, which is below 0.6 and raises "thin" with the
        // location rounded to 2 places. No error is raised without a ThinnestAt location.
        var thin = Math.Min(assembly.ActualThickness.Min, m.Tm);
        result.Thin = thin;
        if (thin < 0.6 - 1e-7 && assembly.ThinnestAt is { } at0)
        {
            c.Add("error", "thin", m.IsRelief ? "r.tb" : "l.tmin",
                [PhotoPlaqueParameterResolver.G(thin),
                PhotoPlaqueParameterResolver.R(at0.X, 2), PhotoPlaqueParameterResolver.R(at0.Y, 2),
                PhotoPlaqueParameterResolver.R(0.6, 4)]);
        }

        // Parts are keyed by role, so a later member with the same role replaces the earlier one.
        var parts = new Dictionary<string, PhotoPlaqueResultPart>(StringComparer.Ordinal);
        foreach (var member in assembly.Members)
        {
            var report = member.Check;
            // Signature is the mesh content digest, which lets callers compare part meshes without
            // comparing geometry.
            parts[member.Role] = new PhotoPlaqueResultPart
            {
                Role = member.Role,
                Mesh = member.Mesh,
                Report = report,
                Signature = member.Mesh.ContentDigest(),
                OffsetY = member.Offset.Y,
                Parts = member.Boxes?.Parts ?? [],
                Foot = member.Solid?.Foot ?? [],
            };

            (string Tab, string Group)? route = member.Role == "panel"
                ? null
                : ("mnt", member.Role == "base" ? "base" : "holder");
            // Panel issues take the default placement, while base and holder issues go to the
            // "mnt" tab under their own group. At most one mesh issue is raised per member,
            // checked in this order: invalid mesh (listing at most two problems joined by "；"),
            // then panel component count other than 1, then solid component count other than 1.
            if (!report.Valid)
            {
                c.Add("error", "meshInvalid", null,
                    [PhotoPlaqueTemplateDefinition.RoleName(member.Role), string.Join("；", report.Bad.Take(2))],
                    route);
            }
            else if (member.Role == "panel" && report.Components != 1)
            {
                c.Add("error", "island", null, [report.Components]);
            }
            else if (member.Solid is { Components.Count: not 1 } solid)
            {
                c.Add("error", "island.2", null,
                    [PhotoPlaqueTemplateDefinition.RoleName(member.Role), solid.Components.Count], route);
            }
        }
        result.Parts = parts;
        result.Members = [.. assembly.Members.Select(x => x.Role)];
        // Drawable is set before the envelope and relation checks, so errors found from here on do
        // not reset it.
        result.Drawable = true;

        Envelope(c, result);
        token.ThrowIfCancellationRequested();
        Relations(c, result, m, token);
        // Every drawable result carries the realUnverified info note under ("mnt", "rec").
        c.Add("info", "realUnverified", null, [], ("mnt", "rec"));

        // Facts are taken from the result as it stands, after all issues are added but before the
        // final Build.
        foreach (var kind in PhotoPlaqueTemplateDefinition.EvidenceKinds)
        {
            result.Evidence[kind] = PhotoPlaqueParameterResolver.RecordState(
                values, PhotoPlaqueStatusBuilder.Facts(result), kind, inputs.Raw);
        }
        PhotoPlaqueStatusBuilder.Build(result);
        return result;
    }

    /// <summary>
    /// Only KeyNotFoundException and InvalidCastException become null; any other exception reaches
    /// Evaluate's handler and becomes an "internal" error.
    /// </summary>
    static PhotoPlaqueModel? TryModel(IReadOnlyDictionary<string, TemplateParameterValue> v)
    {
        try
        {
            return PhotoPlaqueModel.Create(v);
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidCastException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns true only after adding exactly one tone error, and returns false without any issue
    /// if a value is not finite. Black 200 with white 180 gives toneBW.2 with both values, equal
    /// values give toneBW with one value, and a gamma of 0 or less is checked only once black and
    /// white pass.
    /// </summary>
    static bool ToneError(Ctx c, IReadOnlyDictionary<string, TemplateParameterValue> v)
    {
        var black = PhotoPlaqueParameterResolver.N(v, "im.B");
        var white = PhotoPlaqueParameterResolver.N(v, "im.W");
        var gamma = PhotoPlaqueParameterResolver.N(v, "im.g");
        if (!double.IsFinite(black) || !double.IsFinite(white) || !double.IsFinite(gamma))
        {
            return false;
        }
        if (black >= white)
        {
            c.Add("error", black == white ? "toneBW" : "toneBW.2", "im.B",
                black == white ? [PhotoPlaqueParameterResolver.R(black)]
                    : [PhotoPlaqueParameterResolver.R(black), PhotoPlaqueParameterResolver.R(white)]);
            return true;
        }
        if (gamma <= 0)
        {
            c.Add("error", "toneBW.3", "im.B", []);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Adds issues without stopping early, so every failed check is reported. Error protos among
    /// these decide cannotBuildMesh in EvaluateCore.
    /// </summary>
    static void StructureChecks(Ctx c, PhotoPlaqueModel m)
    {
        // A band of 0 gives bandZero, 1.0 gives bandThin, and 1.5 or more passes. The three bands
        // are checked independently.
        foreach (var (field, label, value) in
                 new[] { ("s.bs", "左右边带", m.Bs), ("s.bt", "上边带", m.Bt), ("s.bb", "下安装边带", m.Bb) })
        {
            if (value <= Eps)
            {
                c.Add("error", "bandZero", field,
                    [PhotoPlaqueParameterResolver.Phrase($"band.{field}", []), PhotoPlaqueParameterResolver.R(value)]);
            }
            else if (value < 1.5 - Eps)
            {
                c.Add("warn", "bandThin", field,
                    [PhotoPlaqueParameterResolver.Phrase($"band.{field}", []), PhotoPlaqueParameterResolver.R(value),
                    PhotoPlaqueParameterResolver.R(1.5, 4)]);
            }
        }
        // The chamfer may not exceed the narrowest band; for example, bands 3, 2 and 4 with a
        // chamfer of 2.5 raise chamferBig.
        var inner = Math.Min(m.Bs, Math.Min(m.Bt, m.Bb));
        if (m.Ch > inner + Eps)
        {
            c.Add("error", "chamferBig", "s.ch",
                [PhotoPlaqueParameterResolver.R(m.Ch), PhotoPlaqueParameterResolver.R(inner)]);
        }
        // This check is shown on ("img", "size"). It compares against the side and bottom bands
        // only.
        if (m.Fxc > Math.Min(m.Bs, m.Bb) + Eps)
        {
            c.Add("error", "chamferBig.fx", null, [PhotoPlaqueParameterResolver.R(m.Fxc)],
                ("img", "size"));
        }
        // Applies only when the model is not relief: a maximum thickness below the minimum is an
        // error.
        if (!m.IsRelief && m.Tmax < m.Tmin - Eps)
        {
            c.Add("error", "thkInv", "l.tmax",
                [PhotoPlaqueParameterResolver.R(m.Tmax), PhotoPlaqueParameterResolver.R(m.Tmin)]);
        }
        // Applies only when TmOn is set; the band thickness must reach ZHi.
        if (m.TmOn && m.Tm < m.ZHi - Eps)
        {
            c.Add("error", "bandLow", m.IsRelief ? "r.tm" : "l.tm",
                [PhotoPlaqueParameterResolver.R(m.Tm), PhotoPlaqueParameterResolver.R(m.ZHi)]);
        }
        // In the non-relief case this warning is skipped when Tmax is below Tmin, the condition
        // behind thkInv.
        if (m.ZLo < 0.6 - Eps &&
            (m.IsRelief || !(m.Tmax < m.Tmin)))
        {
            c.Add("warn", m.IsRelief ? "thinDesign.2" : "thinDesign", m.IsRelief ? "r.tb" : "l.tmin",
                [PhotoPlaqueParameterResolver.R(m.ZLo), PhotoPlaqueParameterResolver.R(0.6, 4)]);
        }
        // Applies only to mount "B" with a base. Each wall must be at least 1.2. A slot depth of 5
        // against a bottom band of 4 raises imgInSlot with an excess of 1, while a depth within
        // Eps of the band raises imgInSlot.eq.
        if (m.Mount == "B" && m.Base is { } b)
        {
            if (b.Ew < 1.2 - Eps)
            {
                c.Add("error", "wallThin", "b.ew",
                    [PhotoPlaqueParameterResolver.R(b.Ew), PhotoPlaqueParameterResolver.R(1.2, 4)]);
            }
            if (b.Floor < 1.2 - Eps)
            {
                c.Add("error", "wallThin.floor", "b.bh",
                    [PhotoPlaqueParameterResolver.R(b.Floor), PhotoPlaqueParameterResolver.R(1.2, 4)]);
            }
            if (b.Side < 1.2 - Eps)
            {
                c.Add("error", "wallThin.side", "b.bd",
                    [PhotoPlaqueParameterResolver.R(b.Side), PhotoPlaqueParameterResolver.R(1.2, 4)]);
            }
            if (b.Sd >= m.Bb - Eps)
            {
                if (b.Sd > m.Bb + Eps)
                {
                    c.Add("error", "imgInSlot", "b.sd",
                        [PhotoPlaqueParameterResolver.R(b.Sd), PhotoPlaqueParameterResolver.R(m.Bb),
                        PhotoPlaqueParameterResolver.R(b.Sd - m.Bb)]);
                }
                else
                {
                    c.Add("error", "imgInSlot.eq", "b.sd",
                        [PhotoPlaqueParameterResolver.R(b.Sd), PhotoPlaqueParameterResolver.R(m.Bb)]);
                }
            }
        }

        // Applies only to mount "U" with a holder. Each of the four walls is checked against 1.2,
        // then retention, the bottom lip and the rail length.
        if (m.Mount == "U" && m.Holder is { } h)
        {
            foreach (var (field, key, value) in new[]
            {
                ("u.sw", "wall.u.sw", h.Sw), ("u.lt", "wall.u.lt", h.Lt),
                ("u.fh", "wall.u.fh", h.Fh), ("u.sh", "wall.u.sh", h.Sh),
            })
            {
                if (value < 1.2 - Eps)
                {
                    c.Add("error", "wallThin.u", field,
                        [PhotoPlaqueParameterResolver.Phrase(key, []), PhotoPlaqueParameterResolver.R(value),
                        PhotoPlaqueParameterResolver.R(1.2, 4)]);
                }
            }
            // A cover of zero or less means the holder does not retain the plaque; the message
            // shows Li, Cl and Cover.
            if (h.Cover <= Eps)
            {
                c.Add("error", "notRetained", "u.li",
                    [PhotoPlaqueParameterResolver.R(h.Li), PhotoPlaqueParameterResolver.R(h.Cl), PhotoPlaqueParameterResolver.R(h.Cover)]);
            }
            if (h.Bl > m.Bb + Eps)
            {
                c.Add("error", "imgOccluded.bl", "u.bl",
                    [PhotoPlaqueParameterResolver.R(h.Bl), PhotoPlaqueParameterResolver.R(m.Bb),
                    PhotoPlaqueParameterResolver.R(h.Bl - m.Bb)]);
            }
            // The rail must be longer than Ys + Bl by more than Eps.
            if (h.Yr <= h.Ys + h.Bl + Eps)
            {
                c.Add("error", "railShort", "u.te", [PhotoPlaqueParameterResolver.R(h.Yr)]);
            }
        }
    }

    /// <summary>
    /// Takes the union of the part boxes, shifting only Y by each part's OffsetY because parts are
    /// stacked along Y. Default90 is set when any single part or the whole envelope exceeds 90 on
    /// any axis; for example, an envelope of 95 × 60 × 4 sets it.
    /// </summary>
    static void Envelope(Ctx c, PhotoPlaqueResult r)
    {
        double min0 = double.PositiveInfinity, max0 = double.NegativeInfinity;
        double min1 = double.PositiveInfinity, max1 = double.NegativeInfinity;
        double min2 = double.PositiveInfinity, max2 = double.NegativeInfinity;
        foreach (var p in r.Parts.Values)
        {
            var b = p.Report.Box;
            min0 = Math.Min(min0, b.X0);
            max0 = Math.Max(max0, b.X1);
            min1 = Math.Min(min1, b.Y0 + p.OffsetY);
            max1 = Math.Max(max1, b.Y1 + p.OffsetY);
            min2 = Math.Min(min2, b.Z0);
            max2 = Math.Max(max2, b.Z1);
        }
        r.EnvelopeBox = new PhotoPlaqueBox(min0, max0, min1, max1, min2, max2);
        r.EnvelopeSize = [max0 - min0, max1 - min1, max2 - min2];
        r.Default90 = r.Parts.Values.Any(p => p.Size.Any(s => s > 90.0 + 1e-9))
            || r.EnvelopeSize.Any(s => s > 90.0 + 1e-9);
        if (r.Default90)
        {
            // More than one member selects the def90.2 wording.
            c.Add("info", r.Members.Count > 1 ? "def90.2" : "def90", "s.Wi",
                [PhotoPlaqueParameterResolver.Size(r.EnvelopeSize)], ("img", "size"));
        }
    }

    /// <summary>
    /// Collects relation issues into one list shared by fit, process and references, then adds them
    /// in that order. Fit runs only when support boxes exist. Process runs when there are support
    /// boxes, the "ob" or "lt" reference is on, or the fixture flags Obstacle21. References always
    /// run.
    /// </summary>
    static void Relations(Ctx c, PhotoPlaqueResult r, PhotoPlaqueModel m, CancellationToken token)
    {
        var assembly = r.Assembly;
        if (assembly is null)
        {
            return;
        }
        var issues = new List<PhotoPlaqueRelationIssue>();
        if (assembly.SupportBoxes is not null)
        {
            r.Fit = PhotoPlaqueFit.Evaluate(assembly.Pieces, assembly.SupportBoxes, issues);
        }
        token.ThrowIfCancellationRequested();
        var v = r.Values;
        var processSource = assembly.SupportBoxes is not null
            || PhotoPlaqueParameterResolver.RefOn(v, "ob")
            || PhotoPlaqueParameterResolver.RefOn(v, "lt")
            || PhotoPlaqueTestFixtures.Current?.Obstacle21 == true;
        if (processSource)
        {
            r.Path = PhotoPlaqueProcess.Evaluate(assembly, v, r.ReferenceFieldsBad, issues);
        }
        token.ThrowIfCancellationRequested();
        r.Refs = PhotoPlaqueReferences.Evaluate(assembly, v, r.ReferenceFieldsBad, issues);
        foreach (var i in issues)
        {
            c.Take(i);
        }
    }

    /// <summary>The key of the active field; null when the source is not editable or has no image.</summary>
    public static string? FieldKeyOf(IReadOnlyDictionary<string, TemplateParameterValue> values, PhotoPlaqueSource source)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(source);
        if (!source.Editable || source.Image is not { } image)
        {
            return null;
        }
        // The key uses the image Sha when it is non-empty and the Id otherwise, plus the adopt
        // decision key and the image settings, so a change to any of these selects a different
        // field.
        return PhotoPlaqueImageSampler.FieldKey(
            image.Sha.Length > 0 ? image.Sha : image.Id,
            PhotoPlaqueParameterResolver.AdoptDecision(values)?.Key,
            PhotoPlaqueImageSettings.FromParameters(values));
    }

    /// <summary>Only finished fields. Never decodes.</summary>
    public static PhotoPlaqueSignalField? CachedField(string key)
        => FieldCache.TryGetValue(key, out var field) ? field : null;

    /// <summary>
    /// Returns null when the source is not decoded or has no field key. Otherwise it returns the
    /// cached field or builds one synchronously at full pitch. Concurrent callers may both build a
    /// field; Remember keeps the first one stored.
    /// </summary>
    public static PhotoPlaqueSignalField? GenerateField(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PhotoPlaqueSource source,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(source);
        if (source.Decoded is not { } decoded || FieldKeyOf(values, source) is not { } key)
        {
            return null;
        }
        if (FieldCache.TryGetValue(key, out var cached))
        {
            return cached;
        }
        var field = PhotoPlaqueImageSampler
            .FieldSync(decoded, PhotoPlaqueImageSettings.FromParameters(values), key, false, token)
            .Field;
        if (field is null)
        {
            return null;
        }
        Remember(FieldCache, FieldOrder, key, field, limit: 24);
        return field;
    }

    /// <summary>
    /// Enqueues a key only when it is newly added, so the queue never holds a live key twice. With
    /// a limit of 24, the 25th insertion evicts the earliest key.
    /// </summary>
    static void Remember(ConcurrentDictionary<string, PhotoPlaqueSignalField> cache,
        ConcurrentQueue<string> order, string key, PhotoPlaqueSignalField field, int limit)
    {
        if (!cache.TryAdd(key, field))
        {
            return;
        }
        order.Enqueue(key);
        while (cache.Count > limit && order.TryDequeue(out var oldest))
        {
            cache.TryRemove(oldest, out _);
        }
    }

    /// <summary>
    /// Records source issues in priority order, where only the first matching case applies: no
    /// resource, then a missing or bad source, then unadopted lossy flags, then decoding. It then
    /// checks the crop and the node budget, and finally obtains the field from a saved copy, the
    /// cache, synchronous generation or a proxy. It returns null when no field is available.
    /// </summary>
    static PhotoPlaqueSignalField? SourceAndField(
        Ctx c, IReadOnlyDictionary<string, TemplateParameterValue> v, PhotoPlaqueModel m,
        PhotoPlaqueImageRef? image, PhotoPlaqueSource source, bool sync, CancellationToken token)
    {
        var result = c.R;
        var flagged = image?.Lossy ?? [];
        var decision = PhotoPlaqueParameterResolver.AdoptDecision(v);
        // Adoption needs a Sha, at least one lossy flag, and a decision key that AdoptMatches
        // accepts for that Sha, those flags and the image's rule.
        var adopted = image is not null && flagged.Count > 0 && image.Sha.Length > 0
            && PhotoPlaqueImageInspector.AdoptMatches(decision?.Key, image.Sha, flagged, image.Rule);
        var route = ("img", "src");

        // A blank "im.res" after trimming means no image has been chosen.
        if (PhotoPlaqueParameterResolver.T(v, "im.res").Trim().Length == 0)
        {
            c.Add("error", "srcNone", null, [], route);
        }
        else if (source.Kind is "missing" or "fldMissing" or "bad")
        {
            var sid = Short8(image?.Id ?? PhotoPlaqueParameterResolver.T(v, "im.res"));
            if (source.Kind == "fldMissing")
            {
                c.Add("error", "srcMissing.3", null, [Short8(PhotoPlaqueParameterResolver.FieldId(v))], route);
            }
            else if (source.Kind == "bad" && source.Field is not null)
            {
                c.Add("error", "srcMissing.5", null,
                    [Short8(PhotoPlaqueParameterResolver.FieldId(v)), source.Problem ?? ""], route);
            }
            else if (source.Kind == "bad")
            {
                c.Add("error", "srcMissing.4", null, [sid, image?.Name ?? "", source.Problem ?? ""], route);
            }
            else if (image?.Name is { Length: > 0 })
            {
                c.Add("error", "srcMissing.2", null, [sid, image.Name], route);
            }
            else
            {
                c.Add("error", "srcMissing", null, [sid], route);
            }
        }
        else if (flagged.Count > 0 && !adopted && image is not null)
        {
            c.Add("error", "imgAdopt", null,
                [image.Name.Length > 0 ? image.Name : image.Id,
                string.Join("、", flagged.Select(x => PhotoPlaqueParameterResolver.Phrase($"lossy.{x}.n")))],
                route);
        }
        else if (source.Kind == "decoding")
        {
            result.Pending = true;
            result.PendingWhy = "decode";
        }

        // The saved field's node counts are shown as Nx+1 by Ny+1.
        if (source.Kind == "saved" && source.Field is { } stored)
        {
            c.Add("info", "fldOnly", null, [stored.Nx + 1, stored.Ny + 1], route);
        }
        if (adopted)
        {
            c.Add("info", "imgLossy", null,
                [string.Join("；", flagged.Select(x => PhotoPlaqueParameterResolver.Phrase(
                    "lossy.item", PhotoPlaqueParameterResolver.Phrase($"lossy.{x}.n"),
                    PhotoPlaqueParameterResolver.Phrase($"lossy.{x}.ch"))))], route);
        }

        var settings = PhotoPlaqueImageSettings.FromParameters(v);
        // The crop is checked only for an editable original with decoded pixels, after rotation
        // has been applied to the dimensions.
        if (source.Kind == "orig" && source.Decoded is { } original && source.Editable)
        {
            var tx = PhotoPlaqueImageMapping.TxDims(original, settings.Rotation);
            result.Transformed = (tx.Width, tx.Height);
            var crop = PhotoPlaqueImageMapping.CropPlan(tx.Width, tx.Height, settings);
            if (!crop.Ok)
            {
                c.Add("error", "cropOut", "im.cu", [
                    PhotoPlaqueParameterResolver.R(settings.CropScale), PhotoPlaqueParameterResolver.R(crop.ULo, 4),
                    PhotoPlaqueParameterResolver.R(1.0 - crop.ULo, 4), PhotoPlaqueParameterResolver.R(crop.VLo, 4),
                    PhotoPlaqueParameterResolver.R(1.0 - crop.VLo, 4),
                ]);
            }
        }

        if (source.Kind is "orig" or "decoding")
        {
            // Grid counts are clamped to int.MaxValue. More than 500000 nodes raises nodeBudget,
            // with the smallest pitch that fits the budget as a suggestion.
            var grid = PhotoPlaqueImageSampler.Grid(m.Wi, m.Hi, settings.Pitch);
            result.Grid = ((int)Math.Min(grid.Nx, int.MaxValue), (int)Math.Min(grid.Ny, int.MaxValue), grid.Nodes);
            if (grid.Nodes > 500000L)
            {
                c.Add("error", "nodeBudget", "smp.d", [
                    grid.Nodes.ToString("N0", CultureInfo.InvariantCulture),
                    500000L.ToString("N0", CultureInfo.InvariantCulture),
                    PhotoPlaqueParameterResolver.R(PhotoPlaqueImageSampler.MinPitch(m.Wi, m.Hi, 500000L)),
                ]);
            }
        }

        // Every srcMissing variant shares the "srcMissing" proto, so all of them count. Structural
        // errors do not block the field lookup.
        var fatal = result.Issues.Any(i => i.Level == "error" &&
            i.Proto is "srcNone" or "srcMissing" or "imgAdopt" or "cropOut" or "nodeBudget");
        PhotoPlaqueSignalField? field = null;
        // A decoding source is already pending, so no field is looked up for it.
        if (!fatal && !result.Pending)
        {
            if (source.Kind == "saved" && source.Field is { } savedField)
            {
                field = savedField.ToSignalField();
                // The node count is computed in long; for example, Nx 399 and Ny 299 give 400 ×
                // 300 = 120000.
                result.Grid = (savedField.Nx, savedField.Ny, (long)(savedField.Nx + 1) * (savedField.Ny + 1));
            }
            else if (source.Decoded is { } decodedImage && FieldKeyOf(v, source) is { } key)
            {
                field = FieldCache.TryGetValue(key, out var cachedField) ? cachedField : null;
                // Generation happens inline only when sync is set. A failed build records an error
                // instead of a field.
                if (field is null && sync)
                {
                    var build = PhotoPlaqueImageSampler.FieldSync(decodedImage, settings, key, false, token);
                    if (build.Field is { } generated)
                    {
                        field = generated;
                        Remember(FieldCache, FieldOrder, key, generated, limit: 24);
                    }
                    else if (build.Error is { } failure)
                    {
                        AddFieldError(c, failure, settings);
                    }
                }
                // Any error, including a structural one, prevents the pending "gen" state, so the
                // result is final rather than waiting.
                if (field is null && !result.Issues.Any(i => i.Level == "error"))
                {
                    result.Pending = true;
                    result.PendingWhy = "gen";
                }
            }
        }

        // While the full field is generating, a proxy is built at a pitch of at least 1.2; a pitch
        // of 0.4 becomes 1.2, and a pitch of 2 stays 2. Proxy results are marked Proxy, so
        // EvaluateCached does not store them.
        if (field is null && result.Pending && result.PendingWhy == "gen" && source.Decoded is { } proxyOriginal)
        {
            var pitch = Math.Max(1.2, settings.Pitch);
            var proxySettings = settings.WithPitch(pitch);
            // The pitch is part of the proxy key. An empty string is used when there is no image.
            var proxyKey = PhotoPlaqueImageSampler.FieldKey(image?.Sha is { Length: > 0 } sha ? sha : image?.Id ?? "",
                decision?.Key, settings, pitch);
            if (!ProxyCache.TryGetValue(proxyKey, out var proxy))
            {
                proxy = PhotoPlaqueImageSampler.FieldSync(proxyOriginal, proxySettings, proxyKey, true, token).Field;
                if (proxy is not null)
                {
                    Remember(ProxyCache, ProxyOrder, proxyKey, proxy, limit: 12);
                }
            }
            if (proxy is not null)
            {
                field = proxy;
                result.Proxy = true;
            }
        }

        // This issue is added directly with level "pend" and a fixed native code, bypassing Ctx;
        // its wording distinguishes decoding, a proxy with its pitch, and plain generation.
        if (result.Pending)
        {
            result.Issues.Add(new PhotoPlaqueIssue("pend", "genPending",
                "N-PLQ-GEN-PENDING",
                result.PendingWhy == "decode" ? PhotoPlaqueParameterResolver.Phrase("genPending.decode")
                    : (result.Proxy ? PhotoPlaqueParameterResolver.Phrase("genPending.2",
                        PhotoPlaqueParameterResolver.R(Math.Max(1.2, settings.Pitch), 2))
                        : PhotoPlaqueParameterResolver.Phrase("genPending")),
                null, "img", "src", "", false, false));
        }
        return field;
    }

    /// <summary>
    /// Maps a build failure onto the same nodeBudget and cropOut issues that the upfront checks
    /// raise, using a suggested pitch of 0 when none is given. Any other code becomes an "internal"
    /// error with the failure message.
    /// </summary>
    static void AddFieldError(Ctx c, PhotoPlaqueFieldError err, PhotoPlaqueImageSettings settings)
    {
        if (err.Code == "nodeBudget" && err.Grid is { } grid)
        {
            c.Add("error", "nodeBudget", "smp.d", [
                grid.Nodes.ToString("N0", CultureInfo.InvariantCulture),
                500000L.ToString("N0", CultureInfo.InvariantCulture),
                PhotoPlaqueParameterResolver.R(err.SuggestedPitch ?? 0.0),
            ]);
            return;
        }

        if (err.Code == "cropOut" && err.Crop is { } crop)
        {
            c.Add("error", "cropOut", "im.cu", [
                PhotoPlaqueParameterResolver.R(settings.CropScale),
                PhotoPlaqueParameterResolver.R(crop.ULo, 4),
                PhotoPlaqueParameterResolver.R(1 - crop.ULo, 4),
                PhotoPlaqueParameterResolver.R(crop.VLo, 4),
                PhotoPlaqueParameterResolver.R(1 - crop.VLo, 4),
            ]);
            return;
        }

        c.Add("error", "internal", null, [err.Message]);
    }

    /// <summary>
    /// Drops a leading "img-" or "fld-" and keeps at most 8 characters; for example,
    /// "img-abcdef123456" becomes "abcdef12".
    /// </summary>
    static string Short8(string id)
    {
        var s0 = id.StartsWith("img-", StringComparison.Ordinal) || id.StartsWith("fld-", StringComparison.Ordinal)
            ? id[4..] : id;
        return s0.Length <= 8 ? s0 : s0[..8];
    }

    /// <summary>
    /// Appends issues to one result, deriving the proto, the native code, the placement and the
    /// field dependency for each.
    /// </summary>
    sealed class Ctx(PhotoPlaqueResult r)
    {
        public PhotoPlaqueResult R { get; } = r;

        public PhotoPlaqueIssue Add(string level, string phrase, string? field, object[] args,
            (string Tab, string Group)? at = null, string? subject = null)
        {
            // Variants such as "toneBW.2" share the proto "toneBW", which the proto-based checks
            // in EvaluateCore and SourceAndField rely on.
            var proto = phrase.Split('.')[0];
            var text = args.Length == 0 ? PhotoPlaqueParameterResolver.Phrase(phrase) : PhotoPlaqueParameterResolver.Phrase(phrase, args);
            // An explicit placement wins; otherwise issues without a field go to ("mnt",
            // "status"), and issues with a field go wherever PlaceOf puts that field.
            var (tab, group) = at ?? (field is null ? ("mnt", "status") : PhotoPlaqueParameterResolver.PlaceOf(field));
            // The final constructor flag is true only for the dormant proto.
            var issue = new PhotoPlaqueIssue(level, proto, PhotoPlaqueEvaluator.NativeCode(level, proto),
                text, field, tab, group,
                field is null ? "" : PhotoPlaqueTemplateDefinition.FieldDependency(field), proto == "dormant")
            { Subject = subject };
            R.Issues.Add(issue);
            return issue;
        }

        /// <summary>
        /// Uses the relation issue's message text as given, without phrase lookup. NativeCode
        /// receives the full code and splits it at the dot itself.
        /// </summary>
        public void Take(PhotoPlaqueRelationIssue i)
        {
            R.Issues.Add(new PhotoPlaqueIssue(i.Level, i.Code.Split('.')[0],
                PhotoPlaqueEvaluator.NativeCode(i.Level, i.Code),
                i.Message, i.Field, i.Tab, i.Group,
                i.Field is null ? "" : PhotoPlaqueTemplateDefinition.FieldDependency(i.Field))
            { Subject = i.Obj });
        }
    }

    /// <summary>
    /// Runs the restore action on Dispose; used to undo SlowEvaluationForTests.
    /// </summary>
    private sealed class Scope(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }
}
