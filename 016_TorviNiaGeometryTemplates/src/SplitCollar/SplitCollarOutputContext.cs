using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>
/// Output context of the split collar. The local fit trial J01 is not connected in this round, so
/// its state and reason are fixed texts.
/// </summary>
public sealed class SplitCollarOutputContext
{
    public static string JState => SplitCollarGeometryText.T("scc.j.state");

    public static string JWhy => SplitCollarGeometryText.T("scc.j.why");

    /// <summary>
    /// This output's process condition: the target device and the process identity it carries
    /// (with its source), against the project's configured process; an empty identity counts as
    /// not confirmed. Material and layer height are the project's (no override).
    /// </summary>
    public static SplitCollarOutputCondition OutputCondition(SplitCollarSpec spec, SplitCollarDevice? device)
    {
        ArgumentNullException.ThrowIfNull(spec);
        static string? Known(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
        return new SplitCollarOutputCondition(
            Known(device?.Id), device?.Name ?? string.Empty,
            Known(device?.ProcessId), device?.ProcessSource ?? string.Empty,
            Known(spec.Process.Device), Known(spec.Process.Material), spec.Process.LayerHeight, null);
    }
}
