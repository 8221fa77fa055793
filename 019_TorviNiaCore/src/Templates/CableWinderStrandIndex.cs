/*
 * Buckets 3D segments into a uniform horizontal grid keyed by each coordinate divided by the cell
 * size and floored, so a query only visits cells near its point. Add stores a segment and
 * remembers the cells it was filed under. Mark returns the current segment count, and Reset pops
 * segments newest first back to that count, so marks are undone in reverse order of taking.
 * RequiredHeight gathers candidates from cells within dd of q, skips repeats and measures each
 * segment's horizontal distance to q.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// A uniform grid over the strand segments drawn so far, with marks to undo later
/// additions, used to find the height needed to clear them.
/// </summary>
public sealed class CableWinderStrandIndex
{
    private readonly double _cell;
    private readonly Dictionary<(long X, long Y), List<int>> _grid = new();
    private readonly List<(CadVector3 A, CadVector3 B)> _segs = new();
    private readonly List<List<(long X, long Y)>> _cellsOf = new();

    public CableWinderStrandIndex(double d)
    {
        // Cell size is at least 1: d = 0.4 still gives 1-unit cells.
        _cell = Math.Max(1, d);
    }

    public int Mark() => _segs.Count;

    public void Add(CadVector3 a, CadVector3 b)
    {
        int idx = _segs.Count;
        _segs.Add((a, b));
        // A segment is filed in every cell of its bounding box. For example, x from 0.5 to 2.5
        // with cell 1 covers columns 0, 1 and 2. Some of those cells the segment never crosses,
        // which adds candidates but never drops one.
        long x0 = (long)Math.Floor((Math.Min(a.X, b.X)) / _cell);
        long x1 = (long)Math.Floor((Math.Max(a.X, b.X)) / _cell);
        long y0 = (long)Math.Floor((Math.Min(a.Y, b.Y)) / _cell);
        long y1 = (long)Math.Floor((Math.Max(a.Y, b.Y)) / _cell);
        var cells = new List<(long, long)>();
        for (long cx = x0; cx <= x1; cx++)
        {
            for (long cy = y0; cy <= y1; cy++)
            {
                if (!_grid.TryGetValue((cx, cy), out var list))
                {
                    _grid[(cx, cy)] = list = new List<int>();
                }
                list.Add(idx);
                cells.Add((cx, cy));
            }
        }
        // _cellsOf stays index-aligned with _segs, so Reset can find a segment's cells by its
        // index.
        _cellsOf.Add(cells);
    }

    public void AddPolyline(IReadOnlyList<CadVector3> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        for (int i = 1; i < points.Count; i++)
        {
            Add(points[i - 1], points[i]);
        }
    }

    public void Reset(int mark)
    {
        while (_segs.Count > mark)
        {
            int last = _segs.Count - 1;
            foreach (var cell in _cellsOf[last])
            {
                if (_grid.TryGetValue(cell, out var list))
                {
                    // Removal runs newest first, and each index was appended last to its cells, so
                    // the tail entry normally matches; Remove searches the list otherwise.
                    if (list.Count > 0 && list[^1] == last)
                    {
                        list.RemoveAt(list.Count - 1);
                    }
                    else
                    {
                        list.Remove(last);
                    }
                }
            }
            _cellsOf.RemoveAt(last);
            _segs.RemoveAt(last);
        }
    }

    /// <summary>
    /// The largest sg * (z - zF) + sqrt(dd^2 - d^2) over every indexed segment whose
    /// horizontal distance d from q is below dd, with z the segment's height at its point
    /// nearest to q; negative infinity when no segment is in range.
    /// </summary>
    public double RequiredHeight(CadVector2 q, double zF, int sg, double dd)
    {
        double required = double.NegativeInfinity;
        long x0 = (long)Math.Floor((q.X - dd) / _cell), x1 = (long)Math.Floor((q.X + dd) / _cell);
        long y0 = (long)Math.Floor((q.Y - dd) / _cell), y1 = (long)Math.Floor((q.Y + dd) / _cell);
        HashSet<int>? seen = null;
        for (long cx = x0; cx <= x1; cx++)
        {
            for (long cy = y0; cy <= y1; cy++)
            {
                if (!_grid.TryGetValue((cx, cy), out var candidates))
                {
                    continue;
                }
                foreach (int cand in candidates)
                {
                    // One segment can sit in several scanned cells; the set makes it count once.
                    seen ??= new HashSet<int>();
                    if (!seen.Add(cand))
                    {
                        continue;
                    }
                    var (a, b) = _segs[cand];
                    double ex = b.X - a.X, ey = b.Y - a.Y;
                    double elen = ex * ex + ey * ey;
                    double tt = elen > 0
                        ? ((q.X - a.X) * ex + (q.Y - a.Y) * ey) / elen
                        : 0;
                    // Clamping uses the nearest point on the segment itself, not on its infinite
                    // line.
                    tt = Math.Max(0, Math.Min(1, tt));
                    double dx = a.X + ex * tt - q.X, dy = a.Y + ey * tt - q.Y;
                    double d2 = dx * dx + dy * dy;
                    if (d2 >= dd * dd)
                    {
                        continue;
                    }
                    double z = a.Z + (b.Z - a.Z) * tt;
                    // With dd = 1, d² = 0.36, z = 3, zF = 1 and sg = 1, the candidate is 2 +
                    // sqrt(0.64) = 2.8.
                    required = Math.Max(required,
                        sg * (z - zF) + Math.Sqrt(dd * dd - d2));
                }
            }
        }
        return required;
    }
}
