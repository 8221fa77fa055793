using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.CookieCutter;

/// <summary>Domain regeneration error with stable field and code metadata.</summary>
public sealed class CookieCutterGenerationException(string field, string code, string message) : InvalidOperationException(message)
{
    /// <summary>
    /// Deriving from InvalidOperationException means handlers catching that type also catch this
    /// one, so catch this type first when the field and code are needed.
    /// </summary>
    public string Field { get; } = field;
    /// <summary>
    /// Code is passed through unchanged next to Field; the message text is carried separately by
    /// the base exception.
    /// </summary>
    public string Code { get; } = code;
}

/// <summary>Cookie cutter generation request plus caller-owned sidecars/device.</summary>
public sealed record CookieCutterGenerationRequest(
    Guid InstanceId,
    IReadOnlyDictionary<string, TemplateParameterValue> Parameters,
    IReadOnlyDictionary<string, Guid> ItemIds,
    IReadOnlyDictionary<string, string> Names,
    CadVector3 Origin,
    string SuiteName,
    int ResultVersion)
{
    /// <summary>Text outlines by public instance.</summary>
    public IReadOnlyDictionary<string, TemplateTextOutline>? TextOutlines { get; init; }
    /// <summary>
    /// Optional init-only value; null is the default when the caller sets nothing.
    /// </summary>
    public CadPartSetTemplateInstance? Previous { get; init; }
    public CookieCutterEvaluation? Result { get; init; }

    /// <summary>
    /// Caller-owned sidecar; this record only holds the reference and never creates one.
    /// </summary>
    public CookieCutterAssetStore? Store { get; init; }
    public CookieCutterDevice? Device { get; init; }
    /// <summary>
    /// Both migration values are optional free-form strings and are stored without parsing or
    /// validation.
    /// </summary>
    public string? MigrationHow { get; init; }
    public string? MigrationAt { get; init; }
    /// <summary>Raw pattern sources by pattern identifier/reference.</summary>
    public IReadOnlyDictionary<string, string>? PatternSources { get; init; }
    /// <summary>Raw image bytes keyed by template reference.</summary>
    public IReadOnlyDictionary<string, byte[]>? ImageSources { get; init; }
}

/// <summary>Printable cutter slot with role, frame, offsets and size.</summary>
public sealed record CookieCutterPrintSlot(
    string Role,
    CadRigidPose Frame,
    double Dx,
    double Dy,
    double Dz,
    IReadOnlyList<double> Size,
    double Left);
