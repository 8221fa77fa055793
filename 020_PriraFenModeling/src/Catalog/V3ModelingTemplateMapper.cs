/*
 * Turns catalog categories into an ordered list of routed templates. A category node must be on a
 * fixed list, and its templates on that node's name list. Kept templates are sorted by Index and
 * numbered with one display counter that runs across all categories. Each one is routed by trying
 * its trimmed ModelingType, then its Name, then its payload Category or node name. The route gives
 * an execution family and a canonical type string. Only static read-only lookup tables are shared.
 */
using PriraFen.Modeling.Contracts;

namespace PriraFen.Modeling.Catalog;

public static class V3ModelingTemplateMapper
{
    /// <summary>
    /// MapCatalog drops whole categories whose node name is not here. Matching is ordinal, so case
    /// must match exactly.
    /// </summary>
    private static readonly HashSet<string> AllowedCategoryNodes = new(StringComparer.Ordinal)
    {
        "TextEngrave", "PhotoEmboss", "ImageCurve", "TextEngrave2", "LinkPoints", "SimpleAssembly"
    };

    /// <summary>
    /// Per-node template name filters. A listed node with no entry here would keep all of its
    /// templates.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> SecondaryNameAllowLists = new(StringComparer.Ordinal)
    {
        ["TextEngrave"] = new(StringComparer.Ordinal)
        {
            "NapkinRings", "Tombstone", "Pendant", "NamePlate3D", "Gambit", "NamePlate", "RoadSign",
            "InstaxPhotoFrame", "CarNumber", "DoorSign", "NameTag", "Ring", "PenHolder", "FloorStand",
            "HerbLabel", "Coupon", "Bookmark", "LuggageLabel", "Keychain1"
        },
        ["PhotoEmboss"] = new(StringComparer.Ordinal) { "PhotoFrame" },
        ["ImageCurve"] = new(StringComparer.Ordinal) { "Stamp", "CookieCutter", "QRCode", "ChristmasOrnaments" },
        ["TextEngrave2"] = new(StringComparer.Ordinal) { "GiftBox", "ThanksgivingPlaceCards", "HerbLabel2" },
        ["LinkPoints"] = new(StringComparer.Ordinal) { "LinkPotPuzzle" },
        ["SimpleAssembly"] = new(StringComparer.Ordinal) { "Snowman" }
    };

    /// <summary>
    /// Output follows category order, then Index within a category. If the first node keeps two
    /// templates and the second keeps one, their display orders are 0, 1, 2.
    /// </summary>
    public static IReadOnlyList<MappedModelingTemplate> MapCatalog(IReadOnlyList<ModelingCategoryContract> categories)
    {
        ArgumentNullException.ThrowIfNull(categories);

        var result = new List<MappedModelingTemplate>();
        var displayOrder = 0;
        foreach (var category in categories)
        {
            if (!AllowedCategoryNodes.Contains(category.Name))
            {
                continue;
            }

            IEnumerable<ModelingTemplateContract> templates = category.Templates;
            if (SecondaryNameAllowLists.TryGetValue(category.Name, out var allowedNames))
            {
                // This filter is lazy and runs when the foreach below enumerates it.
                templates = templates.Where(template => allowedNames.Contains(template.Name));
            }

            // OrderBy is stable, so templates with equal Index keep their payload order.
            foreach (var template in templates.OrderBy(template => template.Index))
            {
                // A skipped template does not use up a displayOrder value, so the numbering has no
                // gaps.
                if (string.IsNullOrWhiteSpace(template.Id) || string.IsNullOrWhiteSpace(template.Name))
                {
                    continue;
                }

                // ResolveRoute throws for a template it cannot route, and that ends the whole
                // mapping instead of skipping one template.
                var (canonicalType, family) = ResolveRoute(category.Name, template);
                result.Add(new MappedModelingTemplate(template, category.Name, canonicalType, family, displayOrder++));
            }
        }

        return result;
    }

    /// <summary>
    /// The type beats the name, and the name beats the category. A "NamePlate" template with
    /// ModelingType " Stamp " trims to "Stamp" and routes to Stamp.
    /// </summary>
    public static (string CanonicalType, ModelingExecutionFamily Family) ResolveRoute(
        string categoryNode,
        ModelingTemplateContract template)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(categoryNode);
        ArgumentNullException.ThrowIfNull(template);

        var normalizedType = Normalize(template.ModelingType);
        if (TryResolveKnownType(normalizedType, out var typedFamily))
        {
            return (CanonicalType(typedFamily), typedFamily);
        }

        // Names that only reach the default arm, such as "NapkinRings", report false and go on to
        // the category step.
        if (TryResolveName(template.Name, out var nameFamily))
        {
            return (CanonicalType(nameFamily), nameFamily);
        }

