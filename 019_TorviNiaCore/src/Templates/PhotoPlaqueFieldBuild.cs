/*
 * Builds a height field from a decoded RGBA image by averaging a tone-mapped luminance over a box
 * around each node of a regular grid that covers the image area. PhotoPlaqueImageSampler.CreateJob
 * checks the size and pitch, crop, node budget and tone, then creates a PhotoPlaqueFieldJob. The
 * job's Step integrates each cell row along x and can be called in slices. Finish then integrates
 * those row results along y, clamps the values to [0,1] and hashes the field. FieldSync runs both
 * phases in one call, and FieldKey derives a cache key from the settings.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorviNia.Core.Templates;

/// 高度场构建的终端结果（可用 / 诊断）。
public sealed record PhotoPlaqueFieldBuild(
    PhotoPlaqueSignalField? Field, PhotoPlaqueFieldStats? Stats, PhotoPlaqueFieldError? Error)
{
    /// <summary>
    /// True exactly when a field was built; a failed build carries an Error instead.
    /// </summary>
    public bool Ok => Field is not null;
}

/// <summary>
/// Works as a two-pass separable box filter in which each pass integrates a piecewise-constant
/// function through prefix sums, so each node's window average costs constant time once the prefix
/// is built. Instances keep state: Step must finish every cell row before Finish is called, and
/// Finish caches its result.
/// </summary>
public sealed class PhotoPlaqueFieldJob
{
    /// <summary>
    /// RGBA bytes, four per pixel, located through Map.
    /// </summary>
    private readonly byte[] _data;
    private readonly double _wi;
    private readonly double _hi;
    /// <summary>
    /// _nx1 and _ny1 are the node counts per axis (cells plus one). _nrow and _ncol are the numbers
    /// of piecewise cells from Cells: one per overlapped source row or column, plus any background
    /// padding cells.
    /// </summary>
    private readonly int _nx1, _ny1, _nrow, _ncol;
    /// <summary>
    /// Cell boundaries in image-area units, one entry longer than the matching index arrays, so
    /// cell j spans _xs[j].._xs[j+1].
    /// </summary>
    private readonly double[] _xs;
    private readonly double[] _ys;
    /// <summary>
    /// Source pixel column (or row, for _yi) for each cell, or -1 for a padding cell that takes the
    /// background tone.
    /// </summary>
    private readonly int[] _xi;
    private readonly int[] _yi;
    private readonly double[] _tm;   // 列积分：TM[y1 * nx1 + x1]
    /// <summary>
    /// For each node column, the x window reaching half a grid step either side of the node,
    /// clipped to [0, _wi], so edge nodes get half-width windows.
    /// </summary>
    private readonly double[] _xa;
    private readonly double[] _xb;
    private readonly double[] _s;    // 每行亮度
    private readonly double[] _p;    // PREF
    /// <summary>
    /// Index of the next cell row RowPass will process.
    /// </summary>
    private int _r;
    private PhotoPlaqueSignalField? _result;

    internal PhotoPlaqueFieldJob(
        PhotoPlaqueDecodedImage image, PhotoPlaquePixelMap map, PhotoPlaqueCropPlan crop,
        PhotoPlaqueSampleGrid grid, PhotoPlaqueTone tone, double wi, double hi)
    {
        Map = map;
        Crop = crop;
        Grid = grid;
        Tone = tone;
        _data = image.Rgba;
        _wi = wi;
        _hi = hi;
        (_xs, _xi) = Cells(crop.Content.X0, crop.Content.X1, wi, crop.Rect.X0, crop.Rect.X1, crop.Scale);
        (_ys, _yi) = Cells(crop.Content.Y0, crop.Content.Y1, hi, crop.Rect.Y0, crop.Rect.Y1, crop.Scale);
        _nx1 = (int)grid.Nx + 1;
        _ny1 = (int)grid.Ny + 1;
        _nrow = _yi.Length;
        _ncol = _xi.Length;
        _tm = new double[(long)_nrow * _nx1];
        _xa = new double[_nx1];
        _xb = new double[_nx1];
        for (var c = 0; c < _nx1; c++)
        {
            // Example: with Hx = 0.5, node 0 gets the window [0, 0.25] and node 1 gets [0.25,
            // 0.75].
            _xa[c] = Math.Max(0.0, c * grid.Hx - grid.Hx / 2.0);
            _xb[c] = Math.Min(wi, c * grid.Hx + grid.Hx / 2.0);
        }
        _s = new double[_ncol];
        // Prefix integral of _s across the row, one entry longer than _s so that _p[j] is the
        // integral up to _xs[j].
        _p = new double[_ncol + 1];
    }

    public PhotoPlaquePixelMap Map { get; }
    public PhotoPlaqueCropPlan Crop { get; }
    public PhotoPlaqueSampleGrid Grid { get; }
    public PhotoPlaqueTone Tone { get; }
    public int Steps => _nrow;
    public int Completed => _r;
    public bool RowsDone => _r >= _nrow;
    public long PixelsUsed { get; private set; }
    public PhotoPlaqueFieldStats? Stats { get; private set; }

    /// <summary>
    /// Processes at most rows further cell rows, or all remaining rows when rows is zero or
    /// negative, and checks cancellation before each row. The target is summed in long so a huge
    /// rows value cannot overflow; with 10 rows, _r = 8 and rows = 5, the target is 10. The return
    /// value tells incremental callers whether all rows are done.
    /// </summary>
    public bool Step(int rows = 0, CancellationToken cancellationToken = default)
    {
        var target = rows <= 0 ? _nrow : (int)Math.Min(_nrow, (long)_r + rows);
        while (_r < target)
        {
            cancellationToken.ThrowIfCancellationRequested();
            RowPass();
        }
        return _r >= _nrow;
    }

    public PhotoPlaqueSignalField Finish(
        string key = "", bool proxy = false, CancellationToken cancellationToken = default)
    {
        // 真幂等：已构建则返同一结果（否则输出阶段重复构建会让 Hash 漂移并误报提醒）
        if (_result is not null) return _result;
        // Every row of _tm must be filled first, so keep calling Step until it returns true.
        if (!RowsDone) throw new InvalidOperationException("行积分尚未完成。");
        // If cancellation throws inside ColPass, _result stays null and Finish can be called
        // again.
        var data = ColPass(cancellationToken, out var mn, out var mx, out var mean);
        var nx = (int)Grid.Nx;
        var ny = (int)Grid.Ny;
        var hash = PhotoPlaqueImageSampler.FieldHash(nx, ny, _wi, _hi, data);
        // The last value is the crop rectangle's area, Width times Height.
        Stats = new PhotoPlaqueFieldStats(mn, mx, mean, Crop.Rect.Width * Crop.Rect.Height);
        // Later calls return this instance even when they pass a different key or proxy.
        _result = new PhotoPlaqueSignalField(nx, ny, _wi, _hi, data)
        {
            Key = key ?? "",
            Hash = hash,
            Proxy = proxy,
        };
        return _result;
    }

    /// 全量构建的阻塞入口（先完成全部行积分，再做列积分）。
    public PhotoPlaqueSignalField Run(
        string key = "", bool proxy = false, CancellationToken cancellationToken = default)
    {
        // With no row count given, Step runs every remaining row.
        Step(cancellationToken: cancellationToken);
        return Finish(key, proxy, cancellationToken);
    }

    /// <summary>
    /// Splits one axis [0, total] into piecewise-constant cells in order. An optional background
    /// cell comes before the content start a0. Each source pixel overlapping [r0, r1) then gets a
    /// cell starting at a0 + (offset from r0) × k. An optional background cell follows from a1, and
    /// a closing boundary sits at total. Example: r0 = 1.5, r1 = 3, a0 = 0, k = 2 gives a cell at 0
    /// for half-covered pixel 1 and one at 1 for pixel 2. Pixels covering less than 1e-12 are
    /// skipped.
    /// </summary>
    private static (double[] Xs, int[] Xi) Cells(double a0, double a1, double total, double r0, double r1, double k)
    {
        var xs = new List<double>();
        var xi = new List<int>();
        if (a0 > 1e-12)
        {
            xs.Add(0);
            xi.Add(-1);
        }
        for (long col = (long)Math.Floor(r0); col < (long)Math.Ceiling(r1); col++)
        {
            var x0 = Math.Max(col, r0);
            var x1 = Math.Min(col + 1, r1);
            var w = x1 - x0;
            if (w <= 1e-12) continue;
            xs.Add(a0 + (x0 - r0) * k);
            xi.Add((int)col);
        }
        if (a1 < total - 1e-12)
        {
            xs.Add(a1);
            xi.Add(-1);
        }
        xs.Add(total);
        // Forces the first boundary to exactly 0 when a0 is small enough that no leading
        // background cell was added.
        xs[0] = 0;
        return (xs.ToArray(), xi.ToArray());
    }

    /// <summary>
    /// Computes the cell values of row _r and builds their prefix integral. It then stores, for
    /// every node column, the integral of that row over the node's x window.
    /// </summary>
    private void RowPass()
    {
        var y1 = _r;
        var y0 = _yi[y1];
        var map = Map;
        var tone = Tone;
        var bgL1 = tone.BackgroundL1;
        var bg = tone.Background;
        for (var j = 0; j < _ncol; j++)
        {
            var x0 = _xi[j];
            // Padding in either direction takes the background tone directly, without reading a
            // pixel.
            if (y0 < 0 || x0 < 0)
            {
                _s[j] = bgL1;
                continue;
            }
            // Linear pixel index from the map's origin and per-step strides, times 4 bytes per
            // RGBA pixel.
            var o = (map.Origin + (long)x0 * map.Dx + (long)y0 * map.Dy) * 4;
            var a = _data[o + 3] / 255.0;
            var under = bg * (1.0 - a);
            // Composites each channel over the background as c·a + bg·(1−a), then applies the Rec.
            // 709 luma weights and divides by 255. A fully transparent pixel gives bg/255.
            var ln = (0.2126 * (_data[o] * a + under) + 0.7152 * (_data[o + 1] * a + under) + 0.0722 * (_data[o + 2] * a + under)) / 255.0;
            _s[j] = tone.L1(ln);
            // Counts real pixel reads only, not padding cells.
            PixelsUsed++;
        }
        _p[0] = 0;
        for (var j = 0; j < _ncol; j++) _p[j + 1] = _p[j] + _s[j] * (_xs[j + 1] - _xs[j]);
        // ja and jb only move forward because window ends grow with x1, so finding the cells that
        // contain xa and xb costs linear time across the row.
        var ja = 0;
        var jb = 0;
        var tmBase = (long)y1 * _nx1;
        var xsa = _xa;
        var xsb = _xb;
        var xs = _xs;
        var ncolMax = _ncol - 1;
        for (var x1 = 0; x1 < _nx1; x1++)
        {
            var xaLow = xsa[x1];
            var xbHigh = xsb[x1];
            while (ja < ncolMax && xs[ja + 1] <= xaLow) ja++;
            while (jb < ncolMax && xs[jb + 1] <= xbHigh) jb++;
            // The integral up to a point in cell j is _p[j] plus _s[j] times the distance from
            // _xs[j], and the window integral is the difference at its two ends. It stays
            // unnormalised until ColPass divides by the window area.
            var val = _p[jb] + _s[jb] * (xbHigh - xs[jb]);
            var vat = _p[ja] + _s[ja] * (xaLow - xs[ja]);
            _tm[tmBase + x1] = val - vat;
        }
        _r++;
    }

    /// <summary>
    /// For each node column, prefix-integrates the stored row integrals along y, weighted by row
    /// height. It then divides each node's window integral by the window area to get the mean tone,
    /// clamped to [0,1], and also returns the min, max and mean over all nodes.
    /// </summary>
    private float[] ColPass(CancellationToken cancellationToken, out float mn, out float mx, out double mean)
    {
        var yA = new double[_ny1];
        var yB = new double[_ny1];
        var rA = new int[_ny1];
        var rB = new int[_ny1];
        var hy = Grid.Hy;
        for (var y1 = 0; y1 < _ny1; y1++)
        {
            // Node row 0 sits at y = _hi and rows step down toward 0, so data rows run opposite to
            // the order of _ys.
            var yb = _hi - y1 * hy;
            yA[y1] = Math.Max(0.0, yb - hy / 2.0);
            yB[y1] = Math.Min(_hi, yb + hy / 2.0);
            var ra = 0;
            while (ra < _nrow - 1 && _ys[ra + 1] <= yA[y1]) ra++;
            var rb = ra;
            while (rb < _nrow - 1 && _ys[rb + 1] <= yB[y1]) rb++;
            rA[y1] = ra;
            rB[y1] = rb;
        }
        var tmc = new double[_nrow + 1];
        var data = new float[(long)_nx1 * _ny1];
        mn = float.PositiveInfinity;
        mx = float.NegativeInfinity;
        var sum = 0.0;
        for (var x1 = 0; x1 < _nx1; x1++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            tmc[0] = 0;
            for (var k = 0; k < _nrow; k++) tmc[k + 1] = tmc[k] + _tm[(long)k * _nx1 + x1] * (_ys[k + 1] - _ys[k]);
            var won = _xb[x1] - _xa[x1];
            for (var y1 = 0; y1 < _ny1; y1++)
            {
                var ya = yA[y1];
                var yb = yB[y1];
                var ra = rA[y1];
                var rb = rB[y1];
                var val = tmc[rb] + _tm[(long)rb * _nx1 + x1] * (yb - _ys[rb]);
                var vat = tmc[ra] + _tm[(long)ra * _nx1 + x1] * (ya - _ys[ra]);
                // Dividing by won times the clipped window height makes edge nodes average over
                // their smaller windows instead of being scaled down.
                var h = (val - vat) / (won * (yb - ya));
                var clamped = (float)(h < 0 ? 0 : (h > 1 ? 1 : h));
                // Row-major layout with _nx1 values per node row.
                data[(long)y1 * _nx1 + x1] = clamped;
                if (clamped < mn) mn = clamped;
                if (clamped > mx) mx = clamped;
                sum += clamped;
            }
        }
        // Mean of the clamped values over all (Nx+1)(Ny+1) nodes.
        mean = sum / ((double)_nx1 * _ny1);
        return data;
    }
}

/// 像素图区采样：场构建 + 节点预算 + 高度场指纹 / 缓存键。
/// 像素读取：按 alpha 与背景合成后取亮度，严格按像素映射的方向/镜像。
public static class PhotoPlaqueImageSampler
{
    /// <summary>
    /// Cell counts are at least 1 and rounded up, so the actual spacing wi/nx never exceeds pitch.
    /// The 1e-9 tolerance keeps a quotient like 1000.0000000001 at 1000 instead of 1001. Example:
    /// wi = 100 and pitch = 0.3 give nx = 334 and Hx ≈ 0.2994, and Nodes is (nx+1)(ny+1).
    /// </summary>
    public static PhotoPlaqueSampleGrid Grid(double wi, double hi, double pitch)
    {
        var nx = Math.Max(1.0, Math.Ceiling(wi / pitch - 1e-9));
        var ny = Math.Max(1.0, Math.Ceiling(hi / pitch - 1e-9));
        var nx1 = Saturate(nx);
        var ny1 = Saturate(ny);
        // 节点积在 double 中计算后饱和进 long
        var nodes = Saturate((nx + 1.0) * (ny + 1.0));
        return new PhotoPlaqueSampleGrid(nx1, ny1, wi / nx, hi / ny, nodes);
    }

    /// 满足节点预算的最小节距（向上取到 0.001mm，绝不向下——不偷降节距）
    public static double MinPitch(double wi, double hi, long budget)
    {
        // Bisects 60 times over [0.01, 50]; because the node count never rises as pitch grows, hi2
        // stays on the passing side once it moves. If no pitch in that range passes, 50 comes back
        // unchanged. Rounding up to 0.001 keeps the result at or above the bisected value, so it
        // still fits the budget.
        var lo = 0.01;
        var hi2 = 50.0;
        for (var i = 0; i < 60; i++)
        {
            var mid = (lo + hi2) / 2;
            if (Grid(wi, hi, mid).Nodes <= budget) hi2 = mid; else lo = mid;
        }
        return Math.Ceiling(hi2 * 1000) / 1000;
    }

    /// <summary>
    /// Checks in a fixed order (finite positive size and pitch, crop, node budget, tone) and
    /// returns null with the first failure's code: "range", "cropOut", "nodeBudget" or "toneBW".
    /// Otherwise it sets error to null and returns a job ready for Step.
    /// </summary>
    public static PhotoPlaqueFieldJob? CreateJob(
        PhotoPlaqueDecodedImage image, PhotoPlaqueImageSettings settings,
        out PhotoPlaqueFieldError? error)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(settings);
        // 有限数与正性前置（NaN/±∞ 在比较前拦下；不偷改），逐轴判定
        var wiN = settings.ImageWidth;
        var hiN = settings.ImageHeight;
        var pitchN = settings.Pitch;
        if (!double.IsFinite(wiN) || !double.IsFinite(hiN) || !double.IsFinite(pitchN)
            || !(wiN > 0) || !(hiN > 0) || !(pitchN > 0))
        {
            error = new PhotoPlaqueFieldError("range",
                "图像区或采样节距不是正的有限数：原值保留，不进入生成", Grid: null, SuggestedPitch: null);
            return null;
        }
        var map = PhotoPlaqueImageMapping.PixelMap(image, settings);
        var crop = PhotoPlaqueImageMapping.CropPlan(map.Width, map.Height, settings);
        if (!crop.Ok)
        {
            error = new PhotoPlaqueFieldError("cropOut", crop.Error ?? "", Grid: null, SuggestedPitch: null, Crop: crop);
            return null;
        }
        var grid = Grid(wiN, hiN, pitchN);
        // Example: 200 × 150 at pitch 0.2 gives 1001 × 751 = 751,751 nodes, which is over 500,000,
        // so it is rejected with the grid and a suggested minimum pitch.
        if (grid.Nodes > 500_000)
        {
            // 预算守卫：拒绝并给"最小节距"，绝不偷降节距。
            var minPitch = MinPitch(wiN, hiN, 500_000);
            error = new PhotoPlaqueFieldError("nodeBudget",
                $"采样节点 {Group(grid.Nodes)} 超出当前高度场预算 {Group(500_000)}：可把节距提高到 ≥ {minPitch.ToString(CultureInfo.InvariantCulture)} mm 或缩小图像区（由你决定；不偷偷降低精度）",
                grid, minPitch);
            return null;
        }
        var tone = PhotoPlaqueImageMapping.ToneError(settings);
        // Black, white and gamma are also checked for being finite here, in addition to whatever
        // ToneError reports.
        if (tone is not null || !double.IsFinite(settings.Black) || !double.IsFinite(settings.White)
            || !double.IsFinite(settings.Gamma))
        {
            error = new PhotoPlaqueFieldError("toneBW",
                tone?.Message ?? "黑点、白点或曲线指数不是有限数：原值保留，不进入生成");
            return null;
        }
        error = null;
        return new PhotoPlaqueFieldJob(image, map, crop, grid, PhotoPlaqueImageMapping.Tone(settings), wiN, hiN);
    }

    /// 全量构建的阻塞入口：任何错误作终端结果返回（可用 / 预算 / 硬码）
    public static PhotoPlaqueFieldBuild FieldSync(
        PhotoPlaqueDecodedImage image, PhotoPlaqueImageSettings settings,
        string key = "", bool proxy = false, CancellationToken cancellationToken = default)
    {
        // Errors come back inside the result instead of being thrown, though cancellation still
        // throws from Run.
        var job = CreateJob(image, settings, out var error);
        if (job is null) return new PhotoPlaqueFieldBuild(null, null, error);
        var field = job.Run(key, proxy, cancellationToken);
        return new PhotoPlaqueFieldBuild(field, job.Stats, null);
    }

    /// 高度场 sha256（32 B 头 + 小端数据）
    public static string FieldHash(int nx, int ny, double wi, double hi, ReadOnlySpan<float> data)
    {
        // The header holds nx, ny, wi and hi, each as a little-endian double, so equal data with a
        // different size or cell count hashes differently.
        Span<byte> head = stackalloc byte[32];
        BinaryPrimitives.WriteDoubleLittleEndian(head, nx);
        BinaryPrimitives.WriteDoubleLittleEndian(head[8..], ny);
        BinaryPrimitives.WriteDoubleLittleEndian(head[16..], wi);
        BinaryPrimitives.WriteDoubleLittleEndian(head[24..], hi);
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hasher.AppendData(head);
        // Both branches feed the same little-endian bytes, so the hash does not depend on host
        // byte order.
        if (BitConverter.IsLittleEndian)
        {
            hasher.AppendData(System.Runtime.InteropServices.MemoryMarshal.AsBytes(data));
        }
        else
        {
            Span<byte> tmp = stackalloc byte[4];
            foreach (var f in data)
            {
                BinaryPrimitives.WriteSingleLittleEndian(tmp, f);
                hasher.AppendData(tmp);
            }
        }
        // Lowercase hex of the 32-byte SHA-256 digest, 64 characters long.
        return Convert.ToHexStringLower(hasher.GetHashAndReset());
    }

    public static string FieldHash(PhotoPlaqueSignalField field)
    {
        ArgumentNullException.ThrowIfNull(field);
        return FieldHash(field.Nx, field.Ny, field.Wi, field.Hi, field.Data.AsSpan());
    }

    /// RUNTIME 规范化键文本（IMAGE_RULE_VERSION=1）
    public static string FieldKeyText(
        string sourceSha, string? adoptKey, PhotoPlaqueImageSettings settings,
        double? proxyPitch = null, int imageRule = 1)
    {
        // Builds JSON-object text with a fixed member order, so equal settings always give
        // identical text. Strings go through JsonSerializer for quoting and escaping, and numbers
        // go through Num. A proxy pitch is appended after the closing brace as "|d<value>", which
        // gives proxy and full builds distinct keys.
        ArgumentNullException.ThrowIfNull(settings);
        var sb = new StringBuilder(256);
        sb.Append("{\"sha\":").Append(JsonSerializer.Serialize(sourceSha ?? ""))
          .Append(",\"rule\":").Append(imageRule.ToString(CultureInfo.InvariantCulture))
          .Append(",\"adopt\":").Append(adoptKey is null ? "null" : JsonSerializer.Serialize(adoptKey))
          .Append(",\"fit\":").Append(JsonSerializer.Serialize(settings.Fit ?? ""))
          .Append(",\"bg\":").Append(JsonSerializer.Serialize(settings.Background ?? ""))
          .Append(",\"rot\":").Append(settings.Rotation.ToString(CultureInfo.InvariantCulture))
          .Append(",\"mh\":").Append(settings.MirrorH ? "true" : "false")
          .Append(",\"mv\":").Append(settings.MirrorV ? "true" : "false")
          .Append(",\"cu\":").Append(Num(settings.CropU))
          .Append(",\"cv\":").Append(Num(settings.CropV))
          .Append(",\"cs\":").Append(Num(settings.CropScale))
          .Append(",\"B\":").Append(Num(settings.Black))
          .Append(",\"W\":").Append(Num(settings.White))
          .Append(",\"g\":").Append(Num(settings.Gamma))
          .Append(",\"d\":").Append(Num(settings.Pitch))
          .Append(",\"Wi\":").Append(Num(settings.ImageWidth))
          .Append(",\"Hi\":").Append(Num(settings.ImageHeight))
          .Append('}');
        if (proxyPitch is { } proxy) sb.Append("|d").Append(Num(proxy));
        return sb.ToString();
    }

    /// <summary>
    /// SHA-256 of the UTF-8 key text, as lowercase hex.
    /// </summary>
    public static string FieldKey(
        string sourceSha, string? adoptKey, PhotoPlaqueImageSettings settings,
        double? proxyPitch = null, int imageRule = 1)
        => Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(FieldKeyText(sourceSha, adoptKey, settings, proxyPitch, imageRule))));

    private static string Num(double v)
        // 负零规范化：-0.0 与 0.0 键相同；其余有限值以 "R" 保不丢位，非有限值写作 null
        => double.IsFinite(v) ? (v == 0 ? "0" : v.ToString("R", CultureInfo.InvariantCulture)) : "null";

    // 饱和转换：超出 long 范围时返回 long.MaxValue，避免未指定的转换结果。
    private static long Saturate(double v) => v >= 9.2e18 ? long.MaxValue : (long)v;

    /// <summary>
    /// Thousands separators in the invariant culture, so 500000 becomes "500,000".
    /// </summary>
    private static string Group(long v) => v.ToString("#,0", CultureInfo.InvariantCulture);
}
