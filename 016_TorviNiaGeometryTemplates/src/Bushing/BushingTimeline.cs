/*
 * Turns the insertion stroke into a coloured progress bar and reads it back. Build cuts the
 * distance range [0, travel] at coverage and span ends. It classifies each piece with
 * ClassAtDistance, merges equal neighbours, absorbs tiny Sep slivers and maps distance onto the
 * bar reversed. At converts a slider percent into a step row and in-step progress, which
 * RelationsAt and Text read. NarrowRuns, DisplaySegments and DisplayTimeline give each row an
 * equal slice of the track and widen too-narrow non-Sep segments. Summarize ranks the rows into
 * one outcome.
 */
using System.Globalization;

namespace TorviNia.Geometry.Templates.Bushing;

/// <summary>
/// 轴套装入的时间尺:进度条不是时间轴,是距离参数 d 从 0 推到行程 L。
/// </summary>
public static class BushingTimeline
{
    /// <summary>夹在两段非 Sep 色段之间、短于它的 Sep 段并入两侧中较差的一类。</summary>
    public const double FragmentLength = 0.000001;
    /// <summary>距离比较的容差。</summary>
    public const double RunEps = 1e-12;

    /// <summary>进度条按 200 像素计。</summary>
    public const double TrackPixels = 200;

    /// <summary>这是屏幕元素,不是物理量:窄于它的色段会被加宽并标出。</summary>
    public const double MinPixels = 3;

    /// <summary>滑块量程 0–100。</summary>
    public const double SliderMax = 100;

    /// <summary>
    /// 建色段:在距离断点处切开,相邻同类合并;短的夹缝 Sep 段取两侧较差者。
    /// 色段按 1 − d/L 映到进度条上,终态不同时在末端补一个零长色段。
    /// </summary>
    public static BushingTimelineResult Build(
        double travel, double coverage,
        IReadOnlyList<BushingClassSpan> spans,
        BushingPathClass endClass)
    {
        ArgumentNullException.ThrowIfNull(spans);

        // This is the distance actually reached, e.g. travel 10 and coverage 0.6 give 6; past it
        // ClassAtDistance reports Part.
        var covered = travel * coverage;
        // 断点:0、行程、覆盖终点,以及各区间端点(钳到 [0, 行程])
        var breaks = new SortedSet<double> { 0, travel, covered };
        // The sorted set removes duplicate breakpoints, and clamping keeps span ends outside the
        // stroke from adding pieces beyond the bar.
        foreach (var s in spans)
        {
            breaks.Add(Math.Max(0, Math.Min(travel, s.Span.Lo)));
            breaks.Add(Math.Max(0, Math.Min(travel, s.Span.Hi)));
        }
        var bs = breaks.ToList();

        // 相邻断点之间按中点归类,同类相邻合并
        var runs = new List<(double Lo, double Hi, BushingPathClass Class)>();
        for (var i = 0; i + 1 < bs.Count; i++)
        {
            var a = bs[i];
            var b = bs[i + 1];
            // Pieces shorter than RunEps are skipped so near-equal breakpoints do not produce
            // empty runs.
            if (b - a < RunEps) continue;
            // The class can only change at a breakpoint, so the midpoint stands for the whole
            // piece.
            var k = ClassAtDistance(spans, (a + b) / 2, covered);
            // A new run starts at the previous run's Hi, so skipped slivers are absorbed and runs
            // stay contiguous from 0.
            if (runs.Count > 0 && runs[^1].Class == k) runs[^1] = (runs[^1].Lo, b, k);
            else runs.Add((runs.Count > 0 ? runs[^1].Hi : 0, b, k));
        }
        // Stretching the last run to travel closes any gap left by a skipped sliver at the end.
        if (runs.Count > 0) runs[^1] = (runs[^1].Lo, travel, runs[^1].Class);

        // 两侧都不是 Sep 的短 Sep 段取两侧较差者,再合并,直到不再变化
        bool fixedPoint;
        // Each pass rewrites only the first qualifying Sep sliver and then re-merges, so freshly
        // equal neighbours fuse before the next search. For example, Touch [0,5], Sep
        // [5,5.0000005] and Touch [5.0000005,10] become a single Touch [0,10].
        do
        {
            fixedPoint = false;
            // Starting at 1 and stopping before the last run means the first and last runs are
            // never rewritten.
            for (var i = 1; i + 1 < runs.Count; i++)
            {
                var r = runs[i];
                if (r.Class != BushingPathClass.Sep) continue;
                if (!(r.Hi - r.Lo < FragmentLength)) continue;
                if (runs[i - 1].Class == BushingPathClass.Sep
                    || runs[i + 1].Class == BushingPathClass.Sep) continue;
                runs[i] = (r.Lo, r.Hi, BushingPath.Max(runs[i - 1].Class, runs[i + 1].Class));
                fixedPoint = true;
                break;
            }
            if (fixedPoint)
            {
                var m = new List<(double Lo, double Hi, BushingPathClass Class)>();
                foreach (var r in runs)
                {
                    if (m.Count > 0 && m[^1].Class == r.Class) m[^1] = (m[^1].Lo, r.Hi, r.Class);
                    else m.Add(r);
                }
                runs = m;
            }
        } while (fixedPoint);

        // Distance d lands at 1 − d/travel, e.g. travel 10: run [0,6] becomes [0.4,1] and [6,10]
        // becomes [0,0.4]. Sorting by Start puts the full-stroke end first.
        var visual = runs
            .Select(r => new BushingPathRun(1 - r.Hi / travel, 1 - r.Lo / travel, r.Class))
            .OrderBy(r => r.Start)
            .ToList();
        // After sorting, the last run is the one nearest d = 0. A zero-length run at 1 is appended
        // when the given end class differs from it, or when there are no runs.
        var final = visual.Count > 0 ? visual[^1].Class : BushingPathClass.Idle;
        if (visual.Count == 0 || endClass != final)
            visual.Add(new BushingPathRun(1, 1, endClass));

        // The fold starts from Sep and runs over every visual run, including the appended end
        // marker.
        var worst = BushingPathClass.Sep;
        foreach (var r in visual) worst = BushingPath.Max(worst, r.Class);

        // The third value is the class at full travel.
        return new BushingTimelineResult(visual, worst, ClassAtDistance(spans, travel, covered));
    }

