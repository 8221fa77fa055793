/*
 * Loads metric fastener sizes once, from an embedded JSON resource, when the catalog is
 * constructed. Each entry is checked, then exposed as a list sorted by nominal diameter and as a
 * lookup by id. A missing, empty, wrong-version, duplicate or dimensionally inconsistent resource
 * throws InvalidDataException, so a constructed catalog holds at least one size. GetRequired
 * throws for unknown ids rather than returning null.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace TorviNia.Geometry.Templates.Fasteners;

/// <summary>
/// ISO 孔径/六角螺母/头部直径只读目录；尺寸表之外不推断更换件，也不替代机构校核。
/// </summary>
public sealed record MetricFastenerSources(string ClearanceHoles, string HexNuts, string HeadDiameters);

public sealed class FastenerStandardCatalog {
    const string ResourceSuffix = "metric-fastener-standards.v2.json";

    public FastenerStandardCatalog() {
        var assembly = typeof(FastenerStandardCatalog).Assembly;
        // Single throws unless exactly one embedded resource name ends with the suffix.
        var resource = assembly.GetManifestResourceNames().Single(name => name.EndsWith(ResourceSuffix, StringComparison.Ordinal));
        using var stream = assembly.GetManifestResourceStream(resource) ?? throw new InvalidDataException("紧固件规格资源不存在。");
        var document = JsonSerializer.Deserialize<FastenerStandardDocument>(stream, SerializerOptions) ?? throw new InvalidDataException("紧固件规格资源为空。");
        if (document.SchemaVersion != 2 || document.Sizes.Count == 0) throw new InvalidDataException("紧固件规格资源版本或内容无效。");
        var values = new Dictionary<string, MetricFastenerStandard>(StringComparer.Ordinal);
        foreach (var item in document.Sizes) {
            // TryAdd runs first, so a repeated id fails before its dimensions are checked. Holes
            // must satisfy nominal ≤ close ≤ normal ≤ loose; for example, nominal 6 with close
            // 6.4, normal 6.6 and loose 7 passes, while loose 6.5 fails.
            if (!values.TryAdd(item.Id, item)
                || !double.IsFinite(item.NominalDiameter) || item.NominalDiameter <= 0
                || item.CloseHole < item.NominalDiameter || item.NormalHole < item.CloseHole || item.LooseHole < item.NormalHole
                || item.NutAcrossFlats <= item.NominalDiameter || item.NutHeight <= 0 || item.HeadDiameter <= item.NominalDiameter)
                throw new InvalidDataException($"紧固件规格 {item.Id} 无效或重复。");
        }
        SchemaVersion = document.SchemaVersion;
        Sources = document.Sources;
        // Ascending by diameter; ties keep dictionary enumeration order because OrderBy is stable.
        Sizes = values.Values.OrderBy(item => item.NominalDiameter).ToArray();
        _byId = values;
    }

    public int SchemaVersion { get; }
    public MetricFastenerSources Sources { get; }
    public IReadOnlyList<MetricFastenerStandard> Sizes { get; }
    public MetricFastenerStandard GetRequired(string id) {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        return _byId.TryGetValue(id, out var item) ? item : throw new KeyNotFoundException($"未知公制规格：{id}。");
    }

    /// <summary>
    /// Case-insensitive matching lets camelCase JSON keys bind to the PascalCase record parameters.
    /// </summary>
    static readonly JsonSerializerOptions SerializerOptions = new() { PropertyNameCaseInsensitive = true };
    sealed record FastenerStandardDocument(int SchemaVersion, MetricFastenerSources Sources, IReadOnlyList<MetricFastenerStandard> Sizes);
    readonly Dictionary<string, MetricFastenerStandard> _byId;
}
