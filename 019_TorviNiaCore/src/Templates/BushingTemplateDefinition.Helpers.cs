namespace TorviNia.Core.Templates;

public static partial class BushingTemplateDefinition
{
    /// <summary>The group name under which items are listed without a group heading.</summary>
    public const string EmptyHeadLine = "";

    /// <summary>A record's hidden stamp field (format, conditions, signature, link, version), which is
    /// stored verbatim and never listed as a condition.</summary>
    public static bool RecordVerbatimStampsField(string key) =>
        RecordHiddenSuffixes.Any(s => key.EndsWith("." + s, StringComparison.Ordinal));

    /// <summary>Whether <paramref name="key"/> (<c>kind.field</c>) is one of the kind's versioned record fields.</summary>
    public static bool RecordVersionHasField(string kind, int version, string key) =>
        version >= 1 && key.StartsWith(kind + ".", StringComparison.Ordinal)
        && RecordVersionFields(kind).Contains(key[(kind.Length + 1)..]);
}
