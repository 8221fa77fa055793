/*
 * Turns a light-hook parameter map into a cached model and finishes the model's status. InputKey
 * writes the map as an order-independent text key. TryCached and EvaluateCached look that key up
 * in the CacheOrder/CacheIndex pair under CacheGate, keeping the most recently used entry at the
 * front and evicting from the back. CheckFinite and CheckConnected report calculation and
 * connectivity errors to a Collector. Finish fills in the envelope, the standing notes and the
 * status matrix, which it builds by sorting issue codes into the fit, mount and path lists.
 */
using System.Globalization;
using System.Text;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static partial class LightHookParameterResolver
{
    /// <summary>
    /// Tolerance for the 90 mm default-size comparison in Finish, so a side of 90 plus rounding
    /// noise still counts as within 90.
    /// </summary>
    private const double Eps = 1e-9;

    /// <summary>Bound of the evaluation cache; also the segment count the hole circles use.</summary>
    public const int EvaluationCacheCapacity = 32;

    /// <summary>Enum value of <paramref name="key"/>, or null when absent or not an enum.</summary>
    private static string? P(IReadOnlyDictionary<string, TemplateParameterValue> p, string key) =>
        p.GetValueOrDefault(key) is TemplateEnumValue e ? e.Value : null;

    /// <summary>A part outline as a fresh array for the obstacle list, in the hook's own frame the item path
    /// uses (y from the face at YF, z from ZC).</summary>
    private static CadVector2[] Q(LightHookModel m, IReadOnlyList<CadVector2> outline) => [.. outline.Select(v => new CadVector2(v.X - m.YF, v.Y - m.ZC))];

    /// <summary>Order-independent text key of the values; equal keys evaluate alike.</summary>
    public static string InputKey(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Null input throws here, before any cache lookup, so callers of TryCached and
        // EvaluateCached get the same exception.
        ArgumentNullException.ThrowIfNull(values);
        // Sixteen characters per entry is only the starting capacity; the builder grows as needed.
        var sb = new StringBuilder(values.Count * 16);
        foreach (var (k, v) in values.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            // Each value gets a type prefix, so Number 2 ("n2") and Integer 2 ("i2") give
            // different keys. "R" keeps distinct doubles distinct, and text carries its length so
            // its end is unambiguous. Example: {b: Integer 2, a: Number 0.5} becomes "a=n0.5", a
            // U+001F separator, then "b=i2" and a separator.
            sb.Append(k).Append('=').Append(v switch
            {
                TemplateNumberValue n => "n" + n.Value.ToString("R", CultureInfo.InvariantCulture),
                TemplateIntegerValue i => "i" + i.Value.ToString(CultureInfo.InvariantCulture),
                TemplateEnumValue e => "e" + e.Value,
                TemplateBooleanValue b => b.Value ? "b1" : "b0",
                TemplateTextValue t => "t" + t.Value.Length.ToString(CultureInfo.InvariantCulture) + ":" + t.Value,
                _ => "?" + v?.GetType().Name,
            }).Append('\u001f');
        }
        return sb.ToString();
    }

    /// <summary>The cached model of exactly these values, or null when none is cached; evaluates nothing.</summary>
    public static LightHookModel? TryCached(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var key = InputKey(values);
        lock (CacheGate)
        {
            // Nothing is evaluated on a miss. On a hit, the node moves to the front so it is the
            // last candidate for eviction.
            if (!CacheIndex.TryGetValue(key, out var hit)) return null;
            CacheOrder.Remove(hit);
            CacheOrder.AddFirst(hit);
            return hit.Value.Item2;
        }
    }

    /// <summary>Evaluates through a bounded least-recently-used cache keyed by <see cref="InputKey"/>.</summary>
    public static LightHookModel EvaluateCached(IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token = default)
    {
        var key = InputKey(values);
        lock (CacheGate)
        {
            if (CacheIndex.TryGetValue(key, out var hit))
            {
                CacheOrder.Remove(hit);
                CacheOrder.AddFirst(hit);
                return hit.Value.Item2;
            }
        }
        // Evaluation runs outside the lock, so other lookups are not blocked while it runs. Two
        // threads can therefore evaluate the same key at the same time.
        var model = Evaluate(values, token);
        // A cancelled evaluation is never stored in the cache.
        token.ThrowIfCancellationRequested();
        lock (CacheGate)
        {
            // Another thread may have stored this key while the lock was released. Its model is
            // returned, so every caller shares the first stored instance and this one is dropped.
            if (CacheIndex.TryGetValue(key, out var other)) return other.Value.Item2;
            // AddFirst returns the new node, and storing that node in the index keeps both
            // collections describing the same entries.
            CacheIndex[key] = CacheOrder.AddFirst((key, model));
            // Trims from the tail, the least recently used end. With capacity 32, adding the 33rd
            // distinct key removes exactly one entry.
            while (CacheOrder.Count > EvaluationCacheCapacity)
            {
                var last = CacheOrder.Last!;
                CacheOrder.RemoveLast();
                CacheIndex.Remove(last.Value.Item1);
            }
        }
        return model;
    }

    /// <summary>
    /// Returns true only when every outline point, every A0/A1 extrusion bound and every piece
    /// vertex is finite. Otherwise it reports C-LHK-CALC-NAN against h.b.
    /// </summary>
    private static bool CheckFinite(LightHookModel m, Collector c)
    {
        if (m.Parts.All(p => p.Outline.All(v => double.IsFinite(v.X) && double.IsFinite(v.Y))
                && double.IsFinite(p.A0) && double.IsFinite(p.A1)
                && p.Pieces.All(s => s.Vertices.All(v => double.IsFinite(v.X) && double.IsFinite(v.Y) && double.IsFinite(v.Z)))))
            return true;
        c.Error("C-LHK-CALC-NAN", Phrase("C-LHK-CALC-NAN"), "h.b");
        return false;
    }

    /// <summary>Every part with pieces must touch the first one through a chain of touching parts.</summary>
    private static void CheckConnected(LightHookModel m, Collector c)
    {
        // Parts without pieces take no part in the check, and with fewer than two solid parts
        // there is nothing to connect.
        var ps = m.Parts.Where(q => q.Pieces.Count > 0).ToArray();
        if (ps.Length < 2) return;
        // The first solid part is the seed, and every other part must reach it through contacts.
        var seen = new HashSet<int> { 0 };
        // Keeps repeating passes until one adds nothing, because a part can touch the group only
        // through a part reached later. Within a pass, a newly added part already counts for the
        // parts after it. A Hit value of at least -1e-6 counts as contact.
        for (var progress = true; progress;)
        {
            progress = false;
            for (var i = 0; i < ps.Length; i++)
            {
                if (seen.Contains(i)) continue;
                if (seen.Any(j => ps[i].Pieces.Any(a => ps[j].Pieces.Any(b => LightHookSolid.Hit(a, b) >= -1e-6))))
                {
                    seen.Add(i);
                    progress = true;
                }
            }
        }
        // Parts that were never reached are named by their "part." tag phrase, without duplicates,
        // at most four of them, joined with "、".
        var cut = ps.Where((_, i) => !seen.Contains(i)).Select(q => Phrase("part." + q.Tag)).Distinct().Take(4).ToArray();
        if (cut.Length > 0) c.Error("C-LHK-DISCONNECTED", Phrase("C-LHK-DISCONNECTED", string.Join("、", cut)), "h.b");
    }

    /// <summary>Canonical text of the printed geometry: each part's tag, axis, extrusion span and outline key.</summary>
    private static string GeometrySignature(LightHookModel m) =>
        string.Join('|', m.Parts.Select(p => p.Tag + ":" + p.Axis + ":" + Quantize(p.A0) + ":" + Quantize(p.A1) + ":" + PolygonKey(p.Outline)
            + string.Concat(p.Holes.Select(h => "/" + PolygonKey(h)))));

    /// <summary>Envelope, default-size note, evidence, usage notes and the status matrix.</summary>
    private static void Finish(IReadOnlyDictionary<string, TemplateParameterValue> values, LightHookModel m, Collector c)
    {
        // Holds min X, max X, min Y, max Y, min Z, max Z in that order. Starting at ±infinity lets
        // the first vertex set both bounds.
        var b = new[] { double.PositiveInfinity, double.NegativeInfinity, double.PositiveInfinity, double.NegativeInfinity, double.PositiveInfinity, double.NegativeInfinity };
        foreach (var v in m.Parts.SelectMany(p => p.Pieces).SelectMany(s => s.Vertices))
        {
            b[0] = Math.Min(b[0], v.X); b[1] = Math.Max(b[1], v.X);
            b[2] = Math.Min(b[2], v.Y); b[3] = Math.Max(b[3], v.Y);
            b[4] = Math.Min(b[4], v.Z); b[5] = Math.Max(b[5], v.Z);
        }
        if (m.HasGeometry)
        {
            m.Envelope = LightHookEnvelope.Of(b);
            var size = m.EnvelopeSize = m.Envelope.Size;
            var text = string.Join("×", size.Select(s => R(s, 1)));
            m.Default90 = size.All(s => s <= 90 + Eps);
            // The S03 style gets the .2 wording, which lists that style's own parts. Any envelope
            // over 90 gets the .3 wording.
            c.Info("N-LHK-DEF90", m.Default90 ? Phrase(m.Style == "S03" ? "N-LHK-DEF90.2" : "N-LHK-DEF90", text) : Phrase("N-LHK-DEF90.3", text), "h.b");
        }
        m.Evidence = EvidenceState(values, m);
        if (m.Evidence.State == "stale")
            c.Warn("N-LHK-EV-STALE", Phrase("N-LHK-EV-STALE", EvidenceChangeText(m.Evidence)), "ev.st");
        c.Info("N-LHK-LIGHT-ONLY", Phrase("N-LHK-LIGHT-ONLY"), "style");
        c.Info("N-LHK-REAL-UNVERIFIED", Phrase("N-LHK-REAL-UNVERIFIED"), "ev.st");
        // The distinct codes of the model's issues that belong to the given list, in order of
        // first appearance.
        string[] Why(IReadOnlyList<string> codes) => [.. m.Issues.Select(i => i.Code).Where(codes.Contains).Distinct()];
        var fitWhy = Why(FitCodes);
        var mountWhy = Why(MountCodes);
        var pathWhy = Why(PathCodes);
        // Structure is "bad" when any issue code belongs to none of the three lists.
        var structureBad = m.Issues.Any(i => !FitCodes.Contains(i.Code) && !MountCodes.Contains(i.Code) && !PathCodes.Contains(i.Code));
        // Fit is "unknown" whenever item measurement is off, even if fit codes were raised. Path
        // "bad" takes precedence over "unknown" when Path is null.
        m.Status = new LightHookStatus(
            structureBad ? "bad" : "ok",
            !m.ItemUse ? "unknown" : fitWhy.Length > 0 ? "bad" : "ok", fitWhy,
            mountWhy.Length > 0 ? "bad" : "ok", mountWhy,
            pathWhy.Length > 0 ? "bad" : m.Path is null ? "unknown" : "ok", pathWhy,
            m.Evidence.State);
        m.Drawable = m.HasGeometry && DrawableSoFar(m);
    }
}
