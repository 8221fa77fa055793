/*
 * Loads the JSON asset manifest embedded in the assembly into an immutable catalog of file records
 * and library entries. The catalog is built lazily on the first access to Embedded. LoadEmbedded
 * reads the resource stream and passes the text to Parse, which walks the files and library arrays
 * and then reads format and assetVer. Missing resources and the caught read or parse failures
 * become an empty catalog carrying a LoadError message instead of an exception. Find and FindFile
 * scan the parsed lists linearly, and Candidates builds a new filtered array on every access.
 */
using System.IO;
using System.Text.Json;

namespace TorviNia.Geometry.Templates.CookieCutter;

/// <summary>内嵌库清单的只读视图。清单缺失或无法解析时不抛出：<c>LoadError</c> 非空、<c>Library</c> 为空，
/// 由调用端显示"库清单不可用"。</summary>
public sealed class CookieCutterAssetCatalog
{
    public const string ManifestResource = "TorviNia.Geometry.CookieCutter.Assets.cookie-assets.v1.json";

    public static CookieCutterAssetCatalog Embedded => EmbeddedCatalog.Value;
    /// <summary>
    /// Lazy built from a plain factory uses its thread-safe default mode, so LoadEmbedded runs at
    /// most once. An exception outside the kinds LoadEmbedded catches is cached, and every later
    /// access to Embedded rethrows it.
    /// </summary>
    private static readonly Lazy<CookieCutterAssetCatalog> EmbeddedCatalog = new(LoadEmbedded);

    private CookieCutterAssetCatalog(
        int format,
        int assetVersion,
        IReadOnlyList<CookieCutterAssetFile> files,
        IReadOnlyList<CookieCutterAssetEntry> library,
        string? loadError)
    {
        Format = format;
        AssetVersion = assetVersion;
        Files = files;
        Library = library;
        LoadError = loadError;
    }

    public int Format { get; }

    public int AssetVersion { get; }

    public IReadOnlyList<CookieCutterAssetFile> Files { get; }

    public IReadOnlyList<CookieCutterAssetEntry> Library { get; }

    /// <summary>库面板下拉里可点的候选：排除 fixture 条目。</summary>
    public IReadOnlyList<CookieCutterAssetEntry> Candidates =>
        Library.Where(e => !e.Fixture).ToArray();

    /// <summary>非 null 表示清单在内嵌时已坏；此时 <c>Library</c> 是空。</summary>
    public string? LoadError { get; }

