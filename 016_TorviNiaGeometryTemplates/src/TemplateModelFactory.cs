/*
 * Supplies an image source that never yields a height field, and an exception for nameplate
 * generation that records the failing field name and a code.
 */
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Relief;

namespace TorviNia.Geometry.Templates;

internal sealed class EmptyTemplateImageSource : ITemplateImageSource
{
    public bool TryGetImage(TemplateImageValue value, out HeightField field)
    {
        field = null!;
        return false;
    }
}

public sealed class NameplateGenerationException : InvalidOperationException
{
    public const string RuleConflict = "C-F01";
    public const string GeometryFailure = "E-F01-GEOMETRY";
    public const string IdentityFailure = "E-F01-IDENTITY";

    /// <summary>
    /// Code defaults to RuleConflict when not given; any string is accepted.
    /// </summary>
    public NameplateGenerationException(string field, string message, string code = RuleConflict)
        : base(message) { Field = field; Code = code; }
    public string Field { get; }
    public string Code { get; }
}
