/*
 * Ranks how well a support item's product tags fit the user's device model, returning a larger
 * number for a better fit or int.MinValue to exclude the item. Tags, model and primary product are
 * trimmed and upper-cased first, and blank tags are dropped. An exact model tag ranks highest,
 * then an APP tag, then generic, COMMON or UNKNOWN items. Items for other products are kept only
 * when includeOtherProductItems is set, and rank higher if their primary product is a core model.
 */
namespace PriraFen.Core.Support;

public static class SupportKnowledgeScoring
{
    private static readonly string[] CoreProducts =
    [
        "TINA2S",
        "TINA2PLUS",
        "TINA2C",
        "TINA2"
    ];

    public static int Score(
        IReadOnlyCollection<string> products,
        string? primaryProduct,
        bool isGeneric,
        string deviceModel,
        bool includeOtherProductItems)
    {
        var itemProducts = products
            .Where(product => !string.IsNullOrWhiteSpace(product))
            .Select(product => product.Trim().ToUpperInvariant())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var primary = primaryProduct?.Trim().ToUpperInvariant() ?? string.Empty;
        var model = deviceModel.Trim().ToUpperInvariant();

        // With no device model, every score is lower: 80 for APP, 60 for generic items, 40 or
        // exclusion otherwise.
        if (string.IsNullOrWhiteSpace(model))
        {
            if (itemProducts.Contains("APP"))
            {
                return 80;
            }

            if (isGeneric || itemProducts.Contains("COMMON") || itemProducts.Contains("UNKNOWN"))
            {
                return 60;
            }

            return includeOtherProductItems ? 40 : int.MinValue;
        }

        if (itemProducts.Contains(model))
        {
            // Example: model TINA2S on an item tagged TINA2S with primary TINA2S gives 140; with
            // primary TINA2 it gives 120.
            return string.Equals(primary, model, StringComparison.OrdinalIgnoreCase) ? 140 : 120;
        }

        if (itemProducts.Contains("APP"))
        {
            return 90;
        }

        if (isGeneric || itemProducts.Contains("UNKNOWN") || itemProducts.Contains("COMMON"))
        {
            return 70;
        }

        if (!includeOtherProductItems)
        {
            return int.MinValue;
        }

        // Here the model is known but unmatched, so a core-model primary product scores 30 and any
        // other scores 20.
        return Array.Exists(
            CoreProducts,
            product => string.Equals(product, primary, StringComparison.OrdinalIgnoreCase))
            ? 30
            : 20;
    }
}