    /// <summary>距离 d 处的类别:超出已覆盖距离为 Part,否则取覆盖 d 的各区间中最差的一类。</summary>
    public static BushingPathClass ClassAtDistance(
        IReadOnlyList<BushingClassSpan> spans, double distance, double covered)
    {
        ArgumentNullException.ThrowIfNull(spans);

        // Anything past covered (with RunEps slack) is Part regardless of spans, e.g. covered 6 at
        // d 6.5.
        if (distance > covered + RunEps) return BushingPathClass.Part; // 超出已覆盖的距离
        // With no covering span the result stays Sep; span ends match inclusively with RunEps
        // slack.
        var k = BushingPathClass.Sep;
        foreach (var s in spans)
            if (distance >= s.Span.Lo - RunEps && distance <= s.Span.Hi + RunEps)
                k = BushingPath.Max(k, s.Class);
        return k;
    }

    /// <summary>滑块位置:先钳到 0–100,非有限按 0;返回所在步与步内进度。</summary>
    public static BushingTimelinePosition At(IReadOnlyList<BushingPathRow> rows, double percent)
    {
        ArgumentNullException.ThrowIfNull(rows);

        // NaN and infinities become 0; the value is then clamped and scaled to 0–1.
        var safe = double.IsFinite(percent) ? percent : 0;
        var slider = Math.Max(0, Math.Min(SliderMax, safe)) / SliderMax;
        var n = rows.Count;
        // With no rows the index is -1, the count 0, the row null, and the step progress equals
        // the slider.
        if (n == 0) return new BushingTimelinePosition(-1, 0, slider, slider, null);
        // For 3 rows at 50%, slider·n is 1.5, giving index 1 and step 0.5. At 100% it is 3,
        // clamped to index 2 with step 1, i.e. the end of the last step.
        var index = Math.Min(n - 1, (int)Math.Floor(slider * n));
        var step = Math.Min(1, slider * n - index);
        return new BushingTimelinePosition(index, n, step, slider, rows[index]);
    }

    /// <summary>滑块位置上的切片:每条关系当时的级别。</summary>
    public static IReadOnlyList<BushingRelationReading> RelationsAt(
        IReadOnlyList<BushingPathRow> rows, double percent)
    {
        var p = At(rows, percent);
        var row = p.Row;
        // Without a row there is nothing to slice, so an empty list is returned.
        if (row is null) return Array.Empty<BushingRelationReading>();
        return row.Relations
            .Select(r => new BushingRelationReading(r, row.RelationClassAt(r, p.StepProgress)))
            .ToList();
    }

    /// <summary>滑块位置的说明文字。</summary>
    public static string Text(IReadOnlyList<BushingPathRow> rows, double percent)
    {
        var position = At(rows, percent);
        var row = position.Row;
        if (row is null) return "没有可检查的装入步骤（参考未启用）";
        var reading = row.At(position.StepProgress);
        // The step number is shown 1-based, and counts use the invariant culture.
        return $"第 {(position.StepIndex + 1).ToString(CultureInfo.InvariantCulture)}／{position.StepCount.ToString(CultureInfo.InvariantCulture)} 步 · {row.Name} · 步内 "
            + $"{BushingPathText.Fmt(position.StepProgress * SliderMax, 0)}％（离到位 "
            + $"{BushingPathText.Fmt(reading.Distance, 2)} mm）· "
            + $"{BushingPath.ClassName(reading.Class)} · 本步全程：{BushingPath.ClassName(row.Worst)}";
    }