        var normalizedCategory = Normalize(template.Category);
        // On a TextEngrave node with an empty payload category, the node name resolves. A
        // PhotoEmboss node with no recognised type or name falls through to the throw.
        if (TryResolveCategory(categoryNode, normalizedCategory, out var categoryFamily))
        {
            return (CanonicalType(categoryFamily), categoryFamily);
        }

        throw new InvalidDataException($"未知 V3 建模模板无法安全路由：{template.Name} ({categoryNode})。");
    }

    private static bool TryResolveName(string name, out ModelingExecutionFamily family)
    {
        // The default arm only fills the out value. The boolean below decides whether that value
        // counts.
        family = name switch
        {
            "PhotoFrame" => ModelingExecutionFamily.LocalPhotoEmboss,
            "Stamp" => ModelingExecutionFamily.Stamp,
            "CookieCutter" => ModelingExecutionFamily.Cookie,
            "QRCode" => ModelingExecutionFamily.QrCode,
            "ChristmasOrnaments" => ModelingExecutionFamily.ChristmasOrnaments,
            "LinkPotPuzzle" => ModelingExecutionFamily.LinkPoints,
            "Snowman" => ModelingExecutionFamily.SimpleAssembly,
            "HerbLabel2" or "GiftBox" or "ThanksgivingPlaceCards" => ModelingExecutionFamily.TextEngrave2,
            _ => ModelingExecutionFamily.TextEngrave
        };

        // This list must name the same values as the explicit arms above. A name that has an arm
        // but is missing here is reported as unresolved.
        return name is "PhotoFrame" or "HerbLabel2" or "Stamp" or "CookieCutter" or
            "QRCode" or "ChristmasOrnaments" or "LinkPotPuzzle" or "Snowman" or
            "GiftBox" or "ThanksgivingPlaceCards";
    }

    private static bool TryResolveCategory(
        string categoryNode,
        string payloadCategory,
        out ModelingExecutionFamily family)
    {
        // A whitespace-only or empty payload category falls back to the node name.
        var value = string.IsNullOrWhiteSpace(payloadCategory) ? categoryNode : payloadCategory;
        family = value switch
        {
            "TextEngrave" => ModelingExecutionFamily.TextEngrave,
            "TextEngrave2" => ModelingExecutionFamily.TextEngrave2,
            "SimpleAssembly" => ModelingExecutionFamily.SimpleAssembly,
            "LinkPoints" => ModelingExecutionFamily.LinkPoints,
            _ => ModelingExecutionFamily.TextEngrave
        };

        return value is "TextEngrave" or "TextEngrave2" or "SimpleAssembly" or "LinkPoints";
    }

    /// <summary>
    /// Matching is ordinal and case-sensitive after trimming, so "qrcode" does not resolve. Type
    /// values such as "Cookie" differ from the template names, such as "CookieCutter".
    /// </summary>
    private static bool TryResolveKnownType(string value, out ModelingExecutionFamily family)
    {
        (bool Resolved, ModelingExecutionFamily Family) mapped = value switch
        {
            "TextEngrave" => (true, ModelingExecutionFamily.TextEngrave),
            "TextEngrave2" => (true, ModelingExecutionFamily.TextEngrave2),
            "LocalPhotoEmboss" => (true, ModelingExecutionFamily.LocalPhotoEmboss),
            "Stamp" => (true, ModelingExecutionFamily.Stamp),
            "Cookie" => (true, ModelingExecutionFamily.Cookie),
            "QRCode" => (true, ModelingExecutionFamily.QrCode),
            "ChristmasOrnaments" => (true, ModelingExecutionFamily.ChristmasOrnaments),
            "LinkPotPuzzle" => (true, ModelingExecutionFamily.LinkPoints),
            "SimpleAssembly" => (true, ModelingExecutionFamily.SimpleAssembly),
            _ => (false, ModelingExecutionFamily.TextEngrave)
        };

        // One switch gives the resolved flag and the family together, so a match always comes with
        // its family.
        family = mapped.Family;
        return mapped.Resolved;
    }

    /// <summary>
    /// QrCode and LinkPoints get fixed strings. Every other family uses its enum member name, so
    /// Cookie becomes "Cookie".
    /// </summary>
    private static string CanonicalType(ModelingExecutionFamily family) => family switch
    {
        ModelingExecutionFamily.QrCode => "QRCode",
        ModelingExecutionFamily.LinkPoints => "LinkPotPuzzle",
        _ => family.ToString()
    };

    /// <summary>
    /// Null becomes empty, so each lookup falls to its default arm instead of throwing.
    /// </summary>
    private static string Normalize(string? value) => value?.Trim() ?? string.Empty;
}
