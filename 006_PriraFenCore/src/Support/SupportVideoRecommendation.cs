/*
 * Chooses support videos for a device and locale. ResolveVideoKey derives a key from a declared
 * key or from keywords in the url and title. ResolveMachineDirectory maps a device model or
 * product names to a machine folder. The compatible-machine methods let Tina2C and Tina2S borrow
 * each other's videos for some key families. SelectRecommendations then picks up to maxItems
 * candidates in related-key order, falling back to English candidates only for locales that are
 * neither Chinese nor English.
 */
namespace PriraFen.Core.Support;

/// <summary>
/// IsEnglishFallback is true when the candidate came from the English list rather than the
/// localized one.
/// </summary>
public sealed record SupportVideoRecommendation(
    string VideoKey,
    string Title,
    string Url,
    string Image,
    string MachineName,
    string Language,
    bool IsEnglishFallback);

public static class SupportVideoRecommendationPolicy
{
    public const string EnglishLocale = "en-US";

    public static string ResolveVideoKey(string? declaredVideoKey, string? url, string? title)
    {
        if (!string.IsNullOrWhiteSpace(declaredVideoKey))
        {
            // A declared key wins and is only trimmed and lowercased, never checked against the
            // known keys.
            return declaredVideoKey.Trim().ToLowerInvariant();
        }
        // Null parts become empty and the text is lowercased, so the ordinal checks below match
        // regardless of ASCII case. The checks run in order and the first hit wins: a url with
        // "belraren-wifi" and a title with "z-offset" yields "slicer.wifi-print".
        var source = $"{url} {title}".ToLowerInvariant();
        if (ContainsAny(source, "configure_wifi", "配置wifi网络"))
        {
            return "wifi.configure";
        }
        if (ContainsAny(source, "2.2app-configure_and_add", "app-configure and add"))
        {
            return "app.add-device";
        }
        if (ContainsAny(source, "2.3app-print", "app-print model"))
        {
            return "app.print-model";
        }
        if (ContainsAny(source, "3.4belraren-tfcard", "belraren-tfcard"))
        {
            return "slicer.tf-print";
        }
        if (ContainsAny(source, "3.5belraren-wifi", "belraren-wifi"))
        {
            return "slicer.wifi-print";
        }
        if (ContainsAny(
            source,
            "format_tf_card",
            "tina2sa1b2c4",
            "format the tf card",
            "格式化tf卡"))
        {
            return "storage.tf-format";
        }
        if (ContainsAny(source, "zoffset", "z-offset", "z_offset", "z轴偏置", "z轴偏移"))
        {
            return "calibration.z-offset";
        }
        if (ContainsAny(source, "replacing_the_filament", "replacing the filament", "更换料丝"))
        {
            return "filament.replace";
        }
        // A nozzle-clean match is ignored when the text also mentions replacing the nozzle or
        // hotend, and such text falls through to the empty key.
        if (!ContainsAny(
            source,
            "replace_the_nozzle",
            "replace-nozzle",
            "replace the nozzle",
            "replace the hotend",
            "changenozzle",
            "更换喷头")
            && ContainsAny(
            source,
            "nozzle-clogged",
            "clean_nozzle",
            "clean-cn.mp4",
            "clean-en.mp4",
            "/clean.mp4",
            "clean the nozzle",
            "喷头堵塞",
            "清理喷头"))
        {
            return "maintenance.nozzle-clean";
        }
        return string.Empty;
    }

    public static string ResolveMachineDirectory(string? deviceModel, IReadOnlyList<string>? products)
    {
        // A Tina2 Basic model returns empty at once, without consulting products.
        if (IsTina2Basic(deviceModel))
        {
            return string.Empty;
        }
        var resolvedModel = ResolveMachineDirectory(deviceModel);
        if (!string.IsNullOrWhiteSpace(resolvedModel))
        {
            return resolvedModel;
        }
        if (products is null)
        {
            return string.Empty;
        }
        // Products are tried in order and the first that maps to a directory wins.
        foreach (var product in products)
        {
            var resolvedProduct = ResolveMachineDirectory(product);
            if (!string.IsNullOrWhiteSpace(resolvedProduct))
            {
                return resolvedProduct;
            }
        }
        return string.Empty;
    }

