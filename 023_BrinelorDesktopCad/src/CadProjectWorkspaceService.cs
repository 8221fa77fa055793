using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.Cad;

public sealed record CadDocumentNames(
    string Project,
    string Plate,
    string Text,
    string Hole,
    string MigrationSuffix)
{
    public string ItemPrefix { get; init; } = "Item ";

    public string CopySuffix { get; init; } = " copy";

    public string Nameplate { get; init; } = "Nameplate";

    public string IndependentGeometrySuffix { get; init; } =
        " (independent geometry)";

    /// <summary>
    /// The slots are {0} source name, {1} result version and {2} piece label, e.g. "Bracket", 3 and
    /// "tongue" give "Fit coupon · Bracket v3 · Tongue section".
    /// </summary>
    public string FitCouponNameFormat { get; init; } =
        "Fit coupon · {0} v{1} · {2}";

    public IReadOnlyDictionary<string, string> FitCouponLabels { get; init; } =
        new Dictionary<string, string>
        {
            ["tongue"] = "Tongue section",
            ["slot"] = "Socket section"
        };

    /// <summary>
    /// The current culture formats the version number, and a piece with no entry in FitCouponLabels
    /// falls back to fallbackLabel, so "tongue" becomes "Tongue section" but "lid" uses the
    /// fallback.
    /// </summary>
    public string CreateFitCouponName(
        string sourceName,
        int resultVersion,
        string piece,
        string fallbackLabel) {
        return string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            FitCouponNameFormat,
            sourceName,
            resultVersion,
            FitCouponLabels.GetValueOrDefault(piece, fallbackLabel));
    }

    /// <summary>
    /// A shared instance, so callers wanting other names build a new record or use with rather than
    /// changing this one.
    /// </summary>
    public static CadDocumentNames English { get; } = new(
        "Name Tag",
        "Base plate",
        "Text LEO",
        "Hang hole",
        " (migrated copy)");
}

/// <summary>
/// A valid CAD document kept its hole fingerprint but the saving build's cuts produce
/// a different solid. Such a project is refused with this precise type instead of a
/// generic failure: the saving version remains trustworthy, while the current geometry
/// and every unsaved CAD mutation stay live for an explicit ordinary-mesh migration.
/// </summary>
public sealed class CadHoleSemanticsCompatibilityException() : System.IO.IOException(
    "项目孔洞语义与当前同组切削规则不兼容；请在原版本中将切削结果转为普通网格后另存。");

/// <summary>
/// The workspace cannot execute a trusted semantic conversion for this build shape.
/// Callers may try the next method ONLY for this exact outcome. Recognition, metric,
/// evidence, ownership and profile-safety failures must never be upgraded into a
/// crude, lossy fallback mesh; the caller owns revision checks and the unchanged
/// source/current atomic replacement described by the ordinary-mesh contract.
/// </summary>
public sealed class CadOrdinaryGeometryBlockedException(Exception? inner = null)
    : InvalidOperationException(Code, inner)
{
    /// <summary>
    /// Callers match on this exact code to decide whether the next conversion method may be tried.
    /// </summary>
    public const string Code = "BREP_ORDINARY_GEOMETRY_BLOCKED";
}
