/*
 * Maps a 0–100 slider value to a step of a try-on path and a progress within that step, then reads
 * the relation class and remaining distance there. RowRuns slices a row's 0–1 sweep at every
 * relation run endpoint and keeps the worst class in each slice. RowAt, Text and NarrowRuns build
 * on it, while Worst and Coverage summarise whole path lists.
 */
using System.Globalization;
using System.Text.Json;
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>
/// One risky slice reported by NarrowRuns: Start and End lie within its step's 0–1 sweep, and
/// GlobalStart and GlobalEnd are the same slice scaled to the whole track.
/// </summary>
public sealed record SplitCollarNarrowRun(
    string StepKey,
    string StepName,
    int StepIndex,
    double Start,
    double End,
    double GlobalStart,
    double GlobalEnd,
    SplitCollarRelationClass Class);

public static class SplitCollarTimeline
{
    public const double TrackWidth = 200.0,
        MinWidth = 3.0,
        SliderMaximum = 100.0,
        ProgressSlack = 1e-12;
    public static SplitCollarTimelinePosition At(IReadOnlyList<SplitCollarPathRow> rows, double percent)
    {
        ArgumentNullException.ThrowIfNull(rows);
        double value = double.IsFinite(percent) ? percent : 0; // NaN/Infinity play as 0
        // Clamps to 0–100 and scales to 0–1, so 150 plays as 1 and -5 plays as 0.
        double position = Math.Max(0, Math.Min(SliderMaximum, value)) / SliderMaximum;
        int count = rows.Count;
        if (count == 0) return new(-1, 0, position, position, null);
        // The last step absorbs position 1. With 4 rows, 1.0 gives floor(4)=4, which is capped to
        // step 3 with progress 1. A position of 0.6 gives step 2 with progress 0.4.
        var step = Math.Min(count - 1, (int)Math.Floor(position * count));
        return new(step, count, Math.Min(1, position * count - step), position, rows[step]);
    }

    public static IReadOnlyList<SplitCollarSweepRun> RowRuns(SplitCollarPathRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (row.Off) return [new(0, 1, SplitCollarRelationClass.Off)];
        var cuts = new SortedSet<double> { 0.0, 1.0 };
        foreach (var relation in row.Relations)
            foreach (var run in relation.Runs)
            {
                cuts.Add(run.From);
                cuts.Add(run.To); // every relation's run cuts the row, so the worst is exact, not sampled
            }

        var values = cuts.ToArray();
        var joined = new List<SplitCollarSweepRun>();
        for (var i = 0; i + 1 < values.Length; i++)
        {
            // A slice between neighbouring cuts has a single class, so testing its midpoint is
            // enough. Negative ranks count as 0, and Sep is the floor.
            var mid = (values[i] + values[i + 1]) / 2;
            var best = SplitCollarRelationClass.Sep;
            foreach (var relation in row.Relations)
            foreach (var run in relation.Runs)
                if (mid >= run.From && mid <= run.To
                    && Math.Max(0, SplitCollarRelationClasses.Rank(run.Class))
                        > Math.Max(0, SplitCollarRelationClasses.Rank(best)))
                    best = run.Class; // worst relation class inside each slice
            // Neighbouring slices of the same class merge, so no two adjacent runs in the result
            // share a class.
            if (joined.Count > 0 && joined[^1].Class == best) joined[^1] = joined[^1] with { To = values[i + 1] };
            else joined.Add(new(values[i], values[i + 1], best));
        }

        return joined;
    }

    public static SplitCollarTimelineReading RowAt(SplitCollarPathRow row, double s)
    {
        ArgumentNullException.ThrowIfNull(row);
        var runs = RowRuns(row);
        SplitCollarSweepRun? at = null;
        foreach (var run in runs)
            if (s >= run.From - ProgressSlack && s <= run.To + ProgressSlack) { at = run; break; }

        at ??= runs.Count > 0 ? (SplitCollarSweepRun?)runs[^1] : null;
        // Remaining distance falls linearly to 0 at s=1: s=0.25 with Distance 8 gives 6.
        return new(at?.Class ?? SplitCollarRelationClass.Sep, row.Off ? 0 : (1 - s) * row.Distance);
    }

    public static CadVector3 Offset(SplitCollarPathRow row, double s)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (row.Off) return new(0, 0, 0);
        // The step's offset direction is scaled by the remaining distance, giving the full offset
        // at s=0 and a zero offset at s=1.
        var distance = (1 - s) * row.Distance;
        var sweep = row.Step.Offset;
        return new(sweep.X * distance, sweep.Y * distance, sweep.Z * distance);
    }

    public static string Text(IReadOnlyList<SplitCollarPathRow> rows, double percent)
    {
        var position = At(rows, percent);
        var row = position.Row;
        if (row is null) return "没有可检查的装入步骤";
        var prefix = string.Create(CultureInfo.InvariantCulture, $"第 {position.StepIndex + 1}／{position.StepCount} 步 · {row.Name}");
        if (row.Off) return $"{prefix} · 未启用（{row.Why}）";
        var reading = RowAt(row, position.StepProgress);
        return $"{prefix} · 步内 {SplitCollarConvex.Fmt(position.StepProgress * SliderMaximum, 0)}％"
            + $"（离到位 {SplitCollarConvex.Fmt(reading.Distance, 2)} mm）· {SplitCollarRelationClasses.Name(reading.Class)}"
            + $" · 本步全程：{SplitCollarRelationClasses.Name(row.Worst)}";
    }

    public static SplitCollarRelationClass Worst(IReadOnlyList<SplitCollarPathRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        var result = SplitCollarRelationClass.Sep;
        foreach (var row in rows)
            result = SplitCollarRelationClasses.Worse(result, row.Worst);
        return result;
    }

    public static SplitCollarPathCoverage Coverage(IReadOnlyList<SplitCollarPathRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        var loaded = rows.Where(r => !r.Off).ToList();
        // The path counts as fully covered only when at least one row is loaded and every loaded
        // row has Coverage of at least 1 and is not unresolved.
        return new(
            rows.Count,
            loaded.Count,
            loaded.Count > 0 && loaded.All(r => r.Coverage >= 1 && !r.Unresolved),
            [.. rows.Where(r => r.Off).Select(r => r.Name)],
            [.. loaded.Where(r => r.Unresolved).Select(r => r.Name)]);
    }

    public static IReadOnlyList<SplitCollarNarrowRun> NarrowRuns(
        IReadOnlyList<SplitCollarPathRow> rows,
        double trackWidth = TrackWidth,
        double minWidth = MinWidth)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // count sets each step's share of the track. With 4 rows and width 200, a 0.05 slice is
        // 0.05/4*200 = 2.5 units, which is under 3, so it is reported.
        var count = rows.Count == 0 ? 1 : rows.Count;
        var result = new List<SplitCollarNarrowRun>();
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            foreach (var run in RowRuns(row))
                // Off/Sep slices are not risk, so a sliver there is not reported.
                if (run.Class is not (SplitCollarRelationClass.Off or SplitCollarRelationClass.Sep)
                    && (run.To - run.From) / count * trackWidth < minWidth)
                    result.Add(new(row.Key, row.Name, i, run.From, run.To, (i + run.From) / count, (i + run.To) / count, run.Class));
        }

        return result;
    }
}
