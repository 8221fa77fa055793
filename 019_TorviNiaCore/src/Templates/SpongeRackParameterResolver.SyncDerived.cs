/*
 * Copies the parameter map and writes back the values each active basis implies: W and D under net
 * reference, the other slope input for style S01, the hook gap or dh, and the hole spacing or edge
 * offset. A missing key or wrong value type stops the remaining write-backs but keeps those
 * already made, so the step order matters.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>Derived and reverse parameter resolution for the sponge rack.</summary>
public static partial class SpongeRackParameterResolver
{
    /// <summary>
    /// Cuts the quad's bounding box, not the quad itself, into horizontal strips; cuts within 1e-6
    /// of an edge are dropped, so minY 0, maxY 10 and cuts {0, 5, 12} give strips 0–5 and 5–10.
    /// </summary>
    private static List<CadVector2[]> SplitY(CadVector2[] quad, IEnumerable<double> cuts)
    {
        var (minX, maxX, minY, maxY) = SpongeRackPolygons.Bounds(quad);
        var ys = new List<double> { minY };
        ys.AddRange(cuts.Where(y => y > minY + 1e-6 && y < maxY - 1e-6).Order());
        ys.Add(maxY);
        var strips = new List<CadVector2[]>();
        for (var i = 0; i + 1 < ys.Count; i++) strips.Add(Rect(minX, maxX, ys[i], ys[i + 1]));
        return strips;
    }

    /// <summary>Post-SET write-back for the derived cluster. Hook gap ties G = T + dh. Out-of-range
    /// derived values are skipped so the dependent check reports the real culprit.</summary>
    public static Dictionary<string, TemplateParameterValue> SyncDerived(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var next = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        void Put(string key, double value)
        {
            // Each written key must exist in the template definition; a value outside its range
            // widened by Eps is left unwritten.
            var p = SpongeRackTemplateDefinition.Definition.Parameters.First(p => p.Id == key);
            if (double.IsFinite(value) && value >= p.Minimum - Eps && value <= p.Maximum + Eps)
                next[key] = new TemplateNumberValue(value);
        }
        try
        {
            if (E(values, "dimBy") == "net")
            {
                var (w, d) = ResolveDims(values);
                Put("W", w); Put("D", d);
            }
            if (E(values, "style") == "S01")
            {
                var s = SlopeOf(values);
                if (double.IsFinite(s.Length) && s.Length > 0 && double.IsFinite(s.Angle) && double.IsFinite(s.Rise))
                {
                    if (E(values, "dr.by") == "rise") Put("dr.a", s.Angle);
                    else Put("dr.dh", s.Rise);
                }
            }
            if (Known(values, "k.T"))
            {
                // Fixed mode keeps G and recomputes dh: G 30, T 20 gives dh 10; derive mode
                // instead sets G = T + dh.
                if (E(values, "k.gm") == "fixed") Put("k.dh", N(values, "k.G") - N(values, "k.T"));
                else Put("k.G", N(values, "k.T") + N(values, "k.dh"));
            }
            var st = ResolveDims(values).Item1;
            // With W 100 and e 30 the spacing becomes 40; fixed mode reverses this, so spacing 40
            // gives e = 50 − 20 = 30.
            if (E(values, "w.hb") == "derive") Put("w.s", st - 2 * N(values, "w.e"));
            else Put("w.e", st / 2 - N(values, "w.s") / 2);
        }
        catch (Exception e) when (e is KeyNotFoundException or InvalidCastException) { }
        return next;
    }

}
