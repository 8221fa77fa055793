namespace Brinelor.Desktop.Content.DesignTemplates;

/// <summary>
/// Card-only render reference for future typed-dimension template families. It
/// lets a card share another template's outline thumbnail without driving any
/// modeling engine.
/// </summary>
/// <param name="Id">Identifier of the other template whose render should be reused.</param>
public sealed record DesignTemplateCoverReference(string Id);

/// <summary>
/// One browsable template series. Live templates name a <c>TemplateId</c> that
/// the shell opens; fictitious series carry a category and draw a preview image
/// instead, so a preview image is the marker of a non-interactive card. Pinyin
/// spellings of the name and common casing variants live in
/// <c>Aliases</c> so the search box matches how designers actually type.
/// </summary>
/// <param name="Key">Stable key used by Fluent list content.</param>
/// <param name="Code">Short alphanumeric series code (e.g. BJ001, NA05).</param>
/// <param name="Group">Top-level product group the card belongs to.</param>
/// <param name="Category">Chinese second-level category name.</param>
/// <param name="Name">Chinese card name.</param>
/// <param name="Summary">One-line description shown on the card.</param>
/// <param name="TemplateId">Template the card opens when live.</param>
/// <param name="CoverTemplateId">Optional outline-only cover layout.</param>
/// <param name="Aliases">Pinyin and alternate spellings used only for search.</param>
public sealed record DesignSeriesEntry(
    string Key,
    string Code,
    DesignSeriesGroup Group,
    string Category,
    string Name,
    string Summary,
    string? TemplateId = null,
    string? CoverTemplateId = null,
    IReadOnlyList<string>? Aliases = null)
{
    /// <summary>
    /// Template whose cached outline thumbnail renders this card. Live cards
    /// render their own template; non-interactive cards may borrow the nearest
    /// matching outline-only live template.
    /// </summary>
    public string CoverId
        => CoverTemplateId ?? TemplateId ?? "series." + Key.ToLowerInvariant();

    /// <summary>Identifier of this card's primary group.</summary>
    public string GroupId => DesignSeriesCatalog.GroupId(Group);

    /// <summary>Identifier of this card's category.</summary>
    public string CategoryId => DesignSeriesCatalog.CategoryId(Category);

    /// <summary>True for cards the registry can open.</summary>
    public bool IsOpen
        => TemplateId is not null && DesignSeriesCatalog.OpenTemplateIds.Contains(TemplateId);

    /// <summary>Deterministic automation identifier for this series card.</summary>
    public string AutomationId
        => "DesignSeriesCard_" + Key;

    /// <summary>
    /// Accent tone token name consumed by <c>SeriesPresentationExtensions</c>.
    /// Engineering and fixture groups carry a fixed tone; other cards pick a tone
    /// by category.
    /// </summary>
    public string Tone
    {
        get
        {
            // Group wins over category: Engineering and Fixture cards always get their fixed tone,
            // whatever their category. Any category not listed falls back to "amber".
            return Group switch
            {
                DesignSeriesGroup.Engineering => "blue",
                DesignSeriesGroup.Fixture => "indigo",
                _ => Category switch
                {
                    "文字标识" => "purple",
                    "收纳整理" => "green",
                    "支架理线" => "orange",
                    "厨房卫浴" => "teal",
                    "家居配件" => "indigo",
                    "花草园艺" => "green",
                    "装饰展示" => "pink",
                    _ => "amber"
                }
            };
        }
    }

    /// <summary>
    /// Haystack the grid searches: code, key, name, category, summary and all
    /// aliases joined into one space-separated string.
    /// </summary>
    public string SearchText
        => string.Join(' ',
            new[] { Code ?? string.Empty, Key, Name, Category, Summary }.Concat(Aliases ?? []));

    /// <summary>
    /// Template whose cached preview image may back this card.
    /// </summary>
    public string? PreviewTemplateId { get; init; }

    /// <summary>True when cached preview capability is enabled for this card.</summary>
    /// <param name="enabledPreviewTemplateIds">Template IDs with preview capability.</param>
    public bool IsPreviewEnabled(IReadOnlySet<string> enabledPreviewTemplateIds)
    {
        // The argument is checked before IsOpen is read, so a null set throws even for an open
        // card.
        ArgumentNullException.ThrowIfNull(enabledPreviewTemplateIds);

        // Only non-interactive cards can be preview-enabled. An open card returns false even when
        // its preview template is in the set, and a card without a PreviewTemplateId returns
        // false.
        return !IsOpen && PreviewTemplateId is { } templateId
            && enabledPreviewTemplateIds.Contains(templateId);
    }
}
