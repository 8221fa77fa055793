/*
 * Replaces built-in sample text in template parameter values with localized strings. Localize
 * copies the value map and walks the given text ids. For each id whose value is a
 * TemplateTextValue exactly matching a known sample, it looks up a resource key and swaps in the
 * translation when one exists. The static id lists name the text parameters of each template kind.
 * Door signs are handled specially: under zh-CN their text is left untouched, and their subtitle
 * slots use caption keys instead.
 */
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.Services;

public static class TemplateExampleText
{
    /// <summary>
    /// Maps sample text to a resource key. The ordinal comparer makes matching exact and
    /// case-sensitive, so "Welcome" and "WELCOME" are separate entries. Several samples, Chinese
    /// and uppercase English, share one key and therefore translate to the same text.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Keys =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Alex"] = "Template.Example.Name",
            ["Design Studio"] = "Template.Example.Studio",
            ["Product Team"] = "Template.Example.Team",
            ["Designer"] = "Template.Example.Designer",
            ["Visitor"] = "Template.Example.Visitor",
            ["Welcome"] = "Template.Example.Welcome",
            ["Menu"] = "Template.Example.Menu",
            ["Agenda"] = "Template.Example.Agenda",
            ["书房"] = "Template.Example.Study",
            ["STUDY"] = "Template.Example.Study",
            ["浴室"] = "Template.Example.Bath",
            ["BATH"] = "Template.Example.Bath",
            ["欢迎"] = "Template.Example.Welcome",
            ["WELCOME"] = "Template.Example.Welcome",
            ["请勿打扰"] = "Template.Example.DoNotDisturb",
            ["DO NOT DISTURB"] = "Template.Example.DoNotDisturb",
            ["欢迎进入"] = "Template.Example.ComeIn",
            ["RESTROOM"] = "Template.Example.Restroom",
            ["工作室"] = "Template.Example.Workshop",
            ["STUDIO"] = "Template.Example.Workshop",
            ["线材"] = "Template.Example.Cables",
            ["冬季衣物"] = "Template.Example.WinterClothes",
            ["文具"] = "Template.Example.Stationery",
            ["零件"] = "Template.Example.Parts",
            ["电子配件"] = "Template.Example.Electronics",
            ["螺丝"] = "Template.Example.Screws"
        };

    /// <summary>
    /// Alternate keys used only for door-sign subtitle slots, so a subtitle holding "STUDY" gets
    /// the StudyCaption text rather than the Study title text.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> DoorSignCaptionKeys =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["WELCOME"] = "Template.Example.WelcomeCaption",
            ["STUDY"] = "Template.Example.StudyCaption",
            ["BATH"] = "Template.Example.BathCaption",
            ["STUDIO"] = "Template.Example.WorkshopCaption",
            ["DO NOT DISTURB"] = "Template.Example.DoNotDisturbCaption"
        };

    public static IReadOnlyList<string> NameplateTextIds { get; } = ["text"];
    /// <summary>
    /// Localize recognizes door signs by reference identity with this exact list instance, so
    /// callers must pass this property itself; an equal copy gets no door-sign handling.
    /// </summary>
    public static IReadOnlyList<string> DoorSignTextIds { get; } =
        ["frontTitle", "frontSubtitle", "backTitle", "backSubtitle"];
    public static IReadOnlyList<string> StorageLabelTextIds { get; } =
        ["title", "subtitle"];
    public static IReadOnlyList<string> StorageBoxTextIds { get; } = ["lbText"];
    public static IReadOnlyList<string> DeskTrayTextIds { get; } = ["flText", "frText"];
    /// <summary>
    /// Built from the pen holder definition's label targets when the type initializes, giving one
    /// "text" id per target.
    /// </summary>
    public static IReadOnlyList<string> PenHolderTextIds { get; } =
        [.. PenHolderTemplateDefinition.LabelTargets
            .Select(t => PenHolderTemplateDefinition.LabelId(t, "text"))];
    public static IReadOnlyList<string> LiddedBoxTextIds { get; } =
        [.. LiddedBoxTemplateDefinition.Targets
            .Select(t => LiddedBoxTemplateDefinition.TextId(t, "text"))];
    public static IReadOnlyList<string> DeskPlateTextIds { get; } =
        ["frontTitle", "frontSubtitle", "backTitle", "backSubtitle",
         "qrFrontTitle", "qrFrontSubtitle", "qrBackTitle", "qrBackSubtitle"];

    public static Dictionary<string, TemplateParameterValue> Localize(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyList<string> textIds,
        IDesktopLocalizationService? texts = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(textIds);
        // Without an explicit service, the texts of the current language subscription are used.
        texts ??= ControlLanguageSubscription.ResolveTexts();
        // Working on a copy leaves the caller's map unchanged. Ids not listed in textIds, or whose
        // text is not a known sample, are carried over as they were.
        var answer = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        foreach (var id in textIds)
        {
            // Skips ids that are absent, hold a non-text value, or hold text that is not an exact
            // sample key.
            if (answer.GetValueOrDefault(id) is not TemplateTextValue raw
                || !Keys.TryGetValue(raw.Value, out var key))
            {
                continue;
            }
            if (ReferenceEquals(textIds, DoorSignTextIds))
            {
                // Under zh-CN, door-sign samples keep their original text and no key lookup
                // happens.
                if (texts.LanguageCode == "zh-CN")
                {
                    continue;
                }
                // Example: id "backSubtitle" holding "BATH" switches to
                // Template.Example.BathCaption, while "backTitle" holding "BATH" keeps
                // Template.Example.Bath.
                if (id.EndsWith("Subtitle", StringComparison.Ordinal)
                    && DoorSignCaptionKeys.TryGetValue(raw.Value, out var captionKey))
                {
                    key = captionKey;
                }
            }
            var localized = texts[key];
            // An empty result, or one equal to the key itself, counts as a missing translation and
            // the original text stays. For example, if Template.Example.Menu resolves to itself,
            // "Menu" is kept.
            if (!string.IsNullOrEmpty(localized) && localized != key)
            {
                answer[id] = new TemplateTextValue(localized);
            }
        }
        return answer;
    }
}
