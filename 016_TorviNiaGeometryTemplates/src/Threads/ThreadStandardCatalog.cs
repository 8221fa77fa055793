/*
 * Loads two embedded JSON thread tables, one metric and one unified, checks each, and merges their
 * entries into one ordinal, id-keyed dictionary of ThreadStandard values. Where an entry has no
 * pitch, the pitch comes from its threads per inch. Callers list entries sorted or fetch one by
 * id. ThreadProfileCalculator turns a standard's diameter and pitch into profile diameters.
 * ThreadFitCompensationPolicy holds two radial clearance factors bounded to 0–1.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorviNia.Geometry.Templates.Threads;

/// <summary>
/// 提供内嵌螺纹标称直径与螺距的只读目录。
/// </summary>
/// <remarks>公制表采用 GB/T 196/197 的根系列（不含变径子系列）；统一螺纹表采用 ASME/ANSI B1.1 的本地化表示形式。</remarks>
public sealed class ThreadStandardCatalog
{
    private readonly IReadOnlyDictionary<string, ThreadStandard> _entries;

    public ThreadStandardCatalog()
    {
        // A Series starting with "Metric" takes the metric file's standard, references and URLs;
        // any other series takes the unified file's. ToDictionary throws if the same Id appears in
        // both files.
        ThreadCatalogDocument metric = Load("metric-threads.v1.json");
        ThreadCatalogDocument unified = Load("unified-threads.v1.json");
        // Pitch falls back to 25.4 / TPI, so 20 threads per inch gives 1.27 mm.
        _entries = metric.Entries.Concat(unified.Entries)
            .Select(entry => new ThreadStandard(
                entry.Id,
                entry.Series,
                entry.NominalDiameterMm,
                entry.PitchMm ?? 25.4 / entry.ThreadsPerInch!.Value,
                entry.ThreadsPerInch,
                entry.Series.StartsWith("Metric", StringComparison.Ordinal) ? metric.Standard : unified.Standard,
                entry.Series.StartsWith("Metric", StringComparison.Ordinal) ? metric.StandardReferences : unified.StandardReferences,
                entry.Series.StartsWith("Metric", StringComparison.Ordinal) ? metric.SourceUrls : unified.SourceUrls))
            .ToDictionary(entry => entry.Id, StringComparer.Ordinal);
    }

    /// <summary>
    /// Builds a new array, sorted by diameter and then by pitch, on every read.
    /// </summary>
    public IReadOnlyList<ThreadStandard> Entries => _entries.Values
        .OrderBy(item => item.NominalDiameterMm).ThenBy(item => item.PitchMm).ToArray();

    /// <summary>
    /// Matching is ordinal and case-sensitive.
    /// </summary>
    public ThreadStandard GetRequired(string id) => _entries.TryGetValue(id, out var entry)
        ? entry : throw new KeyNotFoundException($"未知螺纹规格：{id}。");

    /// <summary>
    /// Web defaults read camelCase JSON names without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private static ThreadCatalogDocument Load(string suffix)
    {
        Assembly assembly = typeof(ThreadStandardCatalog).Assembly;
        // Single throws unless exactly one resource name ends with the suffix.
        string resourceName = assembly.GetManifestResourceNames()
            .Single(resource => resource.EndsWith(suffix, StringComparison.Ordinal));
        using Stream stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"缺少内嵌螺纹规格资源：{suffix}。");
        ThreadCatalogDocument document = JsonSerializer.Deserialize<ThreadCatalogDocument>(stream, JsonOptions)
            ?? throw new InvalidDataException($"螺纹规格资源为空：{suffix}。");
        // Needs schema 1, a non-empty list, a positive diameter, and a pitch or TPI. A null value
        // makes its <= 0 test false, so only values that are present must be positive.
        if (document.SchemaVersion != 1 || document.Entries.Count == 0
            || document.Entries.Any(entry => entry.NominalDiameterMm <= 0
                || (entry.PitchMm is null && entry.ThreadsPerInch is null)
                || entry.PitchMm <= 0 || entry.ThreadsPerInch <= 0))
        {
            throw new InvalidDataException($"螺纹规格资源无效：{suffix}。");
        }

        return document;
    }

    private sealed record ThreadCatalogDocument(
        int SchemaVersion,
        string Standard,
        IReadOnlyList<string> StandardReferences,
        IReadOnlyList<string> SourceUrls,
        IReadOnlyList<ThreadCatalogEntry> Entries);

    private sealed record ThreadCatalogEntry(
        string Id,
        string Series,
        double NominalDiameterMm,
        double? PitchMm,
        double? ThreadsPerInch);
}

public sealed record ThreadProfileDimensions(
    double MajorDiameter,
    double PitchDiameter,
    double MinorDiameter,
    double Pitch,
    double FundamentalTriangleHeight,
    bool IsInternal);

/// <summary>
/// 按 ASME B1.1 / ISO 60° 螺纹基本齿形计算三维截面尺寸。
/// </summary>
public static class ThreadProfileCalculator
{
    public static ThreadProfileDimensions External(ThreadStandard standard)
    {
        ArgumentNullException.ThrowIfNull(standard);
        // H = √3/2 · P; for P = 1.5, H ≈ 1.299.
        double height = Math.Sqrt(3) / 2.0 * standard.PitchMm;
        // For a 10 mm diameter with a 1.5 mm pitch, the pitch diameter is 10 − 0.974 = 9.026 and
        // the external minor diameter is 10 − 1.840 = 8.160.
        return new ThreadProfileDimensions(
            standard.NominalDiameterMm,
            standard.NominalDiameterMm - 0.6495190528 * standard.PitchMm,
            standard.NominalDiameterMm - 1.226869322 * standard.PitchMm,
            standard.PitchMm,
            height,
            false);
    }

    public static ThreadProfileDimensions Internal(ThreadStandard standard)
    {
        ArgumentNullException.ThrowIfNull(standard);
        double height = Math.Sqrt(3) / 2.0 * standard.PitchMm;
        // The internal minor diameter uses a smaller factor, so for 10 × 1.5 it is 10 − 1.624 =
        // 8.376, larger than the external 8.160.
        return new ThreadProfileDimensions(
            standard.NominalDiameterMm,
            standard.NominalDiameterMm - 0.6495190528 * standard.PitchMm,
            standard.NominalDiameterMm - 1.082531755 * standard.PitchMm,
            standard.PitchMm,
            height,
            true);
    }
}

/// <summary>打印/铸造收缩等装配补偿策略。
/// 外螺纹半径乘数小于 1 放松径向间隙；内螺纹半径乘数大于 1 放松径向间隙。</summary>
public sealed record ThreadFitCompensationPolicy(
    double ExternalRadialReduction,
    double InternalRadialExpansion)
{
    /// <summary>
    /// Throws ArgumentOutOfRangeException if either factor is NaN, infinite, or outside 0–1.
    /// </summary>
    public void Validate()
    {
        if (!double.IsFinite(ExternalRadialReduction) || ExternalRadialReduction is < 0 or > 1
            || !double.IsFinite(InternalRadialExpansion) || InternalRadialExpansion is < 0 or > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(ExternalRadialReduction));
        }
    }

    /// <summary>
    /// Zero on both sides means no compensation.
    /// </summary>
    public static ThreadFitCompensationPolicy None { get; } = new(0, 0);
}
