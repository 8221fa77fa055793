/*
 * Holds the outcome of running a cookie cutter path through its phases and lets callers sample it
 * at a normalized position. At maps a value in [0,1] onto one phase and turns it into a travel
 * distance within that phase. It then evaluates that phase's rows at the distance and merges their
 * contact states into one CookieCutterPathAt snapshot.
 */
namespace TorviNia.Geometry.Templates.CookieCutter;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Result of processing a cookie cutter path through its phases.</summary>
public sealed class CookieCutterProcessResult
{
    internal CookieCutterProcessResult(
        CookieCutterProcessStatus status, CookieCutterFitResult fit, CookieCutterSupportStatic support,
        CookieCutterPositions positions, IReadOnlyList<CookieCutterPhase> phases,
        IReadOnlyList<CookieCutterPathRow> rows, IReadOnlyList<string> inputErrors,
        IReadOnlyList<CookieCutterReferenceRelation> references,
        IReadOnlyList<CookieCutterRelationIssue> issues, bool handShown)
    {
        Status = status; Fit = fit; Support = support; Positions = positions; Phases = phases;
        Rows = rows; InputErrors = inputErrors; References = references; Issues = issues; HandShown = handShown;
    }

    public CookieCutterProcessStatus Status { get; }
    /// <summary>
    /// Any status other than the four named ones falls through to "hit".
    /// </summary>
    public string Code => Status switch { CookieCutterProcessStatus.Ok => "ok", CookieCutterProcessStatus.Touch => "touch",
        CookieCutterProcessStatus.PossibleTouch => "ptouch", CookieCutterProcessStatus.Unknown => "unk", _ => "hit" };
    public CookieCutterFitResult Fit { get; }
    public CookieCutterSupportStatic Support { get; }
    public CookieCutterPositions Positions { get; }
    public IReadOnlyList<CookieCutterPhase> Phases { get; }
    public IReadOnlyList<CookieCutterPathRow> Rows { get; }
    public IReadOnlyList<CookieCutterPathRow> UnknownRows
    {
        // Builds a fresh filtered read-only list on every access.
        get { var rows = new List<CookieCutterPathRow>(); rows.AddRange(Rows.Where(r => r.Unknown)); return rows.AsReadOnly(); }
    }
    public bool InputInvalid => InputErrors.Count > 0;
    public IReadOnlyList<string> InputErrors { get; }
    public IReadOnlyList<CookieCutterReferenceRelation> References { get; }
    public IReadOnlyList<CookieCutterRelationIssue> Issues { get; }
    public bool HandShown { get; }

    public CookieCutterPathAt? At(double s)
    {
        var n = Phases.Count;
        if (n == 0) return null;
        // Non-finite input is treated as the start of the path.
        if (!double.IsFinite(s)) s = 0d;
        s = Math.Clamp(s, 0d, 1d);
        var coarse = s * n;
        // The epsilon gives an exact boundary to the earlier phase: with 4 phases and s = 0.5,
        // coarse is 2, so i = 1 and t = 1 rather than i = 2 and t = 0.
        var i = Math.Clamp((int)Math.Ceiling(coarse - 1e-12) - 1, 0, n - 1);
        var t = Math.Clamp(coarse - i, 0d, 1d);
        var ph = Phases[i];
        // Mirror phases measure distance upward from 0 to Length, while the others measure it from
        // Length down to 0.
        var d = ph.Mirror ? ph.Length * t : ph.Length * (1d - t);
        var boundary = i < n - 1 && Math.Abs(t - 1d) <= 1e-12;
        var rows = ph.Rows.Select(r => Row(r, d)).ToList();
        double? sp = ph.Mover == CookieCutterMember.Stamp ? ph.Z0 + d : null;
        // At the end of a Cut phase followed by a Stamp phase, the stamp's non-hold rows are added
        // at full stamp length, and the stamp position jumps to that phase's end.
        if (boundary && ph.Id == CookieCutterPhaseId.Cut && Phases[i + 1].Id == CookieCutterPhaseId.Stamp)
        {
            var next = Phases[i + 1];
            rows.AddRange(next.Rows.Where(r => !r.Hold).Select(r => Row(r, next.Length)));
            sp = next.Z0 + next.Length;
        }
        var known = rows.Where(r => r.State != CookieCutterContactState.Unknown).ToList();
        // The first state in Order present among known rows wins, defaulting to Clear when no row
        // is known.
        var merged = CookieCutterPathAt.Order.FirstOrDefault(o => known.Any(r => r.State == o), CookieCutterContactState.Clear);
        // Hit or Touch outrank unknown rows; otherwise any unknown row turns the combined state
        // into Unknown.
        var state = merged is CookieCutterContactState.Hit or CookieCutterContactState.Touch
            ? merged : (rows.Any(r => r.State == CookieCutterContactState.Unknown) ? CookieCutterContactState.Unknown : merged);
        var hitNow = rows.Where(r => r.State == CookieCutterContactState.Hit).Select(r => r.Row.Index).ToHashSet();
        // Known rows that hit somewhere along the path but are not hitting at this sample.
        var still = Rows.Where(r => !r.Unknown && r.Hit.Count > 0 && !hitNow.Contains(r.Index)).ToList();
        // The soft band is reported only when d lies inside its expected intervals.
        var soft = ph.Soft is CookieCutterSoftBand b && CookieCutterIntervals.Any(b.Expected, d) ? b : null;
        // When the stamp moves, its height follows d; otherwise the fixed Zc position is used.
        var zc = ph.Mover == CookieCutterMember.Stamp ? ph.Z0 + d : Positions.Zc;
        return new CookieCutterPathAt(s, i, ph.Id, d, boundary, state, merged, rows.AsReadOnly(), still.AsReadOnly(), soft, zc, sp);
    }

    /// <summary>
    /// Evaluates one row's contact state and nominal value at distance d.
    /// </summary>
    private static CookieCutterPathAtRow Row(CookieCutterPathRow r, double d) => new(r, d, r.StateAt(d), r.NominalAt(d));
}
