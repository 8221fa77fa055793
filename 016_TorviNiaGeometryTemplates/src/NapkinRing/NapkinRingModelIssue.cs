using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.NapkinRing;

/// <summary>
/// Level is compared as exact, case-sensitive text; only "error" counts as an error.
/// </summary>
public sealed record NapkinRingModelIssue(string Code, string Level, string Message, string? Field = null)
{
    /// <summary>Coordinates (mm) the issue points at, if any.</summary>
    public (double X, double Y)? At { get; init; }
    public string? Item { get; init; }
    public string? Part { get; init; }
    public string? Font { get; init; }
    /// <summary>The characters the font could not draw.</summary>
    public IReadOnlyList<HandStampMissingGlyph> Missing { get; init; } = [];
    public double? Area { get; init; }
    public double? Width { get; init; }
    public int? Count { get; init; }
    /// <summary>
    /// Any other level, including a different casing, is treated as not an error.
    /// </summary>
    public bool IsError => Level == "error";

    public string NativeCode => NapkinRingTemplateDefinition.NativeCode(Code);

    /// <summary>Where the issue is addressed, as kind and value.</summary>
    public (string Kind, string Value) Place => NapkinRingTemplateDefinition.IssuePlace(Code, Field);

    /// <summary>Display head of the message.</summary>
    public string Head => NapkinRingParameterResolver.Head(Message);
}
