/*
 * Produces display text for pattern ids and pattern category names. Label tries a per-id resource
 * key, falling back to the presentation label and then to the id itself. Category maps known
 * Chinese category names to English key suffixes before the lookup, and returns unknown categories
 * unchanged.
 */
namespace Brinelor.Desktop.App.Services;

public static class TemplatePatternText
{
    /// <summary>
    /// Keys are the category names as they are stored, and values are the key suffixes.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> CategoryKeys =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["全部"] = "All",
            ["最近使用"] = "Recent",
            ["收藏"] = "Favorite",
            ["房间"] = "Rooms",
            ["动物"] = "Animals",
            ["符号"] = "Symbols",
            ["自然"] = "Nature",
            ["物品"] = "Objects",
            ["已导入"] = "Imported"
        };

    public static string Label(string id) => TemplateUiText.Resolve(
        "Template.Pattern.Label." + id,
        DoorSignSettingsPresentation.PatternLabels.GetValueOrDefault(id, id));

    public static string Category(string category) =>
        CategoryKeys.TryGetValue(category, out var key)
            ? TemplateUiText.Resolve("Template.Pattern.Category." + key, category)
            : category;
}
