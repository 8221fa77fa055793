/*
 * Gathers path-scan findings into a PathScan: hits and maybes are deduplicated by key, and only
 * the smallest qualifying near-miss gap is kept. FitsVoid checks whether section points, rotated
 * by an angle, stay within the pocket's void radius. Collector writes errors into the model's
 * Issues and Contexts lists, and writes warnings and info into Notes.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

// Knob-Pull-Fortsetzung: NUTZERFÜHRUNG. Der Resolver gibt zu den harten
// Fakten Vermutungen und Beinahe‑Treffer — er entscheidet nichts, die
// Absicht bleibt die des Nutzers.
public static partial class KnobPullParameterResolver
{
    /// <summary>
    /// When a.knob is set, no side phrase is produced and the result is the empty string.
    /// </summary>
    private static string SidePhrase(string id, ref PathScan a) =>
        a.knob ? "" : Phrase(SideKey(id));
    private static void AddHit(string key, double t, string msg,
        string part, string field, string? fix, ref PathScan a)
    {
        // HashSet.Add returns false for a key already seen, so only the first hit per key is kept.
        if (!a.hk.Add(key))
        {
            return;
        }
        a.hits.Add(new KnobPullPathHit(key, t, PhaseOf(a.m, t), msg, part, field, fix));
    }
    private static void AddMaybe(string key, double t, string msg,
        string with, string field, ref PathScan a)
    {
        if (!a.mk.Add(key))
        {
            return;
        }
        a.maybes.Add(new KnobPullPathMaybe(key, t, PhaseOf(a.m, t), msg, with, field));
    }
    private static void NoteClose(double t, double gap, string what,
        string field, ref PathScan a)
    {
        // The gap must lie strictly between 0.005 and 0.1−Eps and beat the stored gap by more than
        // Eps. For example, with 0.05 stored, a new 0.05 is ignored but 0.03 replaces it.
        if (gap > 0.005 && gap < 0.1 - Eps
            && (a.close == null || gap < a.close.Gap - Eps))
        {
            a.close = new KnobPullPathClose(t, PhaseOf(a.m, t), gap, what, field);
        }
    }


    // Im System eines Abrissschnitts (u längs, v0 zum Ziel).
    private static CadVector2 ToSection(double u, ref SectionFrame a, ref SectionOffset b) => new(
        u * a.ux + b.v0 * a.vx, u * a.uz + b.v0 * a.vz);

    /// <summary>
    /// An empty point list passes. The check fails on the first point lying beyond VoidRadius+Eps
    /// at its rotated polar angle.
    /// </summary>
    private static bool FitsVoid(double al, ref SectionFrame a, ref SectionPoints b)
    {
        var ca = Math.Cos(al);
        var sa = Math.Sin(al);
        foreach (var p in b.pts)
        {
            // This rotates (X,Y) by al. For example, al=π/2 maps (1,0) to (0,1).
            var p2 = p.X * ca - p.Y * sa;
            var q = p.X * sa + p.Y * ca;
            if (Math.Sqrt(p2 * p2 + q * q)
                > VoidRadius(a.pk, a.phi, Math.Atan2(q, p2)) + Eps)
            {
                return false;
            }
        }
        return true;
    }
    // Sammeln einer Meldung: Code, Nachricht, Feld.
    private sealed class Collector(KnobPullModel model)
    {
        public void Error(string code, string message, string field,
            KnobPullIssueContext? context = null)
        {
            model.Issues.Add(new TemplateValidationIssue(field, code, message));
            // A context is appended for every error, with a default one when none is given, so
            // Contexts stays index-aligned with Issues.
            model.Contexts.Add(context
                ?? new KnobPullIssueContext(null, null, null, null, double.NaN, null, false));
        }

        public void Warn(string code, string message, string field,
            string? fixGen = null, string? position = null)
            => model.Notes.Add(new KnobPullNote(field, code, message, "warn", fixGen, position));

        public void Info(string code, string message, string field)
            => model.Notes.Add(new KnobPullNote(field, code, message, "info", null, null));

        public bool Has(string code) => model.Issues.Any(i => i.Code == code);

        public bool HasWarn(string code)
            => model.Notes.Any(n => n.Level == "warn" && n.Code == code);

        /// <summary>
        /// Only errors count here; warnings and info notes do not.
        /// </summary>
        public bool Any => model.Issues.Count > 0;
    }

    /// <summary>
    /// The struct is passed by ref, so an assignment to close inside NoteClose persists for the
    /// caller.
    /// </summary>
    private struct PathScan
    {
        public bool knob;
        public HashSet<string> hk;
        public List<KnobPullPathHit> hits;
        public KnobPullModel m;
        public HashSet<string> mk;
        public List<KnobPullPathMaybe> maybes;
        public KnobPullPathClose? close;
    }

    private struct SectionFrame
    {
        public double ux;
        public double vx;
        public double uz;
        public double vz;
        public KnobPullPocket pk;
        public double phi;
    }

    private struct SectionOffset
    {
        public double v0;
    }

    private struct SectionPoints
    {
        public List<CadVector2> pts;
    }
}
