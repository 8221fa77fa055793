/*
 * Loads asset files listed in a catalog, checks each file's bytes against the catalog's SHA-256
 * digest, and turns verified SVG text into centred, scaled outer shapes and set items. Load caches
 * one check result and the decoded UTF-8 text per path. Read caches one parse per (path,
 * tolerance) pair. ReadOuter verifies the outer file and any inner file, picks a flatten tolerance
 * from a probe read, then centres and scales the rings. ReadSet reuses that outer result's centre
 * and scale, so inner lines and fills land in the same coordinates. Failures come back as
 * unavailable results carrying a libMissing error diagnostic; a null key throws.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.CookieCutter;

/// <summary>
/// 资产存取与读取。一切以清单为唯一路径、清单 SHA-256 为唯一摘要。读取带缓存。
/// </summary>
public sealed class CookieCutterAssetStore
{
    /// <summary>
    /// Used for the probe read that measures bounds, and as the fallback whenever the outer file is
    /// unknown, fails its check or has no positive extent. Missing results report it as well.
    /// </summary>
    public const double ProbeTolerance = 0.05;

    /// <summary>
    /// Built once, on the first access to Embedded. It reads through ReadEmbeddedBytes and, with no
    /// catalog given, uses the default catalog.
    /// </summary>
    private static readonly Lazy<CookieCutterAssetStore> EmbeddedStore = new(
        () => new CookieCutterAssetStore(ReadEmbeddedBytes));

    /// <summary>
    /// A null return is reported as a missing file. An IOException becomes a failed check; any
    /// other exception propagates to the caller.
    /// </summary>
    private readonly Func<string, byte[]> _bytes;
    /// <summary>
    /// Keyed by path with ordinal comparison. Failed checks are cached too, so a file that fails
    /// once stays failed for the life of this store.
    /// </summary>
    private readonly ConcurrentDictionary<string, (CookieCutterAssetCheck Check, string? Text)> _files
        = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by the exact double tolerance, so every distinct tolerance value for a path is parsed
    /// and kept separately.
    /// </summary>
    private readonly ConcurrentDictionary<(string Path, double Tolerance), CookieCutterAssetSvg?> _reads = new();

    /// <summary>自带资产：从本程序集的嵌入资源读。</summary>
    public static CookieCutterAssetStore Embedded => EmbeddedStore.Value;

    public CookieCutterAssetStore(Func<string, byte[]> fileBytes,
        CookieCutterAssetCatalog? catalog = null)
    {
        _bytes = fileBytes ?? throw new ArgumentNullException(nameof(fileBytes));
        Catalog = catalog ?? CookieCutterAssets.Catalog;
    }

    /// <summary>本存取所依据的资产清单。</summary>
    public CookieCutterAssetCatalog Catalog { get; }

    /// <summary>按相对路径从自带资产资源读（<see cref="Embedded"/> 的底层读法，也供测试直接用）。</summary>
    public static byte[]? ReadEmbeddedBytes(string path)
    {
        // The resource name always comes from the embedded catalog, not from the Catalog of any
        // instance. This returns null for an unknown path or an absent resource.
        var resource = CookieCutterAssetCatalog.Embedded.FindFile(path)?.Resource;
        if (resource is null) return null;
        using var stream = typeof(CookieCutterAssetStore).Assembly.GetManifestResourceStream(resource);
        if (stream is null) return null;
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>清单内的相对路径与 SHA-256；缓存按路径。</summary>
    public CookieCutterAssetCheck Verify(string path) => Load(path).Check;

    /// <summary>
    /// 条目是否可用：参数化条目按参数化形状判；资产条目须外层文件校验通过，
    /// 有内层文件时内层也须校验通过。
    /// </summary>
    public bool IsAvailable(string key)
    {
        var e = Catalog.Find(key);
        if (e is null) return false;
        // Parametric entries never touch files; their availability depends only on the parametric
        // shape lookup.
        if (e.IsParametric) return CookieCutterShapes.IsParametric(key);
        if (e.OuterFile is { } outer && Verify(outer).Ok)
        {
            // With no inner file this is true; otherwise the inner file must also pass its check.
            return e.InnerFile is not { } inner || Verify(inner).Ok;
        }
        return false;
    }

    /// <summary>按目标长度算出的压平公差：成品上 0.02 的偏差折回资产坐标，取两位有效数字。</summary>
    public double FlattenTolerance(string key, double targetLength)
    {
        var path = Catalog.Find(key)?.OuterFile;
        if (path is null || !Verify(path).Ok) return ProbeTolerance;
        var bounds = Read(path, ProbeTolerance)?.Bounds;
        if (bounds is not { Longest: > 0 } b) return ProbeTolerance;
        // Worked example: if the longest side is 200 asset units and the target is 100, s = 0.5
        // and 0.02 / 0.5 gives 0.04. A target of 300 gives s = 1.5, so 0.0133 rounds to 0.013. A
        // zero, negative or NaN target makes s fall outside (0, ∞), so the divisor is 1 and the
        // result is 0.02.
        var s = targetLength / b.Longest;
        return TwoSignificant(0.02 / (s is > 0 and < double.PositiveInfinity ? s : 1));
    }

    /// <summary>
    /// 读取外形：居中并缩放到目标长度。
    /// 资产缺失、校验失败或读取失败都返回未命中。
    /// </summary>
    public CookieCutterAssetOuter ReadOuter(string key, double targetLength)
    {
        ArgumentNullException.ThrowIfNull(key);
        var e = Catalog.Find(key);
        // The reason text separates an unknown key from an entry that is parametric or has no
        // outer file.
        if (e is null || e.IsParametric || e.OuterFile is not { } outer) return Missing(key, e, e is null ? "库里没有这个条目" : "参数化外形不是资产");
        var check = Verify(outer);
        if (!check.Ok) return Missing(key, e, check.Reason);
        if (e.InnerFile is { } i)
        {
            var ic = Verify(i);
            if (!ic.Ok) return Missing(key, e, ic.Reason);
        }

        // This tolerance can differ from ProbeTolerance, so the next Read may parse the file a
        // second time at the new precision.
        var tolerance = FlattenTolerance(key, targetLength);
        var svg = Read(outer, tolerance);
        if (svg is null) return Missing(key, e, "资产读取失败");
        var rings = svg.Fills.SelectMany(static f => f.Rings).ToArray();
        // Bounds are recomputed from fill rings only; the probe bounds also include stroked lines.
        var bounds = CookieCutterBounds.Of(rings.SelectMany(static r => r));
        // Scale maps the longest side onto targetLength. With no points or zero extent, scale
        // stays 1 and the centre is the default point.
        var scale = bounds is { Longest: > 0 } b ? targetLength / b.Longest : 1;
        var c = bounds?.Center ?? default;
        // The ring is translated first and then scaled, so the source centre ends up at the
        // origin.
        var ringsOut = rings
            .Select(r => CookieCutterPlanar.TransformRing(r, 1, 0, -c.X, -c.Y))
            .Select(r => CookieCutterPlanar.TransformRing(r, scale, 0, 0, 0))
            .ToArray();
        return new CookieCutterAssetOuter(key, e, true, Array.AsReadOnly(rings), bounds, tolerance,
            scale, Array.AsReadOnly(ringsOut), svg.Diagnostics);
    }

    /// <summary>
    /// 一份成套(set)读取：中心外形、内层文件里每一件描线或填充（与外形同一变换），
    /// 以及没有内层文件时清单的文字槽与默认文字。
    /// </summary>
    /// <remarks>清单没有内层文件时，<paramref name="includeRetainedInner"/> 为真则改用保留的内层文件。</remarks>
    public CookieCutterAssetSet ReadSet(string key, double targetLength,
        bool includeRetainedInner = false)
    {
        ArgumentNullException.ThrowIfNull(key);
        var entry = Catalog.Find(key);
        // Key plus catalog asset version, for example "k@3"; it also prefixes every item id.
        var setVersion = key + "@" + Catalog.AssetVersion.ToString(CultureInfo.InvariantCulture);
        // ReadOuter runs before the set check, so a non-set entry still pays for verification and
        // parsing before its result is discarded.
        var outer = ReadOuter(key, targetLength);
        if (entry is not { IsSet: true })
        {
            var miss = Missing(key, entry, "不是成套图案");
            return new(key, setVersion, false, miss, Array.Empty<CookieCutterAssetItem>(), null, null, miss.Diagnostics);
        }
        if (!outer.Available) return new(key, setVersion, false, outer, Array.Empty<CookieCutterAssetItem>(), null, null, outer.Diagnostics);
        // The retained inner file is used only when the entry has no InnerFile and the flag is
        // set.
        var innerPath = entry.InnerFile ?? (includeRetainedInner ? entry.RetainedInnerFile : null);
        var items = new List<CookieCutterAssetItem>();
        var diagnostics = new List<CookieCutterDiagnostic>(outer.Diagnostics);
        // The same centre and scale that ReadOuter used, so XY reproduces the outer transform
        // exactly.
        var c = outer.SourceBounds?.Center ?? default;
        var s = outer.Scale;
        IReadOnlyList<CookieCutterPoint> XY(IReadOnlyList<CookieCutterPoint> r)
            => CookieCutterPlanar.TransformRing(
                CookieCutterPlanar.TransformRing(r, 1, 0, -c.X, -c.Y), s, 0, 0, 0);

        if (innerPath is not null)
        {
            var ic = Verify(innerPath);
            // On an inner failure the outer result is kept, but the diagnostics hold only the new
            // libMissing error, not the outer ones.
            if (!ic.Ok) return new(key, setVersion, false, outer, Array.Empty<CookieCutterAssetItem>(), null, null, Missing(key, entry, ic.Reason).Diagnostics);
            var svg = Read(innerPath, outer.Tolerance);
            if (svg is null) return new(key, setVersion, false, outer, Array.Empty<CookieCutterAssetItem>(), null, null, Missing(key, entry, "资产读取失败").Diagnostics);
            foreach (var l in svg.Lines)
            {
                // Leading '#' characters are stripped before the id is joined to setVersion.
                var id = l.LineId.TrimStart('#');
                items.Add(new(setVersion + "/" + id, setVersion, id, "line",
                    Array.Empty<IReadOnlyList<CookieCutterPoint>>(), "nonzero",
                    XY(l.Points), l.Closed));
            }
            foreach (var f in svg.Fills)
            {
                var id = f.ElementId.TrimStart('#');
                items.Add(new(setVersion + "/" + id, setVersion, id, "fill",
                    Array.AsReadOnly(f.Rings.Select(XY).ToArray()), f.Rule,
                    Array.Empty<CookieCutterPoint>(), false));
            }
            diagnostics.AddRange(svg.Diagnostics);
        }

        // 只有没有内层文件时才给清单的文字槽与默认文字。
        var ts = entry.TextSlot is { } sl && innerPath is null ? sl : null;
        CookieCutterAssetText? text = null;
        if (ts is not null)
        {
            // 文字高度按缩放后取整。
            var height = CookieCutterShapes.JsRound(ts.Height * s);
            // The height and position are scaled. X is its offset from the centre times the scale,
            // for example (60 − 50) × 0.5 = 5; Y is computed as −(Y + centreY) × scale. Both are
            // rounded to one decimal.
            text = new CookieCutterAssetText(ts.DefaultText, height,
                Fixed1((ts.X - c.X) * s), Fixed1(-ts.Y * s - c.Y * s));
        }

        return new(key, setVersion, true, outer, items.AsReadOnly(), ts, text, diagnostics.AsReadOnly());
    }

    /// <summary>读并解析 <c>&lt;path&gt;</c>；校验失败返回 null（调用方退为参数化）。缓存按 (路径, 公差)。</summary>
    public CookieCutterAssetSvg? Read(string path, double tolerance)
    {
        var (check, text) = Load(path);
        if (!check.Ok || text is null) return null;
        // A static lambda gets the text through the argument and so captures nothing. Under
        // concurrent first calls the parse may run more than once, but only one result is stored.
        return _reads.GetOrAdd((path, tolerance), static (key, t) =>
            CookieCutterAssets.ParseSvg(t!, key.Tolerance), text);
    }

    /// <summary>
    /// LoadFile may also run more than once on a concurrent first access; the dictionary keeps one
    /// result.
    /// </summary>
    private (CookieCutterAssetCheck Check, string? Text) Load(string path) => _files.GetOrAdd(path, LoadFile);

    private (CookieCutterAssetCheck Check, string? Text) LoadFile(string path)
    {
        var file = Catalog.FindFile(path);
        if (file is null) return (new CookieCutterAssetCheck(false, "清单里没有这个文件：" + path, null), null);
        byte[] bytes;
        try { bytes = _bytes(path); }
        catch (IOException ex)
        {
            return (new CookieCutterAssetCheck(false, "资产文件读取失败：" + ex.Message, null), null);
        }

        if (bytes is null) return (new CookieCutterAssetCheck(false, "资产文件缺失：" + path, null), null);
        // The digest is lowercase hex compared ordinally, so the catalog digest must be lowercase
        // to match.
        var digest = Convert.ToHexStringLower(SHA256.HashData(bytes));
        if (!string.Equals(digest, file.Sha256, StringComparison.Ordinal))
        {
            return (new CookieCutterAssetCheck(false, "资产文件摘要与清单不符：" + path, digest), null);
        }

        // A successful check has an empty reason and carries the decoded text.
        return (new CookieCutterAssetCheck(true, string.Empty, digest), Encoding.UTF8.GetString(bytes));
    }

    /// <summary>
    /// An unavailable result with no rings, no bounds, scale 1 and ProbeTolerance, plus one
    /// libMissing error naming the key.
    /// </summary>
    private static CookieCutterAssetOuter Missing(string key, CookieCutterAssetEntry? e, string why)
        => new(key, e, false, Array.Empty<IReadOnlyList<CookieCutterPoint>>(), null, ProbeTolerance,
            1, Array.Empty<IReadOnlyList<CookieCutterPoint>>(),
            new[] { new CookieCutterDiagnostic("libMissing", CookieCutterDiagnosticLevel.Error)
                { Subject = key, Detail = why } });

    /// <summary>取两位有效数字。</summary>
    internal static double TwoSignificant(double v)
        => double.Parse(v.ToString("G2", CultureInfo.InvariantCulture), NumberStyles.Float,
            CultureInfo.InvariantCulture);

    /// <summary>
    /// Rounds half away from zero, and turns a negative zero (for example from −0.04) into plain 0.
    /// </summary>
    private static double Fixed1(double v)
    {
        var r = Math.Round(v, 1, MidpointRounding.AwayFromZero);
        return r == 0 ? 0 : r;
    }
}