    public static string ResolveCompatibleMachineDirectory(string? machineName)
    {
        var normalized = NormalizeMachineToken(machineName);
        // The mapping swaps Tina2C and Tina2S; any other machine has no compatible directory.
        return normalized switch
        {
            "TINA2C" => "Tina2S",
            "TINA2S" => "Tina2C",
            _ => string.Empty
        };
    }

    public static bool AllowsCompatibleMachineFallback(string? videoKey)
    {
        var normalized = (videoKey ?? string.Empty).Trim().ToLowerInvariant();
        // Only these key families may borrow from the compatible machine; "calibration.z-offset"
        // and "maintenance.nozzle-clean", for example, may not.
        return normalized.Equals("wifi.configure", StringComparison.Ordinal)
               || normalized.StartsWith("app.", StringComparison.Ordinal)
               || normalized.StartsWith("slicer.", StringComparison.Ordinal)
               || normalized.StartsWith("filament.", StringComparison.Ordinal)
               || normalized.StartsWith("storage.tf", StringComparison.Ordinal);
    }

    public static bool RequiresCompatibleMachineFallback(
        IReadOnlyList<string> relatedVideoKeys,
        IReadOnlyList<SupportVideoCatalogCandidate> primaryCandidates)
    {
        ArgumentNullException.ThrowIfNull(relatedVideoKeys);
        ArgumentNullException.ThrowIfNull(primaryCandidates);
        // Keys are trimmed and compared case-insensitively; blank primary keys are ignored.
        var primaryKeys = primaryCandidates
            .Select(candidate => candidate.VideoKey.Trim())
            .Where(key => key.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // True when at least one fallback-eligible related key has no primary candidate.
        return relatedVideoKeys.Any(key => AllowsCompatibleMachineFallback(key)
                                           && !primaryKeys.Contains(key.Trim()));
    }

    public static IReadOnlyList<SupportVideoCatalogCandidate> MergeCompatibleMachineCandidates(
        IReadOnlyList<string> relatedVideoKeys,
        IReadOnlyList<SupportVideoCatalogCandidate> primaryCandidates,
        IReadOnlyList<SupportVideoCatalogCandidate> compatibleCandidates)
    {
        ArgumentNullException.ThrowIfNull(relatedVideoKeys);
        ArgumentNullException.ThrowIfNull(primaryCandidates);
        ArgumentNullException.ThrowIfNull(compatibleCandidates);
        var fallbackKeys = relatedVideoKeys
            .Select(key => key.Trim().ToLowerInvariant())
            .Where(key => key.Length > 0 && AllowsCompatibleMachineFallback(key))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var alreadyPresent = primaryCandidates
            .Select(candidate => candidate.VideoKey.Trim())
            .Where(key => key.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Primary candidates stay first and in order. A compatible candidate is appended only when
        // its key is related and fallback-eligible, and alreadyPresent.Add admits one per key, so
        // a key already covered by a primary candidate is never duplicated.
        var merged = new List<SupportVideoCatalogCandidate>(primaryCandidates);
        foreach (var candidate in compatibleCandidates)
        {
            var key = candidate.VideoKey.Trim();
            if (fallbackKeys.Contains(key) && alreadyPresent.Add(key))
            {
                merged.Add(candidate);
            }
        }
        return merged;
    }

    public static IReadOnlyList<SupportVideoRecommendation> SelectRecommendations(
        IReadOnlyList<string> relatedVideoKeys,
        IReadOnlyList<SupportVideoCatalogCandidate> localizedCandidates,
        IReadOnlyList<SupportVideoCatalogCandidate> englishCandidates,
        string locale,
        int maxItems = 3)
    {
        // Zero or negative maxItems, or no related keys, yields an empty list.
        if (maxItems <= 0 || relatedVideoKeys.Count == 0)
        {
            return [];
        }
        // Each lookup keeps the first candidate per trimmed, case-insensitive key that has a
        // non-blank url.
        var localized = BuildFirstByKey(localizedCandidates);
        var neutral = BuildFirstByKey(englishCandidates);
        // For zh* or en* locales only localized candidates count. For example, "de-DE" may fall
        // back to English candidates, but "en-GB" may not.
        var allowNeutralFallback = !IsChinese(locale) && !IsEnglish(locale);
        // Urls are deduplicated case-insensitively, so two keys pointing at the same video produce
        // one item.
        var selectedUrls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var selected = new List<SupportVideoRecommendation>();
        foreach (var declaredKey in relatedVideoKeys)
        {
            var key = declaredKey.Trim().ToLowerInvariant();
            if (key.Length == 0)
            {
                continue;
            }
            SupportVideoCatalogCandidate? candidate = null;
            var secondaryFallback = false;
            if (localized.TryGetValue(key, out var localizedCandidate))
            {
                candidate = localizedCandidate;
            }
            else if (allowNeutralFallback
                     && neutral.TryGetValue(key, out var neutralCandidate))
            {
                candidate = neutralCandidate;
                secondaryFallback = true;
            }
            // A key with no candidate, or one whose url is already selected, is skipped and does
            // not count toward maxItems.
            if (candidate is null || !selectedUrls.Add(candidate.Url))
            {
                continue;
            }
            // The recommendation carries the normalized related key, not the candidate's own
            // VideoKey.
            selected.Add(new SupportVideoRecommendation(
                key,
                candidate.Title,
                candidate.Url,
                candidate.Image,
                candidate.MachineName,
                candidate.Language,
                secondaryFallback));
            // Output follows relatedVideoKeys order; with maxItems 3 and five usable keys only the
            // first three are returned.
            if (selected.Count >= maxItems)
            {
                break;
            }
        }
        return selected;
    }

    private static Dictionary<string, SupportVideoCatalogCandidate> BuildFirstByKey(
        IReadOnlyList<SupportVideoCatalogCandidate> candidates)
    {
        // Candidates with blank keys or blank urls are skipped, and later duplicates of a key are
        // ignored.
        var result = new Dictionary<string, SupportVideoCatalogCandidate>(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in candidates)
        {
            var key = candidate.VideoKey.Trim();
            if (key.Length > 0
                && !string.IsNullOrWhiteSpace(candidate.Url)
                && !result.ContainsKey(key))
            {
                result.Add(key, candidate);
            }
        }
        return result;
    }

    private static string ResolveMachineDirectory(string? value)
    {
        var normalized = NormalizeMachineToken(value);
        // These are substring tests on the normalized token, in order. TINA2PLUS and TINA2C are
        // tested before TINA2S, and a bare TINA2 maps to Tina2S. For example, "Tina 2 Plus"
        // normalizes to TINA2PLUS and gives Tina2Plus.
        if (normalized.Length == 0 || normalized.Contains("TINA2BASIC", StringComparison.Ordinal))
        {
            return string.Empty;
        }
        if (normalized.Contains("TINA2PLUS", StringComparison.Ordinal))
        {
            return "Tina2Plus";
        }
        if (normalized.Contains("TINA2C", StringComparison.Ordinal))
        {
            return "Tina2C";
        }
        if (normalized.Contains("TINA2S", StringComparison.Ordinal) || normalized.Equals("TINA2", StringComparison.Ordinal))
        {
            return "Tina2S";
        }
        if (normalized.Contains("STARRYPLUS", StringComparison.Ordinal))
        {
            return "StarryPlus";
        }
        if (normalized.Contains("X40", StringComparison.Ordinal))
        {
            return "X40";
        }
        if (normalized.Contains("ME40", StringComparison.Ordinal))
        {
            return "ME40";
        }
        if (normalized.Contains("D120", StringComparison.Ordinal))
        {
            return "D120";
        }
        return string.Empty;
    }

    private static bool IsTina2Basic(string? value)
    {
        return NormalizeMachineToken(value).Contains("TINA2BASIC", StringComparison.Ordinal);
    }

    private static string NormalizeMachineToken(string? value)
    {
        // Keeps only letters and digits and uppercases them, so "tina-2 s" becomes "TINA2S".
        return new string((value ?? string.Empty)
            .Where(char.IsLetterOrDigit)
            .Select(char.ToUpperInvariant)
            .ToArray());
    }

    private static bool IsChinese(string locale)
    {
        return locale.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsEnglish(string locale)
    {
        return locale.StartsWith("en", StringComparison.OrdinalIgnoreCase);
    }

    private static bool ContainsAny(string source, params string[] values)
    {
        // Matching is ordinal and case-sensitive, so callers pass lowercase text.
        return values.Any(value => source.Contains(value, StringComparison.Ordinal));
    }
}
