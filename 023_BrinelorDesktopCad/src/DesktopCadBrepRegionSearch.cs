/*
 * Immutable records carry a region search: a scope holding its inputs and tolerance, one trial for
 * each candidate height with status and residuals, and a result tying a scope fingerprint and
 * route to its trials.
 */
namespace Brinelor.Desktop.Cad;

using System.Text.Json.Serialization;

public sealed record DesktopCadBrepRegionScope(
    Guid Project,
    Guid Item,
    Guid Object,
    Guid RootAction,
    long Generation,
    string Catalog,
    string Source,
    string SourceFingerprint,
    string Node,
    Guid TargetInstance,
    string Purpose,
    double PositionTolerance,
    IReadOnlyList<DesktopCadBrepRegionTarget> Targets,
    IReadOnlyList<double> StandardHeights)
{
    /// <summary>
    /// System.Text.Json leaves this property out of written JSON when it is null, and it is set by
    /// init rather than through the positional constructor.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<DesktopCadBrepRegionStandardFamily>? StandardCatalog { get; init; }
}
public sealed record DesktopCadBrepRegionTrial(
    double Height,
    string Source,
    string SourceFingerprint,
    string Status,
    string Reason,
    IReadOnlyList<double> Residuals);
/// <summary>
/// Trials are held as given, with no ordering or uniqueness rule.
/// </summary>
public sealed record DesktopCadBrepRegionSearchResult(
    string ScopeFingerprint,
    string Route,
    IReadOnlyList<DesktopCadBrepRegionTrial> Trials);