    /// <summary>进度条上宽度不足的色段:宽 &lt; minPixels。</summary>
    public static IReadOnlyList<BushingNarrowRun> NarrowRuns(
        IReadOnlyList<BushingPathRow> rows,
        double trackPixels = TrackPixels,
        double minPixels = MinPixels)
    {
        ArgumentNullException.ThrowIfNull(rows);

        // Using at least 1 avoids dividing by zero, although the loop never runs when rows is
        // empty.
        var n = Math.Max(1, rows.Count);
        var result = new List<BushingNarrowRun>();
        for (var index = 0; index < rows.Count; index++)
        {
            var row = rows[index];
            foreach (var run in row.Runs)
            {
                if (run.Class == BushingPathClass.Sep) continue; // 没装起来,没有可检查的状态
                // Each step owns trackPixels/n pixels. With 4 rows over 200 px a step is 50 px, so
                // a run 0.05 wide is 2.5 px and gets flagged. The reported positions
                // (index+start)/n are fractions of the whole bar.
                if ((run.End - run.Start) / n * trackPixels < minPixels)
                    result.Add(new BushingNarrowRun(row.Key, row.Name, index,
                        run.Start, run.End, (index + run.Start) / n, (index + run.End) / n, run.Class));
            }
        }
        return result;
    }

    /// <summary>
    /// Maps run fractions linearly into the pixel range [left, right].
    /// </summary>
    public static IReadOnlyList<BushingDisplaySegment> DisplaySegments(
        IReadOnlyList<BushingPathRun> runs, double left, double right,
        int stepIndex = 0, double minPixels = MinPixels)
    {
        ArgumentNullException.ThrowIfNull(runs);

        var result = new List<BushingDisplaySegment>();
        foreach (var run in runs)
        {
            var a = left + (right - left) * run.Start;
            var b = left + (right - left) * run.End;
            var warned = false;
            // Sep segments are left as drawn. Others are widened symmetrically about their centre,
            // e.g. 10–11 becomes 9.5–12.5, and may overlap neighbours.
            if (run.Class != BushingPathClass.Sep && b - a < minPixels)
            {
                var center = (a + b) / 2;
                a = center - minPixels / 2;
                b = center + minPixels / 2;
                warned = true;
            }
            result.Add(new BushingDisplaySegment(stepIndex, a, b, run.Class, warned, run.Start, run.End));
        }
        return result;
    }

    /// <summary>
    /// Row i gets the slice [i·T/n, (i+1)·T/n] of track width T, and its segments carry i as their
    /// step index.
    /// </summary>
    public static IReadOnlyList<BushingDisplaySegment> DisplayTimeline(
        IReadOnlyList<BushingPathRow> rows,
        double trackPixels = TrackPixels,
        double minPixels = MinPixels)
    {
        ArgumentNullException.ThrowIfNull(rows);

        var n = Math.Max(1, rows.Count);
        var result = new List<BushingDisplaySegment>();
        for (var index = 0; index < rows.Count; index++)
            result.AddRange(DisplaySegments(
                rows[index].Runs,
                trackPixels * index / n,
                trackPixels * (index + 1) / n,
                index,
                minPixels));
        return result;
    }

    /// <summary>一趟试装的书面结论。</summary>
    public static BushingPathSummary Summarize(IReadOnlyList<BushingPathRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);

        var blocked = rows.Where(r => r.Unresolved).ToList();
        // Both ends are 1 − Coverage, the bar position where the reached distance stops.
        var partial = rows.Where(r => r.Coverage < 1).Select(r =>
                new BushingPartialRange(r, 1 - r.Coverage, 1 - r.Coverage))
            .ToList();
        var contact = rows.Where(r => r.Worst is BushingPathClass.Touch or BushingPathClass.Press
            or BushingPathClass.Pen).ToList();

        // Priority order: no rows, then any unresolved row, then any partial coverage, then any
        // row whose worst is Touch, Press or Pen, else clear.
        var outcome = rows.Count == 0 ? BushingPathOutcome.NotChecked
            : blocked.Count > 0 ? BushingPathOutcome.Unresolved
            : partial.Count > 0 ? BushingPathOutcome.Partial
            : contact.Count > 0 ? BushingPathOutcome.CheckedWithFindings
            : BushingPathOutcome.CheckedClear;
        return new BushingPathSummary(outcome, rows, blocked, partial, contact);
    }
}
