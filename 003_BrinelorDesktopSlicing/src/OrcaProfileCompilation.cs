/*
 * Carries a profile set's printer, process and filament paths, counts and effective job settings,
 * with the optional members defaulting to empty dictionaries or null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brinelor.Desktop.Slicing;

public sealed record OrcaProfileCompilation(
    string PrinterPath,
    string ProcessPath,
    IReadOnlyList<string> FilamentPaths,
    int SettingCount,
    IReadOnlyList<string> SourceFiles)
{
    /// <summary>
    /// Defaults to the filament path count, so three paths give 3, unless an initializer sets it.
    /// </summary>
    public int MaterialSlotCount { get; init; } = FilamentPaths.Count;
    public IReadOnlyDictionary<string, string> EffectivePrinterJobSettings { get; init; } = new Dictionary<string, string>();
    public IReadOnlyDictionary<string, string> EffectiveProcessJobSettings { get; init; } = new Dictionary<string, string>();
    public string? RequiredMotionBlock { get; init; }
    internal OrcaProcessJobConstraints? JobConstraints { get; init; }
}
