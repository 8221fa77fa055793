using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.NapkinRing;

/// <summary>A napkin ring's parameter values, raw text and prepared name glyphs as one value.</summary>
public sealed record NapkinRingInputs(
    IReadOnlyDictionary<string, TemplateParameterValue> Values,
    IReadOnlyDictionary<string, string>? Raw = null,
    HandStampTextGlyphs? Name = null)
{
    public int? Rule { get; init; }

    public string? SvgSource { get; init; }

    public bool? TraceAvailable { get; init; }

    /// <summary>
    /// With no rule given, rule 1 is used.
    /// </summary>
    public int EffectiveRule => Rule ?? 1;

    /// <summary>
    /// Without name glyphs the key is "-", so every input set without glyphs shares that key part.
    /// </summary>
    public string GlyphKey => Name?.Key ?? "-";

    public static NapkinRingInputs FromOutlines(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw,
        IReadOnlyDictionary<string, TemplateTextOutline>? outlines)
    {
        ArgumentNullException.ThrowIfNull(values);
        return new(values, raw, NameGlyphs(outlines));
    }

    /// <summary>The name glyphs prepared from the main outline slot with its CJK and latin references; null when no main outline is present.</summary>
    public static HandStampTextGlyphs? NameGlyphs(IReadOnlyDictionary<string, TemplateTextOutline>? outlines)
    {
        // Only slot 1 is read; without a main outline, any reference outlines are ignored.
        if (outlines == null || !outlines.TryGetValue(NapkinRingTemplateDefinition.MainSlot(1), out TemplateTextOutline? main))
        {
            return null;
        }

        // The CJK and latin references are optional and are passed as null when absent.
        _ = outlines.TryGetValue(NapkinRingTemplateDefinition.ReferenceSlot(1, "cjk"), out TemplateTextOutline? cjk);
        _ = outlines.TryGetValue(NapkinRingTemplateDefinition.ReferenceSlot(1, "lat"), out TemplateTextOutline? latin);
        return HandStampTextGlyphs.FromOutline(main, cjk, latin, null);
    }

    /// <summary>A glyph set that reports every character of <paramref name="text" /> as missing for the given font key.</summary>
    public static HandStampTextGlyphs FontUnavailable(string text, string fontKey)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(fontKey);
        // Enumerating runes rather than chars keeps a surrogate pair as one missing entry; an
        // empty text gives an empty list.
        HandStampMissingGlyph[] missing = [.. text.EnumerateRunes().Select(r => HandStampMissingGlyph.Of(r.ToString(), "nofont"))];
        return new HandStampTextGlyphs([], missing, null, null, fontKey);
    }
}
