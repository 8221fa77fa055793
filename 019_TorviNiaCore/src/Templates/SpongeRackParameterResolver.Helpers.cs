using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static partial class SpongeRackParameterResolver
{
    /// <summary>
    /// True when the body piece still cuts into an edge solid at the installed pose (hang progress
    /// 100, where the hang move is zero): then no order of the hang steps can avoid the hit.
    /// </summary>
    private static bool Blocking((SpongeRackSolid Body, string Name, string Tag) piece, SpongeRackModel m)
    {
        var move = m.HangPose(100).Move;
        var body = piece.Body.Move(move);
        return (m.Edge?.Solids ?? []).Any(e => SpongeRackSolid.Hit(body, e.Solid) > 0.01);
    }

    /// <summary>
    /// Last step of Evaluate: the envelope and its default-90 note, the real-world note, and the
    /// status lines (structure, fit, mount, drain) read from the codes raised so far.
    /// </summary>
    private static void Finish(IReadOnlyDictionary<string, TemplateParameterValue> values, SpongeRackModel m, Collector w)
    {
        if (m.Parts.Count > 0)
        {
            var b = new[] { double.PositiveInfinity, double.NegativeInfinity, double.PositiveInfinity, double.NegativeInfinity, double.PositiveInfinity, double.NegativeInfinity };
            foreach (var s in m.Parts.SelectMany(p => p.Pieces))
            {
                var sb = s.Bounds;
                for (var i = 0; i < 6; i += 2)
                {
                    b[i] = Math.Min(b[i], sb[i]);
                    b[i + 1] = Math.Max(b[i + 1], sb[i + 1]);
                }
            }
            m.Envelope = SpongeRackEnvelope.Of(b);
            m.EnvelopeSize = m.Envelope.Size;
            m.Default90 = m.EnvelopeSize.All(v => v <= 90.000000001);
            var size = string.Join("×", m.EnvelopeSize.Select(v => R(v, 1)));
            var key = !m.Default90 ? "N-SPR-DEF90.4" : m.Style == "S02" ? "N-SPR-DEF90.2" : m.Style == "S03" ? "N-SPR-DEF90.3" : "N-SPR-DEF90";
            w.Info("N-SPR-DEF90", Phrase(key, size, R(90, 0)), "W");
        }
        w.Info("N-SPR-REAL-UNVERIFIED", Phrase("N-SPR-REAL-UNVERIFIED"), "H");

        var codes = m.Issues.Select(i => i.Code).ToHashSet(StringComparer.Ordinal);
        var structureBlocked = codes.Any(c => Fatal.Contains(c) || DrawableStructure.Contains(c) || c is "C-SPR-DISCONNECTED" or "C-SPR-CALC-NAN" or "C-SPR-BELOW-BASE" or "C-FIELD");
        m.Drawable = m.HasGeometry && !codes.Any(c => Fatal.Contains(c) || c is "C-SPR-CALC-NAN" or "C-FIELD");

        var fitWhy = FitCodes.Where(codes.Contains).ToList();
        var fit = !B(values, "s.use") ? "unverified" : fitWhy.Count > 0 ? "blocked" : "ok";

        var mountErrors = MountCodes.Where(codes.Contains).ToList();
        var mountWhy = mountErrors.Count > 0 ? mountErrors : m.MountWhy.Distinct().ToList();
        var mount = m.Style == "S01" ? "desk" : mountErrors.Count > 0 ? "blocked" : m.MountWhy.Count > 0 ? "unverified" : "ok";

        var drainWhy = DrainCodes.Where(codes.Contains).ToList();
        string drain;
        if (drainWhy.Count > 0) drain = "blocked";
        else if (w.HasWarn("N-SPR-RETENTION-KEPT")) { drain = "partial"; drainWhy.Add("N-SPR-RETENTION-KEPT"); }
        else if (m.Notes.Any(n => n.Code == "N-SPR-DEST-UNKNOWN")) { drain = "unverified"; drainWhy.Add("N-SPR-DEST-UNKNOWN"); }
        else drain = "ok";

        m.Status = new SpongeRackStatus(structureBlocked ? "blocked" : "ok", fit, fitWhy, mount, mountWhy, drain, drainWhy);
    }
}
