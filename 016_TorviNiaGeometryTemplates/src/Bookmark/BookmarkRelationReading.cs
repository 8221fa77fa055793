/*
 * Holds the reading of one relation row at a single path point and the row that evaluates those
 * readings over event points. The row's constructor gives the events to BookmarkTimeline.RunsOf,
 * classifying each point through the cached At. It then takes the worst class over the runs and
 * collects the referents reported at the midpoint of each worst run. Afterwards, Runs, Worst and
 * Who are fixed, and At keeps serving and caching readings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Bookmark;

// 书签关系面板的关系求值（bookmark.md §10.4.2）：每行按事件点求出各段等级，
// 汇总最差等级与造成它的参照物。

// ——— 判读 ———
// 行在某一点 s 上的读数
public sealed record BookmarkRelationReading(BookmarkRelationClass Class, string Why = null,
    double? Margin = null,
    double? Lo = null, double? Hi = null,
    BookmarkPart Part = BookmarkPart.None,
    IReadOnlyList<string> Who = null,
    bool Domain = false,
    BookmarkPagePose PenWitness = null,   // 穿插见证
    BookmarkPagePose SepWitness = null,   // 分离见证
    double? Top = null, double? Dc = null,                 // 覆盖范围最大厚 / 设计薄厚
    bool InWindow = false,
    // 面接触的实际接触面积 mm²
    double? Face = null);

// ——— 一行 ———
public sealed class BookmarkRelationRow
{
    /// <summary>
    /// Once the cache reaches this size, it is emptied completely, with no per-entry eviction.
    /// </summary>
    const int CacheCap = 4096;
    readonly Func<double, BookmarkRelationReading> _at;
    readonly Dictionary<long, BookmarkRelationReading> _cache = new();
    readonly object _gate = new();

    public BookmarkRelationRow(string id, string name, BookmarkRowKind kind,
        string basis, string tier,
        Func<double, BookmarkRelationReading> at, IEnumerable<double> events,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(at);
        ArgumentNullException.ThrowIfNull(events);
        Id = id; Name = name; Kind = kind;
        // basis / tier 是每一行的基础属性标签，构造时就定了，不属于任何 At(s) 调用。
        Basis = basis; Tier = tier;
        _at = at;
        // Cancellation is checked before each classification, so a cancelled token makes the
        // constructor throw OperationCanceledException.
        Runs = BookmarkTimeline.RunsOf(events, s => { cancellationToken.ThrowIfCancellationRequested(); return At(s).Class; });
        Worst = BookmarkTimeline.WorstOf(Runs);
        // 「这个最差等级由谁造成」挂在行上。
        //
        // **只在最差等级那一段里往外挑**：见证必须是在该段上采到的那个值的见证。
        var who = new List<string>();
        // Each run with the worst class is read once at its midpoint, so the run [2, 4] is read at
        // 3. Names are added in first-seen order, empty strings are skipped, duplicates are
        // dropped, and a null Who counts as none.
        foreach (var r in Runs)
            if (r.Class == Worst)
                foreach (var w in At((r.T0 + r.T1) / 2).Who ?? Array.Empty<string>())
                    if (w.Length > 0 && !who.Contains(w)) who.Add(w);
        Who = who;
    }

    public string Id { get; }        // 键，不显示
    public string Name { get; }
    // 行的类别。
    public BookmarkRowKind Kind { get; }

    /// <summary>这一行的推理依据键。</summary>
    public string Basis { get; }

    /// <summary>这一行结论的出处键。</summary>
    public string Tier { get; }

    /// <summary>行在所有 run 上的最差等级。</summary>
    public BookmarkRelationClass Worst { get; }

    /// <summary>把最差等级定下来的参照物。</summary>
    public IReadOnlyList<string> Who { get; }

    /// <summary>全程看不见：没有覆盖的行。</summary>
    public bool Unknown { get; init; }

    /// <summary>Unknown 的原因，由造出这一行的那个器写上去。</summary>
    public string Why { get; init; }

    // 按事件点切出的各段等级。
    public IReadOnlyList<BookmarkRun> Runs { get; }

    // 行在 s 上的读数；按 s 的位模式缓存，满额时清空。
    public BookmarkRelationReading At(double s)
    {
        // Keying on raw bits makes 0.0 and -0.0 separate entries.
        var key = BitConverter.DoubleToInt64Bits(s);
        lock (_gate)
        {
            if (_cache.TryGetValue(key, out var cached)) return cached;
        }
        // The evaluator runs outside the lock, so two threads that miss on the same s may both
        // compute it; the later store replaces the earlier one.
        var reading = _at(s);
        lock (_gate)
        {
            // Suppose the cache holds 4096 entries and a new s arrives: the cache is cleared and
            // then holds only that one reading.
            if (_cache.Count >= CacheCap) _cache.Clear();
            _cache[key] = reading;
        }
        return reading;
    }

    // 只给整条路径上分类为 c 的 run。
    public IReadOnlyList<BookmarkRun> RunsOf(BookmarkRelationClass c)
    {
        // The returned list is a fresh read-only copy that keeps the order of Runs, and it is
        // empty when no run has class c.
        var list = new List<BookmarkRun>();
        list.AddRange(Runs.Where(r => r.Class == c));
        return new ReadOnlyCollection<BookmarkRun>(list);
    }

    /// <summary>最差等级为穿插。</summary>
    public bool Bad => Worst == BookmarkRelationClass.Pen;
}
