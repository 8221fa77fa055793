/*
 * Decides how a page relates to a height field over a motion's progress, and turns that into
 * relation rows, an overall conclusion and a list of issues. Evaluate runs a chain of guard checks
 * on the page settings, motion inputs and reference range. At the first failing guard it adds one
 * unknown row and returns through Finish with a scope and flags. Otherwise it builds upper and
 * lower rows, and sometimes a union row, all sampled at shared progress events, then computes a
 * target. Issues later reads a finished result and maps its scope, flags, rows and target to
 * issues in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Templates;
namespace TorviNia.Geometry.Templates.Bookmark
{
public static class BookmarkRelations
{
    /// <summary>
    /// Half-extent of the wide window in Target: x and y run from -Far to Far, and depth stops at
    /// page.D.
    /// </summary>
    private const double Far = 10000.0;
    /// <summary>
    /// Three contiguous segments covering progress 0 to 1; Finish attaches this same list to every
    /// result.
    /// </summary>
    public static IReadOnlyList<BookmarkPhaseSegment> Phases { get; } =
        new BookmarkPhaseSegment[]
        {
            new BookmarkPhaseSegment(BookmarkPhase.Approach, 0.0, 0.4),
            new BookmarkPhaseSegment(BookmarkPhase.Hold, 0.4, 0.6),
            new BookmarkPhaseSegment(BookmarkPhase.Exit, 0.6, 1.0),
        };
    /// <summary>
    /// Guards run in order: a disabled page gives Off; an unknown source or bad keys gives Unknown;
    /// blank keys give Missing; motion errors or a non-finite gap give InputBad; a missing range
    /// gives RangeInvalid. The field is required only after all of them pass.
    /// </summary>
    public static BookmarkRelationResult Evaluate(BookmarkRelationInput input, System.Threading.CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        var page = input.Page; var rows = new List<BookmarkRelationRow>();
        // Returns with no rows, so Finish's conclusion falls through to Unknown because rows.Count
        // is 0.
        if (!page.Use) return Finish(input, rows, BookmarkScope.Off);
        if (!page.SourceKnown || page.BadKeys.Count > 0)
        {
            rows.Add(UnknownRow("pg", BookmarkRelationText.T("bmr.row.pg"), page.UnknownText ?? BookmarkParameterResolver.Phrase("pg.why.unk"))); return Finish(input, rows, BookmarkScope.Unknown);
        }
        if (page.BlankKeys.Count > 0)
        {
            rows.Add(UnknownRow("pg", BookmarkRelationText.T("bmr.row.pg"), page.UnknownText ?? BookmarkParameterResolver.Phrase("pg.why.blank", string.Join("、", page.BlankKeys.Select(BookmarkTemplateDefinition.FieldLabel))))); return Finish(input, rows, BookmarkScope.Known, missing: page.BlankKeys);
        }
        // With no listed errors but a non-finite gap, "mv.g" is reported as the bad key instead.
        if (input.Motion.InputErrors.Count > 0 || !double.IsFinite(input.Motion.Gap))
        {
            rows.Add(UnknownRow("pg", BookmarkRelationText.T("bmr.row.pg"), BookmarkParameterResolver.Phrase("pg.why.proc")));
            return Finish(input, rows, BookmarkScope.Known, inputBad: input.Motion.InputErrors.Count > 0 ? input.Motion.InputErrors : new[] { "mv.g" });
        }
        var reference = input.Reference;
        if (reference is null || !reference.HasRange)
        {
            rows.Add(UnknownRow("pg", BookmarkRelationText.T("bmr.row.pg"), BookmarkParameterResolver.Phrase("pg.why.range")));
            return Finish(input, rows, BookmarkScope.Known, rangeInvalid: true);
        }
        // Earlier exits never touch the field, so a null field is only an error on this fully
        // known path.
        var field = input.Field ?? throw new ArgumentException("页面关系需要高度场：几何可生成时才求页面关系。", nameof(input));
        double gap = input.Motion.Gap;
        // Holds start depth, gap and end depth; for example D=2 and gap=0.5 give an end of 2.5.
        var position = new BookmarkProcessPosition(reference.D, gap, reference.D + gap);
        bool bounded = reference.HasDomain;
        // Computed once and given to every row as its sample points, so all rows are read at the
        // same progress values.
        var S = BookmarkTimeline.ProgressEvents(field, reference, gap);
        cancellationToken.ThrowIfCancellationRequested();
        bool s03 = field.Chain.IsS03;
        string basis = BookmarkRelationText.T(bounded ? "bmr.basis.bound" : "bmr.basis.exact");
        // On an S03 chain each side label is wrapped in the clip phrase; otherwise it is the plain
        // label.
        string Abs(string key) => s03 ? BookmarkRelationText.T("bmr.row.clip", BookmarkRelationText.T(key)) : BookmarkRelationText.T(key);
        BookmarkRelationReading Eval(BookmarkPageSide side, double s) => Read(field, reference, gap, side, s);
        rows.Add(new BookmarkRelationRow("pgU", Abs("bmr.row.pgU"), BookmarkRowKind.Up, basis, BookmarkRelationText.T("bmr.tier.exact"),
            s => Eval(BookmarkPageSide.Up, s), S, cancellationToken));
        rows.Add(new BookmarkRelationRow("pgL", Abs("bmr.row.pgL"), BookmarkRowKind.Lo, basis, BookmarkRelationText.T("bmr.tier.exact"),
            s => Eval(BookmarkPageSide.Lo, s), S, cancellationToken));
        // The union row is added only when the reference has a domain and at least one of its two
        // errors is positive.
        if (bounded && (reference.ZbError > 0.0 || reference.GzError > 0.0))
            rows.Add(new BookmarkRelationRow("pgA", BookmarkRelationText.T("bmr.row.pgA"), BookmarkRowKind.All,
                BookmarkRelationText.T("bmr.basis.union"), BookmarkRelationText.T("bmr.tier.union"),
                s => Eval(BookmarkPageSide.All, s), S, cancellationToken));
        // A Part target adds an unknown "rest" row, which Finish counts as potential and Issues
        // reports as pgPart.
        var target = Target(field, reference);
        if (target.State == BookmarkTargetState.Part)
            rows.Add(UnknownRow("rest", BookmarkRelationText.T("bmr.row.rest"), BookmarkRelationText.T("bmr.why.rest", BookmarkParameterResolver.R(target.UncheckedArea, 1))));
        return Finish(input, rows, BookmarkScope.Known, page: reference, position: position, target: target);
    }
    /// <summary>
    /// States are checked in order. Depth at or below 1e-7 gives Off, no material in the page
    /// window gives Shallow, and an empty shrunk window on a bounded page gives Maybe. Uncovered
    /// area above 1e-6 gives Part; otherwise the state is Ok. Example: wideArea 12 and covered 9
    /// leave 3, which is Part.
    /// </summary>
    public static BookmarkTarget Target(BookmarkHeightField field, BookmarkPageReference page)
    {
        ArgumentNullException.ThrowIfNull(field);
        ArgumentNullException.ThrowIfNull(page);
        var chain = field.Chain;
        var penWindow = BookmarkPageRelation.PageWindow(page, page.Dx, page.D);
        var top = BookmarkClearance.TopIn(field, penWindow);
        double wideArea = BookmarkClearance.ProjectedArea(field, new BookmarkWindow(-Far, Far, -Far, page.D));
        double covered = top.HasMaterial ? top.Area : 0.0;
        // Clamped so that covered area larger than the wide area yields 0 rather than a negative
        // value.
        double area = Math.Max(0.0, wideArea - covered);
        bool bounded = page.HasDomain;
        // Shrinks the window by the x and depth errors to test for material inside it; an
        // unbounded page skips the test and counts as interior.
        bool interior = !bounded || BookmarkClearance.TopIn(field, penWindow.Inflate(-page.XError, -page.DepthError)).HasMaterial;
        var state = page.D <= 1e-7 ? BookmarkTargetState.Off : !top.HasMaterial ? BookmarkTargetState.Shallow : !interior ? BookmarkTargetState.Maybe : area > 1e-6 ? BookmarkTargetState.Part : BookmarkTargetState.Ok;
        bool yArc = !chain.IsS01;
        double depth = page.D;
        double limit = Math.Min(page.D, chain.L);
        double? q = top.HasMaterial ? top.Top : null;
        var part = top.Part; double penAreaValue = wideArea; double uncheckedArea = area; double columnArea = covered;
        // Both flags are false on S01 chains; otherwise D must exceed Y0 or Yj by more than 1e-7.
        bool yTouch = yArc && page.D > chain.Y0 + 1e-7; bool yHit = yArc && page.D > chain.Yj + 1e-7; double peak = chain.Ts;
        // Remaining offset Gz - Zb - top, null without material; for example Gz 5, Zb 1 and top 3
        // give 1.
        double? topOffsetValue = top.HasMaterial ? page.Gz - page.Zb - top.Top : null;
        return new BookmarkTarget(state, depth, limit, q, part, penAreaValue, uncheckedArea, columnArea, yTouch, yHit, peak, topOffsetValue, page.Zb, bounded, yArc);
    }
    /// <summary>
    /// Turns progress s into a depth through the timeline pose, reads the page relation at that
    /// depth and repackages it. The contact part's name is listed only when the class is not Sep.
    /// </summary>
    private static BookmarkRelationReading Read(BookmarkHeightField field, BookmarkPageReference page, double gap, BookmarkPageSide side, double s)
    {
        var reading = BookmarkPageRelation.Read(field, page, side, BookmarkTimeline.PoseOf(page, gap, s).Depth);
        return new BookmarkRelationReading(reading.Class, null, reading.Margin, reading.Lo, reading.Hi, reading.Part, reading.Class != BookmarkRelationClass.Sep ? new[] { BookmarkPartNames.Name(reading.Part) } : Array.Empty<string>(), reading.Domain, reading.PenWitness, reading.SepWitness, reading.Top, reading.Dc, reading.InWindow, reading.Face);
    }
    /// <summary>
    /// Gives the same Unk reading at every progress with no sample points, and is flagged Unknown
    /// so Finish treats it as potential.
    /// </summary>
    private static BookmarkRelationRow UnknownRow(string id, string name, string why)
    {
        var unknown = new BookmarkRelationReading(BookmarkRelationClass.Unk, why, null, null, null);
        return new BookmarkRelationRow(id, name, BookmarkRowKind.All, BookmarkRelationText.T("bmr.basis.unk"), null, _ => unknown, Array.Empty<double>()) { Unknown = true, Why = why };
    }
    /// <summary>
    /// Conclusion priority is Hit, then Unknown, then PossibleTouch, then Unknown when there are no
    /// rows, then Touch, then Ok. Worst starts at Sep and keeps the highest-ranked row class, with
    /// earlier rows winning ties.
    /// </summary>
    private static BookmarkRelationResult Finish(BookmarkRelationInput input, List<BookmarkRelationRow> rows, BookmarkScope scope, IReadOnlyList<string>? missing = null, IReadOnlyList<string>? inputBad = null, bool rangeInvalid = false, BookmarkPageReference? page = null, BookmarkProcessPosition? position = null, BookmarkTarget? target = null)
    {
        bool damage = rows.Any(x => x.Worst == BookmarkRelationClass.Pen);
        bool potential = rows.Any(x => x.Worst == BookmarkRelationClass.Unconf || x.Unknown);
        bool possible = rows.Any(x => x.Worst == BookmarkRelationClass.PossTouch);
        bool clear = rows.Any(x => x.Worst == BookmarkRelationClass.Touch);
        var conclusion = damage ? BookmarkPathConclusion.Hit : potential ? BookmarkPathConclusion.Unknown : possible ? BookmarkPathConclusion.PossibleTouch : rows.Count == 0 ? BookmarkPathConclusion.Unknown : clear ? BookmarkPathConclusion.Touch : BookmarkPathConclusion.Ok;
        var worst = BookmarkRelationClass.Sep;
        foreach (var row in rows)
        {
            if (BookmarkRelationClassifier.Rank(row.Worst) > BookmarkRelationClassifier.Rank(worst))
            {
                worst = row.Worst;
            }
        }
        return new BookmarkRelationResult { Input = input, Rows = rows, Phases = Phases, Scope = scope, Missing = missing ?? Array.Empty<string>(), InputBad = inputBad ?? Array.Empty<string>(), RangeInvalid = rangeInvalid, Page = page, Position = position, Target = target, Unknown = rows.Where(x => x.Unknown).Select(x => x.Name).ToArray(), Conclusion = conclusion, Worst = worst };
    }
    private static void Add(List<BookmarkRelationIssue> o, string code, string level, string? field, string phraseKey, IReadOnlyList<string> args, BookmarkRelationRow? row = null, IReadOnlyList<BookmarkRun>? runs = null)
    {
        // Resolves where the issue belongs from its code and field before the phrase is built from
        // the same arguments.
        var (place, full) = BookmarkTemplateDefinition.IssuePlace(code, field);
        o.Add(new BookmarkRelationIssue(code, level, BookmarkParameterResolver.Phrase(phraseKey, args.ToArray()), field, place, full, args, phraseKey, row?.Name, row?.Id, runs ?? Array.Empty<BookmarkRun>(), row?.Tier));
    }
    public static IReadOnlyList<BookmarkRelationIssue> Issues(BookmarkRelationResult r)
    {
        ArgumentNullException.ThrowIfNull(r);
        var o = new List<BookmarkRelationIssue>();
        var page = r.Input.Page;
        // Points at the first bad key while listing every bad key's label.
        if (r.InputBad.Count > 0) Add(o, "procInput", "warn", r.InputBad[0], "procInput", new[] { string.Join("、", r.InputBad.Select(BookmarkTemplateDefinition.FieldLabel)) });
        if (r.Scope == BookmarkScope.Off) { Add(o, "pgOff", "info", null, "pgOff", Array.Empty<string>()); return o; }
        // The first row's reason is used when one exists; with no rows the generic unknown phrase
        // is used, and no further issues follow.
        if (r.Scope == BookmarkScope.Unknown || r.Missing.Count > 0)
        {
            Add(o, "pgUnk", "warn", "pg.Gz", "pgUnk", new[] { r.Rows.Count > 0 ? r.Rows[0].Why ?? "" : BookmarkParameterResolver.Phrase("pg.why.unk") });
            return o;
        }
        // Row and target issues are suppressed once bad input has been reported.
        if (r.InputBad.Count > 0) return o;
        if (page.Source == "demo")
        {
            Add(o, "pgDemo", "info", "pg.Gz", "pgDemo", new[] { BookmarkParameterResolver.R(page.Gz.GetValueOrDefault(double.NaN), 3), BookmarkParameterResolver.R(page.D.GetValueOrDefault(double.NaN), 2) });
        }
        foreach (var row in r.Rows)
        {
            if (row.Unknown) { Add(o, "pgPart", "warn", "pg.x0", "pgPart", new[] { row.Name, row.Why ?? "" }, row); continue; }
            // The union row is reported only when it is Pen and no other row is Pen, so one hit is
            // not reported twice.
            if (row.Kind == BookmarkRowKind.All && (row.Worst != BookmarkRelationClass.Pen || r.Rows.Any(x => !ReferenceEquals(x, row) && x.Worst == BookmarkRelationClass.Pen))) continue;
            var runs = row.RunsOf(row.Worst);
            string win = BookmarkReadout.RunsText(runs);
            if (row.Worst == BookmarkRelationClass.Pen)
            {
                string who = row.Who.Count > 0 ? BookmarkRelationText.T("bmr.issue.who", string.Join("、", row.Who)) : "";
                // Lower-side hits point at pg.zb; every other hit points at pg.Gz.
                Add(o, "pgHit", "error", row.Kind == BookmarkRowKind.Lo ? "pg.zb" : "pg.Gz", "pgHit", new[] { row.Name, who, win, row.Basis }, row, runs);
                continue;
            }
            if (row.Worst == BookmarkRelationClass.Unconf)
            {
                // The witness is read at the midpoint of the first run; for example a run from 0.2
                // to 0.4 is read at 0.3.
                string wit = runs.Count > 0 ? BookmarkReadout.WitnessText(row.At((runs[0].T0 + runs[0].T1) / 2.0)) : "";
                string detail = wit.Length > 0 ? BookmarkParameterResolver.Phrase("pgPoss.wit", wit) : "";
                // Picks the first error field that is positive, checked in the order eG, ez, ed,
                // ex.
                string fld = page.ErrG > 0 ? "pg.eG" : page.ErrZ > 0 ? "pg.ez" : page.ErrD > 0 ? "pg.ed" : "pg.ex";
                Add(o, "pgPoss", "warn", fld, "pgPoss", new[] { row.Name, win, detail, row.Basis }, row, runs);
                continue;
            }
            if (row.Worst == BookmarkRelationClass.PossTouch) { Add(o, "pgPTouch", "info", page.ErrG > 0 ? "pg.eG" : "pg.ez", "pgPTouch", new[] { row.Name, win }, row, runs); continue; }
            if (row.Worst == BookmarkRelationClass.Touch) { Add(o, "pgTouch", "info", "pg.Gz", "pgTouch", new[] { row.Name, win }, row, runs); continue; }
        }
        if (r.Target is { } t)
        {
            // An Off target's message depends on whether any row reached Pen.
            if (t.State == BookmarkTargetState.Off) Add(o, "pgPos", "warn", "pg.dx", "pgPos", new[] { BookmarkParameterResolver.Phrase(r.Rows.Any(x => x.Worst == BookmarkRelationClass.Pen) ? "pgPos.pen" : "pgPos.none") });
            else if (t.State == BookmarkTargetState.Shallow) Add(o, "pgShort", "warn", "pg.D", "pgShort", new[] { BookmarkParameterResolver.R(t.Depth, 2) });
            else if (t.State == BookmarkTargetState.Maybe) Add(o, "pgPos", "warn", "pg.ex", "pgPos.maybe", Array.Empty<string>());
        }
        return o;
    }
}
}
