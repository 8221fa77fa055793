/*
 * Holds a saved slicer parameter preset and the draft that carries the same fields without Id and
 * UpdatedAtUtc. The display text on the preset is built from the total number of overrides.
 */
namespace Brinelor.Desktop.Slicing;

/// <summary>
/// 用户用参数预设页保存的命名预设（包含用户调节的 overrides 等）。
/// </summary>
public sealed record SlicerParameterPreset(
    Guid Id,
    string Name,
    SlicerEngineKind Engine,
    string PrinterProfileDirectoryName,
    string MaterialProfile,
    string QualityProfile,
    IReadOnlyDictionary<string, string> Overrides,
    DateTimeOffset UpdatedAtUtc,
    IReadOnlyDictionary<string, string>? PrinterOverrides = null,
    IReadOnlyDictionary<string, string>? FilamentOverrides = null,
    string? BaseMaterialProfile = null)
{
    /// <summary>
    /// Null printer or filament dictionaries count as zero. For example, 3 general overrides, null
    /// PrinterOverrides and 2 filament overrides gives 5.
    /// </summary>
    public int TotalOverrideCount => Overrides.Count + (PrinterOverrides?.Count ?? 0) + (FilamentOverrides?.Count ?? 0);

    /// <summary>
    /// With 5 overrides this reads "5 项覆盖 · {directory} · {engine}". Engine is formatted with its
    /// enum name.
    /// </summary>
    public string SummaryText => $"{TotalOverrideCount} 项覆盖 · {PrinterProfileDirectoryName} · {Engine}";

    /// <summary>
    /// Used where a preset is shown as plain text. For example, "Name · 5 项".
    /// </summary>
    public override string ToString() => $"{Name} · {TotalOverrideCount} 项";
}

/// <summary>
/// 保存预设时候传给 Store 的草稿（不含 Id/UpdatedAt，由 Store 生成）。
/// </summary>
public sealed record SlicerParameterPresetDraft(
    string Name,
    SlicerEngineKind Engine,
    string PrinterProfileDirectoryName,
    string MaterialProfile,
    string QualityProfile,
    IReadOnlyDictionary<string, string> Overrides,
    IReadOnlyDictionary<string, string>? PrinterOverrides = null,
    IReadOnlyDictionary<string, string>? FilamentOverrides = null,
    string? BaseMaterialProfile = null);
