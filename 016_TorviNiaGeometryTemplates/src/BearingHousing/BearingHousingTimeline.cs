using System.Globalization;

namespace TorviNia.Geometry.Templates.BearingHousing;

/// One narrow run: a positive-span passage whose on-track width is under the
/// threshold, with its step-local [Start,End) and the global span
/// GlobalStart=(StepIndex+Start)/K, GlobalEnd=(StepIndex+End)/K.
/// StepKey is the source path-row key.
public sealed record BearingHousingNarrowRun(string StepKey, string StepName, int StepIndex, double Start, double End, double GlobalStart, double GlobalEnd, BearingHousingPathClass Class);

// The falling train — the document-level "is this safe to machine" indicator.
// A single position p∈[0,1] maps to one step: i = floor(p·K), so step i spans
// [i/K,(i+1)/K) and the step-local phase is p·K − i.
public static class BearingHousingTimeline
{
    /// Width of the falling-train track.
    public const double TrackWidth = 216.0;

    /// The narrow-band threshold — a positive-span passage narrower than this
    /// on the track earns a marker.
    public const double MinWidth = 3.0;

    public static BearingHousingTimelinePosition At(IReadOnlyList<BearingHousingPathRow> rows, double percent)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // A NaN or infinite percent is treated as 0, so the slider never throws and starts at the
        // first step.
        var normalized = double.IsFinite(percent) ? percent : 0.0;
        var progress = Math.Max(0.0, Math.Min(100.0, normalized)) / 100.0;
        var count = rows.Count;
        // With no rows there is no step: index -1, count 0 and a null row, which Text turns into
        // the "none" narration.
        if (count == 0) return new BearingHousingTimelinePosition(-1, 0, progress, progress, null);

