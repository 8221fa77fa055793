using System.Globalization;
using System.Text;

namespace TorviNia.Core.Templates;

/// <summary>
/// Soap-dish parameter resolution: value readers, the derived-field sync, the bounded evaluation
/// cache, and Evaluate, which turns the definition's parameters into a <see cref="SoapDishModel"/>.
/// </summary>
public static partial class SoapDishParameterResolver
{
    /// <summary>Bounded memo of evaluated geometry.</summary>
    public const int EvaluationCacheCapacity = 32;

    private const double Eps = 1e-9;
    private const double Rad = Math.PI / 180;

    /// <summary>One lock for CacheOrder and CacheIndex; both change together under it.</summary>
    private static readonly object CacheGate = new();
    private static readonly LinkedList<(string Key, SoapDishModel Model)> CacheOrder = new();
    private static readonly Dictionary<string, LinkedListNode<(string Key, SoapDishModel Model)>> CacheIndex = new(StringComparer.Ordinal);

    public static string E(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => ((TemplateEnumValue)values[id]).Value;

    public static double N(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => values[id] switch
    {
        TemplateNumberValue number => number.Value,
        TemplateIntegerValue integer => integer.Value,
        _ => throw new InvalidCastException(id)
    };

    public static bool B(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => ((TemplateBooleanValue)values[id]).Value;

    /// <summary>An optional key counts only when its ".set" flag is present and true.</summary>
    public static bool Known(IReadOnlyDictionary<string, TemplateParameterValue> values, string key)
        => !SoapDishTemplateDefinition.OptionalKeys.Contains(key)
           || values.GetValueOrDefault(SoapDishTemplateDefinition.SetId(key)) is TemplateBooleanValue b && b.Value;

    /// <summary>Number shown with at most <paramref name="digits"/> decimals; non-finite is "—", -0 is 0.</summary>
    public static string R(double value, int digits = 2)
        => !double.IsFinite(value) ? "—"
           : (digits == 0 ? Math.Round(value, 0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture)
           : Math.Round(value, digits, MidpointRounding.AwayFromZero).ToString("0." + new string('#', digits), CultureInfo.InvariantCulture))
          switch { "-0" => "0", var s => s };

    public static string Label(string id)
        => SoapDishTemplateDefinition.Definition.Parameters.FirstOrDefault(p => p.Id == id)?.LabelKey ?? id;

    /// <summary>Quarter turns from the drain frame (outlet at -v) to the use frame.</summary>
    public static int TurnsOf(string direction) => direction switch { "right" => 1, "back" => 2, "left" => 3, _ => 0 };

    /// <summary>Soap footprint in the use frame: length along x unless turned by 90°.</summary>
    public static (double X, double Y) SoapPose(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => E(values, "s.rot") == "90" ? (N(values, "s.W"), N(values, "s.L")) : (N(values, "s.L"), N(values, "s.W"));

    /// <summary>Outer size: given directly, or the soap plus both placing margins and both walls.</summary>
    public static (double W, double D) ResolveDims(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        if (E(values, "dimBy") != "soap") return (N(values, "W"), N(values, "D"));
        var (x, y) = SoapPose(values);
        var tw = N(values, "tw");
        return (x + 2 * N(values, "ex") + 2 * tw, y + 2 * N(values, "ey") + 2 * tw);
    }

    /// <summary>
    /// Run of the sloped floor along the drain direction: the inner depth of the body, or for the
    /// two-piece styles the depth inside the tray's seat step.
    /// </summary>
    public static double SlopeLength(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var (w, d) = ResolveDims(values);
        var depth = TurnsOf(E(values, "dr.dir")) % 2 == 0 ? d : w;
        var inner = depth - 2 * N(values, "tw");
        return SoapDishTemplateDefinition.IsTwoPiece(E(values, "style")) ? inner - 2 * N(values, "t.wl") : inner;
    }

    /// <summary>Slope by angle or by rise over the run.</summary>
    public static SoapDishSlope SlopeOf(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var length = SlopeLength(values);
        if (E(values, "dr.by") == "rise")
        {
            var rise = N(values, "dr.dh");
            return new SoapDishSlope(length, Math.Atan2(rise, length) / Rad, rise, rise / length);
        }
        var angle = N(values, "dr.a");
        var tan = Math.Tan(angle * Rad);
        return new SoapDishSlope(length, angle, length * tan, tan);
    }

    /// <summary>Keys written by <see cref="SyncDerived"/> for the current bases.</summary>
    public static IReadOnlyList<string> DerivedKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => [.. E(values, "dimBy") == "soap" ? new[] { "W", "D" } : new[] { "ex", "ey" }, E(values, "dr.by") == "rise" ? "dr.a" : "dr.dh"];

    /// <summary>
    /// Writes the derived cluster back on a copy: the outer size or the placing margins, whichever
    /// the dimension basis does not take as input, and the slope value the slope basis does not.
    /// Out-of-range or non-finite results are skipped so the dependent check reports the culprit.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> SyncDerived(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var next = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        void Put(string key, double value)
        {
            var p = SoapDishTemplateDefinition.Definition.Parameters.First(p => p.Id == key);
            if (double.IsFinite(value) && value >= p.Minimum - Eps && value <= p.Maximum + Eps)
                next[key] = new TemplateNumberValue(value);
        }
        try
        {
            var (x, y) = SoapPose(values);
            var tw = N(values, "tw");
            if (E(values, "dimBy") == "soap")
            {
                var (w, d) = ResolveDims(values);
                Put("W", w); Put("D", d);
            }
            else
            {
                Put("ex", (N(values, "W") - 2 * tw - x) / 2);
                Put("ey", (N(values, "D") - 2 * tw - y) / 2);
            }
            var s = SlopeOf(next);
            if (double.IsFinite(s.Length) && s.Length > 0 && double.IsFinite(s.Angle) && double.IsFinite(s.Rise))
            {
                if (E(values, "dr.by") == "rise") Put("dr.a", s.Angle);
                else Put("dr.dh", s.Rise);
            }
        }
        catch (Exception e) when (e is KeyNotFoundException or InvalidCastException) { }
        return next;
    }

    /// <summary>Changes override entries by ordinal key on a new dictionary.</summary>
    public static Dictionary<string, TemplateParameterValue> Apply(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, TemplateParameterValue> changes)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(changes);
        var output = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        foreach (var (key, value) in changes) output[key] = value;
        return output;
    }

    /// <summary>Cache key from the canonical values; each value kind is tagged separately.</summary>
    public static string InputKey(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var key = new StringBuilder(values.Count * 16);
        foreach (var (id, value) in values.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            key.Append(id).Append('=');
            switch (value)
            {
                case TemplateNumberValue number: key.Append('n').Append(number.Value.ToString("R", CultureInfo.InvariantCulture)); break;
                case TemplateIntegerValue integer: key.Append('i').Append(integer.Value.ToString(CultureInfo.InvariantCulture)); break;
                case TemplateEnumValue enumeration: key.Append('e').Append(enumeration.Value); break;
                case TemplateBooleanValue boolean: key.Append(boolean.Value ? "b1" : "b0"); break;
                case TemplateTextValue text: key.Append('t').Append(text.Value.Length).Append(':').Append(text.Value); break;
                default: key.Append('?').Append(value?.GetType().Name); break;
            }
            key.Append('\u001F');
        }
        return key.ToString();
    }

    /// <summary>Cached model for equal values (moved to the front), or null; a null input gives null.</summary>
    public static SoapDishModel? TryCached(IReadOnlyDictionary<string, TemplateParameterValue>? values)
    {
        if (values is null) return null;
        var key = InputKey(values);
        lock (CacheGate)
        {
            if (!CacheIndex.TryGetValue(key, out var node)) return null;
            CacheOrder.Remove(node);
            CacheOrder.AddFirst(node);
            return node.Value.Model;
        }
    }

    /// <summary>Evaluates through the bounded cache; a cancelled run is not stored.</summary>
    public static SoapDishModel EvaluateCached(IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token = default)
    {
        if (TryCached(values) is { } cached) return cached;
        var model = Evaluate(values, token);
        token.ThrowIfCancellationRequested();
        var key = InputKey(values);
        lock (CacheGate)
        {
            if (CacheIndex.TryGetValue(key, out var existing)) return existing.Value.Model;
            CacheIndex[key] = CacheOrder.AddFirst((key, model));
            while (CacheOrder.Count > EvaluationCacheCapacity)
            {
                var last = CacheOrder.Last!;
                CacheOrder.RemoveLast();
                CacheIndex.Remove(last.Value.Key);
            }
        }
        return model;
    }

    /// <summary>The panel's evaluation: derived fields synced first, then the cached model.</summary>
    public static SoapDishModel Derive(IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token = default)
        => EvaluateCached(SyncDerived(values), token);

    /// <summary>Keys that take part in the current style and bases; only these are range-checked as errors.</summary>
    public static IReadOnlyList<string> ActiveKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var style = E(values, "style");
        var keys = new List<string> { "s.L", "s.W", "s.T", "s.r", "H", "r", "tw", "tb" };
        if (Known(values, "s.wmin")) keys.Add("s.wmin");
        keys.AddRange(E(values, "dimBy") == "soap" ? ["ex", "ey"] : ["W", "D"]);
        if (style == "S01") keys.AddRange(["rb.n", "rb.b", "rb.p", "rb.h", "rb.g"]);
        else
        {
            keys.AddRange(["g.n", "g.ws", "g.bw", "g.t", "g.m", "g.me", "t.c", "t.wl", "t.hs", "t.lip"]);
            if (E(values, "t.feet") != "none") keys.AddRange(["t.fd", "t.fi"]);
            if (B(values, "t.notch")) keys.AddRange(["t.nw", "t.nd"]);
        }
        if (SoapDishTemplateDefinition.Drains(style))
        {
            keys.AddRange([E(values, "dr.by") == "rise" ? "dr.dh" : "dr.a", "dr.wo", "dr.uo", "dr.hs", "dr.ls"]);
            if (style == "S03") keys.Add("dr.ho");
            if (E(values, "env.mode") == "edge") keys.AddRange(["env.x", "env.h", "env.t"]);
        }
        else
        {
            keys.AddRange(["w.res", "w.dry"]);
            if (Known(values, "w.lv")) keys.Add("w.lv");
            if (Known(values, "w.tgt")) keys.Add("w.tgt");
        }
        return keys;
    }

    /// <summary>Range, whole-number and finiteness problems of the given known keys, with labelled messages.</summary>
    private static List<(string Key, string Message)> FieldErrors(IReadOnlyDictionary<string, TemplateParameterValue> values, IEnumerable<string> keys)
    {
        var issues = new List<(string, string)>();
        foreach (var key in keys)
        {
            if (!Known(values, key)) continue;
            var d = SoapDishTemplateDefinition.Definition.Parameters.First(p => p.Id == key);
            var v = N(values, key);
            if (!double.IsFinite(v)) issues.Add((key, Phrase("field.nan")));
            else if (d.Kind == TemplateParameterKind.WholeNumber && Math.Abs(v - Math.Round(v)) > Eps) issues.Add((key, Phrase("field.int")));
            else if ((d.Minimum is double min && v < min - Eps) || (d.Maximum is double max && v > max + Eps))
                issues.Add((key, Phrase("field.range", R(d.Minimum!.Value, 2), R(d.Maximum!.Value, 2), d.Unit ?? "")));
        }
        return issues;
    }

    /// <summary>
    /// Builds the model: structural input problems stop at once; field range errors stop before
    /// geometry; then the frame, the member parts, the soap, water and destination checks, the
    /// envelope and the status.
    /// </summary>
    public static SoapDishModel Evaluate(IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        var definition = SoapDishTemplateDefinition.Definition;
        var structural = TemplateParameterValidator.Validate(definition, values).Issues;
        if (definition.Parameters.Any(p => !values.ContainsKey(p.Id))
            || structural.Any(i => i.Code is "type" or "unknown" or "allowlist" or "required" or "finite"))
        {
            var bad = new SoapDishModel
            {
                Style = values.GetValueOrDefault("style") is TemplateEnumValue s && SoapDishTemplateDefinition.Styles.Contains(s.Value) ? s.Value : "S02"
            };
            foreach (var issue in structural.Where(i => i.Code != "range"))
            {
                bad.Issues.Add(issue);
                bad.Contexts.Add(new SoapDishIssueContext());
            }
            if (bad.Issues.Count == 0)
            {
                bad.Issues.Add(new TemplateValidationIssue("style", "C-SDH-INCOMPLETE", Phrase("C-SDH-INCOMPLETE")));
                bad.Contexts.Add(new SoapDishIssueContext());
            }
            return bad;
        }

        var model = new SoapDishModel { Style = E(values, "style") };
        var w = new Collector(model);
        var active = ActiveKeys(values);
        foreach (var (key, message) in FieldErrors(values, active))
            w.Error("C-FIELD", "「" + Label(key) + "」" + message, key);
        // Out-of-range values on inactive keys are kept as dormant entries and info notes only.
        var activeSet = active.ToHashSet(StringComparer.Ordinal);
        foreach (var (key, message) in FieldErrors(values, SoapDishTemplateDefinition.NumberKeys.Where(k => !activeSet.Contains(k))))
        {
            model.Dormant.Add(new TemplateValidationIssue(key, "C-FIELD", "「" + Label(key) + "」" + message));
            w.Info("N-SDH-DORMANT-FIELD", Phrase("N-SDH-DORMANT-FIELD", Label(key), message), key);
        }
        if (w.Any) return model;

        token.ThrowIfCancellationRequested();
        Frame(values, model, w);
        if (w.Any) return model;
        Build(values, model, w);
        if (!model.Parts.All(p => p.Pieces.All(s => s.Vertices.All(v => double.IsFinite(v.X) && double.IsFinite(v.Y) && double.IsFinite(v.Z)))))
        {
            model.Parts.Clear();
            w.Error("C-SDH-CALC-NAN", Phrase("C-SDH-CALC-NAN"), "H");
            return model;
        }
        model.ZMin = model.Parts.SelectMany(p => p.Pieces).Select(s => s.Bounds[4]).DefaultIfEmpty(double.PositiveInfinity).Min();
        if (model.ZMin < -1e-6) w.Error("C-SDH-BELOW-BASE", Phrase("C-SDH-BELOW-BASE", R(model.ZMin, 3)), "dr.ls");
        token.ThrowIfCancellationRequested();
        CheckSoap(values, model, w);
        CheckWater(values, model, w);
        token.ThrowIfCancellationRequested();
        CheckDestination(values, model, w);
        Finish(values, model, w);
        return model;
    }

    private sealed class Collector(SoapDishModel model)
    {
        /// <summary>Every issue gets a context, so Issues and Contexts share an index.</summary>
        public void Error(string code, string message, string field, SoapDishIssueContext? context = null)
        {
            model.Issues.Add(new TemplateValidationIssue(field, code, message));
            model.Contexts.Add(context ?? new SoapDishIssueContext());
        }

        public void Warn(string code, string message, string field, string? fixGen = null)
            => model.Notes.Add(new SoapDishNote(field, code, message, "warn", fixGen));

        public void Info(string code, string message, string field)
            => model.Notes.Add(new SoapDishNote(field, code, message, "info", null));

        public bool Has(string code) => model.Issues.Any(i => i.Code == code);
        public bool Any => model.Issues.Count > 0;
    }
}
