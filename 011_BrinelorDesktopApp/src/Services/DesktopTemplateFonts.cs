using System.Collections.Immutable;
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;
using HarfBuzzSharp;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using SkiaSharp;

namespace Brinelor.Desktop.App.Services;

/// <summary>A face available for engraving as the engine's bare (family, style-index).
/// The index is the position in the family's style enumeration — the same coordinate
/// the engine opens and outlines a face with, so what is chosen is what is engraved
/// (<c>TemplateFontCatalog</c>). Instances are store-canonical: <c>Family</c>/<c>Face</c>
/// are the platform's own spelling, never shuffled into a culture's preference, so
/// storing one never swaps the font file out from under a sealed template.
/// Variable fonts are advertised too, but are not selectable.</summary>
public sealed record DesktopTemplateFontFace(
    string Family, string Face, int StyleIndex, int Weight, int Width, int Slant)
{
    /// <summary>
    /// Display data lives in the service's lookup keyed by this record; a face it doesn't know
    /// reads as non-variable, with no Chinese coverage and no localized names.
    /// </summary>
    private DesktopTemplateFontService.FaceInfo? Info =>
        DesktopTemplateFontService.InfoOf(this);

    public bool IsVariable => Info?.IsVariable ?? false;

    /// <summary>Every face except a variable one is a committable template selection;
    /// variable faces remain visible but cannot be chosen.</summary>
    public bool IsSelectable => !IsVariable;

    /// <summary>Whether the font covers Chinese text.</summary>
    public bool CoversChinese => Info?.CoversChinese ?? false;

    /// <summary>The family name in the active display language when the font carries one for it
    /// (a Chinese family names itself in its own script); the platform's own otherwise.</summary>
    public string LocalizedFamily => Localized()?.Family is { Length: > 0 } family
        ? family : Family;

    /// <summary>The face (style) in the active display language, same fallback per part.</summary>
    public string LocalizedFace => !IsVariable
        && Localized()?.Style is { Length: > 0 } face ? face : Face;

    private FontLocalizedNames? Localized()
    {
        var group = FontNameTable.LanguageGroup(ControlLanguageSubscription.ResolveTexts().LanguageCode);
        // Yields null when the display language has no group or the font has no names for it, so
        // callers fall back to the platform spelling.
        return group is not null && (Info?.Names.TryGetValue(group, out var names) ?? false) ? names : null;
    }

    /// <summary>The human summary of this face in the active display language.</summary>
    public string DisplayName
    {
        get
        {
            var texts = ControlLanguageSubscription.ResolveTexts();
            // A localized family keeps the platform name in full-width parentheses, for example
            // "宋体（SimSun）".
            var familyLabel = LocalizedFamily == Family
                ? Family : LocalizedFamily + "（" + Family + "）";
            var face = !IsVariable && Localized()?.Style is { Length: > 0 } styleName
                ? styleName
                : (IsVariable ? Face : DescribeFace(Weight, Width, Slant, texts));
            // A variable face's named instances share one metric description; carry the
            // axis position too, so the list never shows two entries saying the same thing.
            if (IsVariable && (Info?.NeedsDisambiguation ?? false))
            {
                // The style index is added because the named instances otherwise share one weight,
                // width and slant description.
                face += $" · {DescribeFace(Weight, Width, Slant, texts)} ({StyleIndex})";
            }

            var display = texts.Format("Nameplate.Ui.FontSummary", familyLabel, face);
            return IsVariable ? display + " · " + texts["Template.Font.VariableUnsupported"] : display;
        }
    }

    /// <summary>Describes a font in the given language. Keep this as the single caller-facing
    /// summary path so every surface says the same thing.</summary>
    public static string Describe(
        string family, int weight, int width, int slant, IDesktopLocalizationService texts) =>
        texts.Format("Nameplate.Ui.FontSummary", family, DescribeFace(weight, width, slant, texts));

    // A face of normal width is named by weight and slant; any other width is spelled out by its metrics.
    private static string DescribeFace(int weight, int width, int slant, IDesktopLocalizationService texts)
    {
        // Slant 1 is italic, 2 is oblique, and every other value reads as upright.
        var upright = texts[slant switch { 1 => "Font.Face.Italic", 2 => "Font.Face.Oblique", _ => "Font.Face.Upright" }];
        var named = weight switch { 400 => texts["Font.Face.Regular"], 700 => texts["Font.Face.Bold"], _ => weight.ToString(CultureInfo.InvariantCulture) };
        // Width 5 is treated as normal; only then are the short names used, e.g. 700 with slant 0
        // gives "Bold", and 400 with slant 1 gives Regular · Italic.
        return width != 5
            ? texts.Format("Font.Face.Metrics", weight, width, upright)
            : named + (slant == 0 ? "" : " · " + upright);
    }

    /// <summary>A stable automation id distinct for every engravable face of every family,
    /// named faces included.</summary>
    public string AutomationId =>
        $"Design.Template.Font.{Family}.{StyleIndex}.{Weight}.{Width}.{Slant}";

    /// <summary>
    /// Lists that render items through ToString show the same summary as DisplayName.
    /// </summary>
    public override string ToString() => DisplayName;
}

/// <summary>A typed failure between the control and the font cache.</summary>
public sealed class TemplateFontException : InvalidOperationException
{
    public TemplateFontException(TemplateFontFailure kind, string resourceKey)
        : base(resourceKey)
    {
        Kind = kind;
        ResourceKey = resourceKey;
        Presentation = DesktopDisplayMessage.Resource(resourceKey);
    }

    public TemplateFontFailure Kind { get; }

    public string ResourceKey { get; }

    internal DesktopDisplayMessage Presentation { get; }

    /// <summary>
    /// Only a missing face or unsupported text counts as a text problem; every other failure kind
    /// does not.
    /// </summary>
    public bool IsTextProblem =>
        Kind is TemplateFontFailure.FaceNotFound or TemplateFontFailure.TextUnsupported;
}
