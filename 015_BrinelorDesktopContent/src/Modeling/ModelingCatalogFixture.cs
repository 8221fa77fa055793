/*
 * Loads a modeling catalog snapshot shipped as an embedded resource and returns it as an immutable
 * record. The JSON root must carry a collection time, non-blank region, language and edition
 * strings, a non-blank response digest and a non-empty categories array. A missing resource or any
 * failed content check throws InvalidDataException, while absent properties surface as the
 * exceptions that JsonElement.GetProperty raises.
 */
using System.Text.Json;
using PriraFen.Modeling.Contracts;

namespace Brinelor.Desktop.Content.Modeling;

public sealed record ModelingCatalogFixture(
    DateTimeOffset CollectedAt,
    string Region,
    string Language,
    string Edition,
    IReadOnlyList<ModelingCategoryContract> Categories,
    string ResponseSha256);

public static class ModelingCatalogFixtureLoader
{
    private const string OverseasEnUsResourceName =
        "Brinelor.Desktop.Content.Modeling.Fixtures.modeling-templates-overseas-en-US-20260824.json";

    public static ModelingCatalogFixture LoadOverseasEnUs20260824()
    {
        using var resource = typeof(ModelingCatalogFixtureLoader).Assembly
            .GetManifestResourceStream(OverseasEnUsResourceName)
            ?? throw new InvalidDataException(
                "缺少随包建模目录资源：" + OverseasEnUsResourceName);
        using var document = JsonDocument.Parse(resource);
        var root = document.RootElement;
        var collectedAt = root.GetProperty("collectedAt").GetDateTimeOffset();
        var region = GetRequiredString(root, "region");
        var language = GetRequiredString(root, "language");
        var edition = GetRequiredString(root, "edition");
        var responseSha256 = root.GetProperty("responseSha256").GetString()
            ?? throw new InvalidDataException("建模目录资源缺少 responseSha256。");
        // Web defaults read camelCase property names case-insensitively into the category
        // contracts.
        var categories = JsonSerializer.Deserialize<List<ModelingCategoryContract>>(
            root.GetProperty("categories"),
            new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidDataException("建模目录资源 categories 无法解析。");
        // Checked after parsing, so an empty categories array or a blank digest string is rejected
        // even though both parsed successfully.
        if (categories.Count == 0 || string.IsNullOrWhiteSpace(responseSha256))
            throw new InvalidDataException("建模目录资源为空或响应摘要无效。");

        return new ModelingCatalogFixture(
            collectedAt,
            region,
            language,
            edition,
            categories,
            responseSha256);
    }

    /// <summary>
    /// Throws for null, empty or whitespace values, so each returned string has visible content.
    /// </summary>
    private static string GetRequiredString(JsonElement root, string propertyName)
    {
        var value = root.GetProperty(propertyName).GetString();
        return string.IsNullOrWhiteSpace(value)
            ? throw new InvalidDataException("建模目录资源缺少 " + propertyName + "。")
            : value;
    }
}
