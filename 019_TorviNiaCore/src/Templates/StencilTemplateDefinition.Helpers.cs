namespace TorviNia.Core.Templates;

public static partial class StencilTemplateDefinition
{
    /// <summary>A companion "entered" flag id: a key that carries a flag followed by <see cref="SetSuffix" />.</summary>
    public static bool IsSetId(string id) =>
        id.EndsWith(SetSuffix, StringComparison.Ordinal) && IsOptional(id[..^SetSuffix.Length]);
}
