/*
 * Optional per-tool filament diameters and progress reporting for preview parsing.
 */
namespace Brinelor.Desktop.Slicing;

public sealed record GCodePreviewParserOptions(
    IReadOnlyDictionary<int, double>? FilamentDiameterByTool = null,
    IProgress<GCodePreviewParseProgress>? Progress = null);
