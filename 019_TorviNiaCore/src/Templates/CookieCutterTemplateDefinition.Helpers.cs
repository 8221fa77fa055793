namespace TorviNia.Core.Templates;

public static partial class CookieCutterTemplateDefinition
{
    /// <summary>A companion "entered" flag id: an optional number key followed by <see cref="SetSuffix" />.</summary>
    public static bool IsSetId(string id) =>
        id.EndsWith(SetSuffix, StringComparison.Ordinal) && OptionalKeys.Contains(id[..^SetSuffix.Length]);
}