    /// <summary>
    /// Matching is case-sensitive ordinal. With duplicate keys the first entry in manifest order
    /// wins, and an unknown key yields null.
    /// </summary>
    public CookieCutterAssetEntry? Find(string key) =>
        Library.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.Ordinal));

    public CookieCutterAssetFile? FindFile(string path) =>
        Files.FirstOrDefault(f => string.Equals(f.Path, path, StringComparison.Ordinal));

    /// <summary>把清单 JSON 解读为 <see cref="CookieCutterAssetCatalog"/>：<c>files</c> 与 <c>library</c> 两个数组，
    /// 以及 <c>format</c>、<c>assetVer</c>。未知的库条目种类抛 <see cref="JsonException"/>。</summary>
    public static CookieCutterAssetCatalog Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var files = new List<CookieCutterAssetFile>();
        // A missing files property throws KeyNotFoundException, and a non-array value throws
        // InvalidOperationException. Both are caught by LoadEmbedded. String and bool fields are
        // optional, but paths and bytes must be JSON numbers.
        foreach (var f in root.GetProperty("files").EnumerateArray())
        {
            files.Add(new CookieCutterAssetFile(
                ReadString(f, "path"),
                ReadString(f, "resource"),
                ReadBool(f, "embedded"),
                ReadString(f, "origin"),
                ReadString(f, "group"),
                ReadString(f, "role"),
                f.GetProperty("paths").GetInt32(),
                f.GetProperty("bytes").GetInt64(),
                ReadString(f, "sha256"),
                ReadString(f, "status"),
                ReadString(f, "sourceSha256"),
                ReadString(f, "fix")));
        }

        var library = new List<CookieCutterAssetEntry>();
        foreach (var e in root.GetProperty("library").EnumerateArray())
        {
            var kindStr = ReadString(e, "kind");
            // A missing or non-string kind reads as null and falls into the discard arm. One bad
            // entry therefore fails the whole parse rather than being skipped.
            var kind = kindStr switch
            {
                "param" => CookieCutterAssetKind.Parametric,
                "appOuter" => CookieCutterAssetKind.AppOuter,
                "original" => CookieCutterAssetKind.Original,
                "appSet" => CookieCutterAssetKind.AppSet,
                _ => throw new JsonException("未知库条目种类：" + kindStr)
            };

            CookieCutterAssetTextSlot? slot = null;
            // textSlot is optional, and an absent or non-object value leaves slot null. Once it is
            // an object, x, y and h are required numbers, and a missing default becomes an empty
            // string.
            if (e.TryGetProperty("textSlot", out var s) && s.ValueKind == JsonValueKind.Object)
            {
                slot = new CookieCutterAssetTextSlot(s.GetProperty("x").GetDouble(),
                    s.GetProperty("y").GetDouble(), s.GetProperty("h").GetDouble(),
                    ReadString(s, "default") ?? string.Empty);
            }

            // plan is a required array. JSON null items become empty strings through the null
            // fallback.
            var plan = e.GetProperty("plan").EnumerateArray().Select(p => p.GetString() ?? string.Empty).ToArray();
            library.Add(new CookieCutterAssetEntry(
                ReadString(e, "key"),
                kind,
                ReadString(e, "name"),
                ReadString(e, "nameKey"),
                ReadString(e, "group"),
                ReadString(e, "groupName"),
                ReadString(e, "groupKey"),
                Array.AsReadOnly(plan),
                ReadBool(e, "fixture"),
                ReadString(e, "outer"),
                ReadString(e, "inner"),
                ReadString(e, "retainedInner"),
                slot,
                ReadBool(e, "asym")));
        }

        // format and assetVer are read only after both arrays are built. If either is missing, the
        // already parsed work is discarded and no partial catalog is returned.
        return new CookieCutterAssetCatalog(
            format: root.GetProperty("format").GetInt32(),
            assetVersion: root.GetProperty("assetVer").GetInt32(),
            files: files.AsReadOnly(),
            library: library.AsReadOnly(),
            loadError: null);
    }

    private static CookieCutterAssetCatalog LoadEmbedded()
    {
        try
        {
            using var stream = typeof(CookieCutterAssetCatalog).Assembly.GetManifestResourceStream(ManifestResource);
            if (stream is null) return Empty("内嵌清单缺失");
            using var reader = new StreamReader(stream);
            return Parse(reader.ReadToEnd());
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or IOException)
        {
            // Only these four exception kinds are turned into an empty catalog. The message is
            // appended to the fixed prefix for display.
            return Empty("内嵌清单无法读取：" + ex.Message);
        }
    }

    /// <summary>
    /// Both lists are empty arrays, so Find, FindFile and Candidates return null or empty without
    /// further checks.
    /// </summary>
    private static CookieCutterAssetCatalog Empty(string why) =>
        new(format: 0, assetVersion: 1, files: Array.Empty<CookieCutterAssetFile>(),
            library: Array.Empty<CookieCutterAssetEntry>(), loadError: why);

    /// <summary>
    /// Returns null when the property is absent or is any non-string kind, JSON null included.
    /// </summary>
    internal static string? ReadString(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    /// <summary>
    /// Only a literal JSON true counts. The string "true", the number 1 or an absent property all
    /// read as false.
    /// </summary>
    internal static bool ReadBool(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.True;
}
