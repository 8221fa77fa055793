using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.Bookmark;

/// <summary>Template map: parameter (name -> value; raw = what was typed)</summary>
public sealed record BookmarkInputs(
    IReadOnlyDictionary<string, TemplateParameterValue> Values,
    IReadOnlyDictionary<string, string>? Raw = null,
    HandStampTextGlyphs? Name = null)
{
    public int? Rule { get; init; }

    public string? SvgSource { get; init; }

    public bool? TraceAvailable { get; init; }

    /// <summary>Geometry rule to draw with; null -> the current rule.</summary>
    public int EffectiveRule => Rule ?? BookmarkGeometryRules.Current;

    /// <summary>Glyph identity key of the name; "-" when there is no name.</summary>
    public string GlyphKey => Name?.Key ?? "-";

    /// <summary>Keeps the Values/Raw maps and attaches the name's glyphs from the outline map.</summary>
    public static BookmarkInputs FromOutlines(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string> raw,
        IReadOnlyDictionary<string, TemplateTextOutline>? outlines)
    {
        // Raw is not checked here and may pass through as null.
        ArgumentNullException.ThrowIfNull(values);
        return new BookmarkInputs(values, raw, NameGlyphs(outlines));
    }

    /// <summary>The name's outline map as glyphs (main + its C/L references). Null when absent.</summary>
    public static HandStampTextGlyphs? NameGlyphs(IReadOnlyDictionary<string, TemplateTextOutline>? outlines)
    {
        // The name glyphs hang on the first main slot; without that entry the name is absent even
        // if reference slots exist.
        if (outlines is null || !outlines.TryGetValue(BookmarkTemplateDefinition.MainSlot(1), out var main))
        {
            return null;
        }

        // The CJK and Latin reference outlines are optional and stay null when missing, so the
        // main outline alone still yields glyphs.
        outlines.TryGetValue(BookmarkTemplateDefinition.ReferenceSlot(1, "cjk"), out var cjk);
        outlines.TryGetValue(BookmarkTemplateDefinition.ReferenceSlot(1, "lat"), out var latin);
        return HandStampTextGlyphs.FromOutline(main, cjk, latin);
    }

    /// <summary>No font to lay out with: every character is reported missing.</summary>
    public static HandStampTextGlyphs FontUnavailable(string text, string fontKey)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(fontKey);
        // Runes rather than chars, so a surrogate pair such as an emoji is one missing entry, not
        // two halves. Empty text gives no missing entries.
        var missing = text.EnumerateRunes().Select(r => HandStampMissingGlyph.Of(r.ToString(), "nofont")).ToArray();
        // No glyphs are laid out; the font key is kept so the report can name which font was
        // unavailable.
        return new HandStampTextGlyphs([], missing, null, null, fontKey);
    }
}

/// <summary>Flat typed issue; Field is the parameter handle for the tab route</summary>
public sealed record BookmarkModelIssue(string Code, string Level, string Message, string? Field = null)
{
    public (double, double)? At { get; init; }

    public string? Item { get; init; }

    public string? Font { get; init; }

    /// <summary>Per-glyph detail; empty elsewhere</summary>
    public IReadOnlyList<HandStampMissingGlyph> Missing { get; init; } = [];

    public double? Area { get; init; }
    public double? Width { get; init; }
    public int? Count { get; init; }

    /// <summary>Structured radius-error payload; null for untyped messages.</summary>
    public BookmarkRadiusError? Radius { get; init; }

    /// <summary>Tab/group of the item.</summary>
    public string? Tab { get; init; }

    public string? Group { get; init; }

    /// <summary>True for error-level issues.</summary>
    public bool IsError => Level == "error";

    /// <summary>
    /// Maps the issue's own Code through the template catalog; the result depends only on Code.
    /// </summary>
    public string NativeCode => BookmarkTemplateDefinition.NativeCode(Code);

    /// <summary>Report placement: explicit tab/group wins, otherwise the catalog placement.</summary>
    public (string Tab, string Group) Place => Tab is not null && Group is not null ? (Tab, Group) : BookmarkTemplateDefinition.IssuePlace(Code, Field);

    /// <summary>First line of the message.</summary>
    public string Head => BookmarkParameterResolver.Head(Message);

    public static BookmarkModelIssue Of(BookmarkBasicIssue issue)
    {
        ArgumentNullException.ThrowIfNull(issue);
        // Copies Radius, Tab and Group so the basic issue keeps its structured payload and
        // explicit placement.
        return new BookmarkModelIssue(issue.Code, issue.Level, issue.Message, issue.Field) { Radius = issue.Radius, Tab = issue.Tab, Group = issue.Group };
    }
}