        var scaled = progress * count;
        // At percent 100, scaled equals count, so the index is clamped to the last step, whose
        // phase then reads 1.0 rather than 0.
        var stepIndex = Math.Min(count - 1, (int)Math.Floor(scaled));
        // Example: 4 rows at 62.5% gives scaled 2.5, step index 2 and phase 0.5.
        var stepProgress = Math.Min(1.0, scaled - stepIndex);
        return new BearingHousingTimelinePosition(stepIndex, count, stepProgress, progress, rows[stepIndex]);
    }

    // The narration for one step — the train is readable as text alone.
    public static string Text(IReadOnlyList<BearingHousingPathRow> rows, double percent)
    {
        var at = At(rows, percent);
        if (at.Row is null) return BearingHousingGeometryText.T("bhl.none");
        var r = at.Row.At(at.StepProgress);
        return BearingHousingGeometryText.T("bhl.at", (at.StepIndex + 1).ToString(CultureInfo.InvariantCulture), at.StepCount.ToString(CultureInfo.InvariantCulture), at.Row.Name, BearingHousingChecks.Fmt(at.StepProgress * 100.0, 0), BearingHousingChecks.Fmt(r.Distance), BearingHousingPath.ClassName(r.Class), BearingHousingPath.ClassName(at.Row.Worst));
    }

    // The rigid offset of the tool at phase s∈[0,1]: it moves along the step's
    // motion axis by d=(1−s)·distance·sign. `At(rows, percent)` says WHERE on
    // the track the tool is; `Offset` says HOW FAR it has gone.
    public static (double DX, double DY, double DZ) Offset(BearingHousingPathRow row, double s)
    {
        ArgumentNullException.ThrowIfNull(row);
        // At phase 0 the tool sits the full signed distance away; at phase 1 the offset is zero.
        var d = (1.0 - s) * row.Distance * row.Step.Sign;
        // Any axis other than X or Y moves along Z.
        return row.Step.Axis switch
        {
            BearingHousingMotionAxis.X => (d, 0.0, 0.0),
            BearingHousingMotionAxis.Y => (0.0, d, 0.0),
            _                          => (0.0, 0.0, d),
        };
    }


    public static BearingHousingPathClass Worst(IReadOnlyList<BearingHousingPathRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Starts from Sep, so an empty list reports Sep even though nothing was checked; Summary
        // handles empty input first for that reason.
        var worst = BearingHousingPathClass.Sep;
        foreach (var row in rows)
            if (BearingHousingPath.Rank(row.Worst) > BearingHousingPath.Rank(worst)) worst = row.Worst;
        return worst;
    }

    public static double Coverage(IReadOnlyList<BearingHousingPathRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // The weakest step's coverage is the document's coverage; an empty list reports 0.
        return rows.Count == 0 ? 0.0 : rows.Min(r => r.Coverage);
    }

    // The narration names how many checks, the worst class, and — only when
    // there are problem steps (Pen/Near or incomplete coverage) — the first
    // two of them. All-fine narrates just the check count and class.
    public static string Summary(IReadOnlyList<BearingHousingPathRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        if (rows.Count == 0) return BearingHousingGeometryText.T("bhl.unchecked");
        var worst = Worst(rows);
        // A step is a problem when its worst class is Pen or Near, or when it was not fully
        // checked, even if its class is otherwise fine.
        var problem = rows.Where(r => r.Worst == BearingHousingPathClass.Pen || r.Worst == BearingHousingPathClass.Near || r.Coverage < 1.0).ToList();
        var count = rows.Count.ToString(CultureInfo.InvariantCulture);
        return problem.Count == 0
            ? BearingHousingGeometryText.T("bhl.summary", count, BearingHousingPath.ClassName(worst))
            : BearingHousingGeometryText.T("bhl.summary.who", count, BearingHousingPath.ClassName(worst), string.Join("、", problem.Take(2).Select(r => Head(r.Name))));
    }

    /// The narrow runs: on-track width (End−Start)/K·trackWidth < minWidth,
    /// positive-span classes only (separated spans are skipped; touch counts
    /// only when <paramref name="includeTouch"/>). K = max(1, rows.Count).
    public static IReadOnlyList<BearingHousingNarrowRun> NarrowRuns(IReadOnlyList<BearingHousingPathRow> rows, double trackWidth = TrackWidth, double minWidth = MinWidth, bool includeTouch = false)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // K is the divisor for both width and global span; an empty list skips the loop anyway.
        var keys = rows.Count == 0 ? 1 : rows.Count;
        var output = new List<BearingHousingNarrowRun>();
        for (var si = 0; si < rows.Count; si++)
        {
            var row = rows[si];
            foreach (var run in row.Runs)
            {
                if (run.Class == BearingHousingPathClass.Sep) continue;
                if (run.Class == BearingHousingPathClass.Touch && !includeTouch) continue;
                // Example: with 4 steps and track 216, a run spanning 0.05 of its step is
                // 0.05/4·216 = 2.7 wide and is flagged.
                if ((run.End - run.Start) / keys * trackWidth >= minWidth) continue;
                output.Add(new BearingHousingNarrowRun(row.Key, row.Name, si, run.Start, run.End, (si + run.Start) / keys, (si + run.End) / keys, run.Class));
            }
        }
        return output;
    }

    // The note naming the narrow runs — returns "" when no span is narrower
    // than MinWidth (the caller renders nothing).
    public static string NarrowNote(IReadOnlyList<BearingHousingPathRow> rows)
        => NarrowNote(rows, BearingHousingGeometryText.T, NarrowName, s => s);

    public static string NarrowNote(IReadOnlyList<BearingHousingPathRow> rows, Func<string, object[], string> phrase, Func<string, string> stepName, Func<string, string> text)
    {
        ArgumentNullException.ThrowIfNull(phrase);
        ArgumentNullException.ThrowIfNull(stepName);
        ArgumentNullException.ThrowIfNull(text);
        var runs = NarrowRuns(rows);
        if (runs.Count == 0) return string.Empty;
        // Only the first two runs are listed; positions are shown as step-local percentages.
        var items = string.Join(phrase("bhl.sep", Array.Empty<object>()), runs.Take(2).Select(q => phrase("bhl.narrow.item", new object[] { stepName(q.StepName), text(BearingHousingPath.ClassName(q.Class)), BearingHousingChecks.Fmt(q.Start * 100.0), BearingHousingChecks.Fmt(q.End * 100.0) })));
        // Past two runs, the "more" phrase also carries the total count.
        return runs.Count <= 2 ? phrase("bhl.narrow", new object[] { items }) : phrase("bhl.narrow.more", new object[] { items, runs.Count.ToString(CultureInfo.InvariantCulture) });
    }

    /// The name the note greets the user with: the first eight characters of
    /// the step name.
    public static string NarrowName(string stepName)
    {
        ArgumentNullException.ThrowIfNull(stepName);
        // Steps of eight characters or fewer are returned unchanged.
        return stepName.Length <= 8 ? stepName : stepName[..8];
    }

    // The step name up to its first full-width parenthesis.
    private static string Head(string name)
    {
        // Ordinal search for the full-width '（' only; an ASCII '(' does not cut the name.
        var cut = name.IndexOf('（', StringComparison.Ordinal);
        return cut < 0 ? name : name[..cut];
    }
}
