/*
 * Lists and resolves the built-in local design templates from four sources: each product family's
 * base definition, that family's named presets, the non-fixture entries of CookieCutterLibrary,
 * and the graphics of HandStampGraphicLibrary, each of which is turned into templates for five
 * families. ListTemplates assembles every summary in a fixed order, and ListTemplatesAsync awaits
 * the cookie-cutter library load before calling it. TryGetTemplate searches that list by id and
 * falls back to a direct lookup in the cookie-cutter library. LoadDefinitionAsync maps an id back
 * to a full definition through one switch that rebuilds the same records by the same id rules, so
 * id formats, tags and categories must be kept in step across all three methods. Only
 * DesignTemplateSource.Local yields results; other sources get an empty list, false or null.
 */
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.Content.DesignTemplates;

public sealed partial class BuiltInLocalTemplateProvider : IDesignTemplateProvider
{
    /// <summary>
    /// Builds a new list on every call, with nothing cached, so its cost grows with the preset
    /// tables and both libraries, and TryGetTemplate pays that cost on each lookup. It reads
    /// CookieCutterLibrary.Entries and HandStampGraphicLibrary.Entries as they stand and loads
    /// neither library, so calling it directly instead of through ListTemplatesAsync returns
    /// whatever those libraries hold at that moment. The result keeps the order written below, and
    /// lookups by id take the first match, so an earlier entry wins over a later one with the same
    /// id.
    /// </summary>
    public IReadOnlyList<DesignTemplateSummary> ListTemplates()
    {
        // The first 17 entries are the base definitions of the 17 families as summaries. Each
        // spread after them turns one family's preset table into copies of that base definition,
        // overriding id, name, description, categories, tags and accent. The id is a fixed family
        // prefix plus the preset key, so a shim-wedge preset keyed "a" becomes
        // "home-hardware.shim-wedge.a". LoadDefinitionAsync parses ids by these same prefixes, so
        // a prefix changed here must change there too. Names and descriptions get a "literal:"
        // prefix, and tags run family aliases, then preset aliases, then the key.
        List<DesignTemplateSummary> templates =
        [
            ShimWedgeTemplateDefinition.Definition.ToSummary(),
            PlantLabelTemplateDefinition.Definition.ToSummary(),
            PlanterTemplateDefinition.Definition.ToSummary(),
            PlantClipTemplateDefinition.Definition.ToSummary(),
            FlowerFrogTemplateDefinition.Definition.ToSummary(),
            PictureFrameTemplateDefinition.Definition.ToSummary(),
            HolidayPendantTemplateDefinition.Definition.ToSummary(),
            PatternCoasterTemplateDefinition.Definition.ToSummary(),
            PhotoPlaqueTemplateDefinition.Definition.ToSummary(),
            CookieCutterTemplateDefinition.Definition.ToSummary(),
            HandStampTemplateDefinition.Definition.ToSummary(),
            StencilTemplateDefinition.Definition.ToSummary(),
            EmbossToolTemplateDefinition.Definition.ToSummary(),
            NapkinRingTemplateDefinition.Definition.ToSummary(),
            BookmarkTemplateDefinition.Definition.ToSummary(),
            BearingHousingTemplateDefinition.Definition.ToSummary(),
            BushingTemplateDefinition.Definition.ToSummary(),
            ..ShimWedgePresets.Select(static entry => ShimWedgeTemplateDefinition.Definition with
            {
                Id = $"home-hardware.shim-wedge.{entry.Key}",
                DisplayNameKey = "literal:" + ShimWedgeTemplateDefinition.PresetName(entry.Preset),
                DescriptionKey = "literal:" + entry.Description,
                CategoryIds = ["home-hardware", "lifestyle"],
                Tags = [.. ShimWedgeAliases, .. ShimWedgeTemplateDefinition.PresetAliases(entry.Preset), entry.Key],
                AccentToken = "Pp.Brush.Brand.Surface",
            }),
            ..PlantLabelPresets.Select(static entry => PlantLabelTemplateDefinition.Definition with
            {
                Id = $"garden.plant-label.{entry.Key}",
                DisplayNameKey = "literal:" + PlantLabelTemplateDefinition.PresetName(entry.Preset),
                DescriptionKey = "literal:" + entry.Description,
                CategoryIds = ["garden", "lifestyle"],
                Tags = [.. PlantLabelAliases, .. PlantLabelTemplateDefinition.PresetAliases(entry.Preset), entry.Key],
                AccentToken = "Pp.Brush.Brand.Surface",
            }),
            ..PlanterPresets.Select(static entry => PlanterTemplateDefinition.Definition with
            {
                Id = $"garden.planter.{entry.Key}",
                DisplayNameKey = "literal:" + PlanterTemplateDefinition.PresetName(entry.Preset),
                DescriptionKey = "literal:" + entry.Description,
                CategoryIds = ["garden", "lifestyle"],
                Tags = [.. PlanterAliases, .. PlanterTemplateDefinition.PresetAliases(entry.Preset), entry.Key],
                AccentToken = "Pp.Brush.Brand.Surface",
            }),
            ..PlantClipPresets.Select(static entry => PlantClipTemplateDefinition.Definition with
            {
                Id = $"garden.plant-clip.{entry.Key}",
                DisplayNameKey = "literal:" + PlantClipTemplateDefinition.PresetName(entry.Preset),
                DescriptionKey = "literal:" + entry.Description,
                CategoryIds = ["garden", "lifestyle"],
                Tags = [.. PlantClipAliases, .. PlantClipTemplateDefinition.PresetAliases(entry.Preset), entry.Key],
                AccentToken = "Pp.Brush.Brand.Surface",
            }),
            ..FlowerFrogPresets.Select(static entry => FlowerFrogTemplateDefinition.Definition with
            {
                Id = $"garden.flower-frog.{entry.Key}",
                DisplayNameKey = "literal:" + FlowerFrogTemplateDefinition.PresetName(entry.Preset),
                DescriptionKey = "literal:" + entry.Description,
                CategoryIds = ["garden", "lifestyle"],
                Tags = [.. FlowerFrogAliases, .. FlowerFrogTemplateDefinition.PresetAliases(entry.Preset), entry.Key],
                AccentToken = "Pp.Brush.Brand.Surface",
            }),
            ..PictureFramePresets.Select(static entry => PictureFrameTemplateDefinition.Definition with
            {
                Id = $"decor.picture-frame.{entry.Key}",
                DisplayNameKey = "literal:" + PictureFrameTemplateDefinition.PresetName(entry.Preset),
                DescriptionKey = "literal:" + entry.Description,
                CategoryIds = ["decor", "lifestyle"],
                Tags = [.. PictureFrameAliases, .. PictureFrameTemplateDefinition.PresetAliases(entry.Preset), entry.Key],
                AccentToken = "Pp.Brush.Brand.Surface",
            }),
            ..HolidayPendantPresets.Select(static entry => HolidayPendantTemplateDefinition.Definition with
            {
                Id = $"decor.holiday-pendant.{entry.Key}",
                DisplayNameKey = "literal:" + HolidayPendantTemplateDefinition.PresetName(entry.Preset),
                DescriptionKey = "literal:" + entry.Description,
                CategoryIds = ["decor", "lifestyle"],
                Tags = [.. HolidayPendantAliases, .. HolidayPendantTemplateDefinition.PresetAliases(entry.Preset), entry.Key],
                AccentToken = "Pp.Brush.Brand.Surface",
            }),
            ..PatternCoasterPresets.Select(static entry => PatternCoasterTemplateDefinition.Definition with
            {
                Id = $"decor.pattern-coaster.{entry.Key}",
                DisplayNameKey = "literal:" + PatternCoasterTemplateDefinition.PresetName(entry.Preset),
                DescriptionKey = "literal:" + entry.Description,
                CategoryIds = ["decor", "lifestyle"],
                Tags = [.. PatternCoasterAliases, .. PatternCoasterTemplateDefinition.PresetAliases(entry.Preset), entry.Key],
                AccentToken = "Pp.Brush.Brand.Surface",
            }),
            ..PhotoPlaquePresets.Select(static entry => PhotoPlaqueTemplateDefinition.Definition with
            {
                Id = $"decor.photo-plaque.{entry.Key}",
                DisplayNameKey = "literal:" + PhotoPlaqueTemplateDefinition.PresetName(entry.Preset),
                DescriptionKey = "literal:" + entry.Description,
                CategoryIds = ["decor", "lifestyle"],
                Tags = [.. PhotoPlaqueAliases, .. PhotoPlaqueTemplateDefinition.PresetAliases(entry.Preset), entry.Key],
                AccentToken = "Pp.Brush.Brand.Surface",
            }),
            ..CookieCutterPresets.Select(static entry => CookieCutterTemplateDefinition.Definition with
            {
                Id = $"craft.cookie-cutter-stamp.{entry.Key}",
                DisplayNameKey = "literal:" + CookieCutterTemplateDefinition.PresetName(entry.Preset),
                DescriptionKey = "literal:" + entry.Description,
                CategoryIds = ["craft-molds", "lifestyle"],
                Tags = [.. CookieCutterAliases, .. CookieCutterTemplateDefinition.PresetAliases(entry.Preset), entry.Key],
                AccentToken = "Pp.Brush.Brand.Surface",
            }),
            ..HandStampPresets.Select(static entry => HandStampTemplateDefinition.Definition with
            {
                Id = $"craft.hand-stamp.{entry.Key}",
                DisplayNameKey = "literal:" + HandStampTemplateDefinition.PresetName(entry.Preset),
                DescriptionKey = "literal:" + entry.Description,
                CategoryIds = ["craft-molds", "lifestyle"],
                Tags = [.. HandStampAliases, .. HandStampTemplateDefinition.PresetAliases(entry.Preset), entry.Key],
                AccentToken = "Pp.Brush.Brand.Surface",
            }),
            ..StencilPresets.Select(static entry => StencilTemplateDefinition.Definition with
            {
                Id = $"craft.stencil.{entry.Key}",
                DisplayNameKey = "literal:" + StencilTemplateDefinition.PresetName(entry.Preset),
                DescriptionKey = "literal:" + entry.Description,
                CategoryIds = ["craft-molds", "lifestyle"],
                Tags = [.. StencilAliases, .. StencilTemplateDefinition.PresetAliases(entry.Preset), entry.Key],
                AccentToken = "Pp.Brush.Brand.Surface",
            }),
            ..EmbossToolPresets.Select(static entry => EmbossToolTemplateDefinition.Definition with
            {
                Id = $"craft.emboss-tool.{entry.Key}",
                DisplayNameKey = "literal:" + EmbossToolTemplateDefinition.PresetName(entry.Preset),
                DescriptionKey = "literal:" + entry.Description,
                CategoryIds = ["craft-molds", "lifestyle"],
                Tags = [.. EmbossToolAliases, .. EmbossToolTemplateDefinition.PresetAliases(entry.Preset), entry.Key],
                AccentToken = "Pp.Brush.Brand.Surface",
            }),
            ..NapkinRingPresets.Select(static entry => NapkinRingTemplateDefinition.Definition with
            {
                Id = $"kitchen-bath.napkin-ring.{entry.Key}",
                DisplayNameKey = "literal:" + NapkinRingTemplateDefinition.PresetName(entry.Preset),
                DescriptionKey = "literal:" + entry.Description,
                CategoryIds = ["kitchen-bath", "lifestyle"],
                Tags = [.. NapkinRingAliases, .. NapkinRingTemplateDefinition.PresetAliases(entry.Preset), entry.Key],
                AccentToken = "Pp.Brush.Brand.Surface",
            }),
            ..BookmarkPresets.Select(static entry => BookmarkTemplateDefinition.Definition with
            {
                Id = $"decor.bookmark.{entry.Key}",
                DisplayNameKey = "literal:" + BookmarkTemplateDefinition.PresetName(entry.Preset),
                DescriptionKey = "literal:" + entry.Description,
                CategoryIds = ["decor", "lifestyle"],
                Tags = [.. BookmarkAliases, .. BookmarkTemplateDefinition.PresetAliases(entry.Preset), entry.Key],
                AccentToken = "Pp.Brush.Brand.Surface",
            }),
            ..BearingHousingPresets.Select(static entry => BearingHousingTemplateDefinition.Definition with
            {
                Id = $"engineering-parts.bearing-housing.{entry.Key}",
                DisplayNameKey = "literal:" + BearingHousingTemplateDefinition.PresetName(entry.Preset),
                DescriptionKey = "literal:" + entry.Description,
                CategoryIds = [.. BearingHousingTemplateDefinition.CategoryIds],
                Tags =
                [
                    .. BearingHousingAliases,
                    .. BearingHousingTemplateDefinition.PresetAlias(entry.Preset).Split(' ', StringSplitOptions.RemoveEmptyEntries),
                    entry.Key,
                ],
                AccentToken = "Pp.Brush.Brand.Surface",
            }),
            ..BushingPresets.Select(static entry => BushingTemplateDefinition.Definition with
            {
                Id = $"engineering-parts.bushing.{entry.Key}",
                DisplayNameKey = "literal:" + BushingTemplateDefinition.PresetName(entry.Preset),
                DescriptionKey = "literal:" + entry.Description,
                CategoryIds = [.. BushingTemplateDefinition.CategoryIds],
                Tags =
                [
                    .. BushingAliases,
                    .. BushingTemplateDefinition.PresetAlias(entry.Preset).Split(' ', StringSplitOptions.RemoveEmptyEntries),
                    entry.Key,
                ],
                AccentToken = "Pp.Brush.Brand.Surface",
            }),
        ];
        // Adds one summary per CookieCutterLibrary entry whose IsFixture is false, so fixture
        // entries never appear in the list. Each id joins CookieCutterLibraryTemplatePrefix and
        // the entry key, and TryGetTemplate and LoadDefinitionAsync rebuild that same string to
        // find the entry. SportsSeasonalCuratedCategory comes first in the categories, followed by
        // the cookie-cutter definition's first category; indexing [0] throws if that definition
        // has no categories. TileTitle fills both name and description with no "literal:" prefix.
        // Tags run cookie-cutter aliases, supplier slug, product name, craft-mode aliases, search
        // terms, then the key, and the cover is CookieCutterLibraryCoverPrefix plus the key.
        templates.AddRange(CookieCutterLibrary.Entries
            .Where(static e => !e.IsFixture)
            .Select(e => CookieCutterTemplateDefinition.Definition with
            {
                Id = $"{CookieCutterLibraryTemplatePrefix}{e.Key}",
                DisplayNameKey = e.TileTitle,
                DescriptionKey = e.TileTitle,
                CategoryIds = [SportsSeasonalCuratedCategory.CategoryId, CookieCutterTemplateDefinition.Definition.CategoryIds[0]],
                Tags = CookieCutterAliases
                    .Concat([e.SupplierSlug, e.ProductName])
                    .Concat(e.CraftModeAliases)
                    .Concat(e.SearchTerms)
                    .Append(e.Key)
                    .ToArray(),
                AccentToken = "Pp.Brush.Brand.Surface",
                CoverReference = new DesignTemplateCoverReference(CookieCutterLibraryCoverPrefix + e.Key),
            }));
        // Each HandStampGraphicLibrary entry is expanded here and in the next four blocks, once
        // each for hand stamp, stencil, emboss tool, napkin ring and bookmark, so N graphics add
        // 5N summaries, each family with its own id and cover prefix. No IsFixture filter is
        // applied to these entries. EnsureLibraryLoadedAsync awaits only CookieCutterLibrary, so
        // these blocks see whatever this library already holds. This block files the graphic under
        // WhatsOnTrendingCuratedCategory ahead of the hand-stamp definition's first category, with
        // tags starting from HandStampAliases.
        templates.AddRange(HandStampGraphicLibrary.Entries.Select(g => HandStampTemplateDefinition.Definition with
        {
            Id = $"{HandStampGraphicTemplatePrefix}{g.Key}",
            DisplayNameKey = g.TileTitle,
            DescriptionKey = g.TileTitle,
            CategoryIds = [WhatsOnTrendingCuratedCategory.CategoryId, HandStampTemplateDefinition.Definition.CategoryIds[0]],
            Tags = HandStampAliases
                .Concat([g.SupplierSlug, g.ProductName])
                .Concat(g.CraftModeAliases)
                .Concat(g.SearchTerms)
                .Append(g.Key)
                .ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
            CoverReference = new DesignTemplateCoverReference(HandStampGraphicCoverPrefix + g.Key),
        }));
        // Adds the same graphics again as stencil templates. The id and cover use the stencil
        // graphic prefixes, the tags start from StencilAliases, and the second category is the
        // stencil definition's first one. For a graphic keyed "g", the ids in these five blocks
        // differ only by their prefix, so each prefix must stay distinct from the others for
        // LoadDefinitionAsync to route an id to the right family definition.
        templates.AddRange(HandStampGraphicLibrary.Entries.Select(g => StencilTemplateDefinition.Definition with
        {
            Id = $"{StencilGraphicTemplatePrefix}{g.Key}",
            DisplayNameKey = g.TileTitle,
            DescriptionKey = g.TileTitle,
            CategoryIds = [WhatsOnTrendingCuratedCategory.CategoryId, StencilTemplateDefinition.Definition.CategoryIds[0]],
            Tags = StencilAliases
                .Concat([g.SupplierSlug, g.ProductName])
                .Concat(g.CraftModeAliases)
                .Concat(g.SearchTerms)
                .Append(g.Key)
                .ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
            CoverReference = new DesignTemplateCoverReference(StencilGraphicCoverPrefix + g.Key),
        }));
        // Adds emboss-tool copies of each graphic, built the same way with the emboss-tool id and
        // cover prefixes, EmbossToolAliases as the leading tags, and the emboss-tool definition's
        // first category behind WhatsOnTrendingCuratedCategory.
        templates.AddRange(HandStampGraphicLibrary.Entries.Select(g => EmbossToolTemplateDefinition.Definition with
        {
            Id = $"{EmbossToolGraphicTemplatePrefix}{g.Key}",
            DisplayNameKey = g.TileTitle,
            DescriptionKey = g.TileTitle,
            CategoryIds = [WhatsOnTrendingCuratedCategory.CategoryId, EmbossToolTemplateDefinition.Definition.CategoryIds[0]],
            Tags = EmbossToolAliases
                .Concat([g.SupplierSlug, g.ProductName])
                .Concat(g.CraftModeAliases)
                .Concat(g.SearchTerms)
                .Append(g.Key)
                .ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
            CoverReference = new DesignTemplateCoverReference(EmbossToolGraphicCoverPrefix + g.Key),
        }));
        // Adds napkin-ring copies of each graphic with the napkin-ring prefixes and aliases. The
        // tag order matches the other graphic blocks: family aliases, then supplier slug and
        // product name, then craft-mode aliases and search terms, then the key last.
        templates.AddRange(HandStampGraphicLibrary.Entries.Select(g => NapkinRingTemplateDefinition.Definition with
        {
            Id = $"{NapkinRingGraphicTemplatePrefix}{g.Key}",
            DisplayNameKey = g.TileTitle,
            DescriptionKey = g.TileTitle,
            CategoryIds = [WhatsOnTrendingCuratedCategory.CategoryId, NapkinRingTemplateDefinition.Definition.CategoryIds[0]],
            Tags = NapkinRingAliases
                .Concat([g.SupplierSlug, g.ProductName])
                .Concat(g.CraftModeAliases)
                .Concat(g.SearchTerms)
                .Append(g.Key)
                .ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
            CoverReference = new DesignTemplateCoverReference(NapkinRingGraphicCoverPrefix + g.Key),
        }));
        // Adds bookmark copies of each graphic. Unlike the other four graphic blocks, the
        // categories are a copy of the bookmark definition's full CategoryIds with no
        // WhatsOnTrendingCuratedCategory entry in front, so bookmark graphics are listed only
        // under the bookmark definition's own categories. LoadDefinitionAsync builds its bookmark
        // graphic definitions the same way.
        templates.AddRange(HandStampGraphicLibrary.Entries.Select(g => BookmarkTemplateDefinition.Definition with
        {
            Id = $"{BookmarkGraphicTemplatePrefix}{g.Key}",
            DisplayNameKey = g.TileTitle,
            DescriptionKey = g.TileTitle,
            CategoryIds = BookmarkTemplateDefinition.Definition.CategoryIds.ToArray(),
            Tags = BookmarkAliases
                .Concat([g.SupplierSlug, g.ProductName])
                .Concat(g.CraftModeAliases)
                .Concat(g.SearchTerms)
                .Append(g.Key)
                .ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
            CoverReference = new DesignTemplateCoverReference(BookmarkGraphicCoverPrefix + g.Key),
        }));
        // The caller receives the list itself as IReadOnlyList, so the order built above is the
        // order that TryGetTemplate searches and that callers see.
        return templates;
    }

    /// <summary>
    /// This is the only loading step the provider performs before listing. It delegates to
    /// CookieCutterLibrary and does not load HandStampGraphicLibrary.
    /// </summary>
    private static Task EnsureLibraryLoadedAsync(CancellationToken cancellationToken) =>
        CookieCutterLibrary.EnsureLoadedAsync(cancellationToken);

    /// <summary>
    /// Listing entry point for callers that can await. For Local it first makes sure the
    /// cookie-cutter library is loaded so that ListTemplates sees its curated entries, then builds
    /// the list synchronously.
    /// </summary>
    public async Task<IReadOnlyList<DesignTemplateSummary>> ListTemplatesAsync(
        DesignTemplateSource source,
        CancellationToken cancellationToken = default)
    {
        // Other sources end here, before any library load is started.
        if (source != DesignTemplateSource.Local)
        {
            // Non-local sources get an empty list, not null.
            return [];
        }

        // The cancellation token is passed only to the load. If the load throws or is cancelled,
        // the exception reaches the caller and no list is built. ConfigureAwait(false) lets the
        // rest of the method continue without returning to the caller's context.
        await EnsureLibraryLoadedAsync(cancellationToken).ConfigureAwait(false);
        // Building the list is synchronous and does not observe the token.
        return ListTemplates();
    }

    /// <summary>
    /// Resolves a summary by exact, case-sensitive id: first by scanning the full list, then, for
    /// cookie-cutter library ids, by looking in the library directly. It returns false with
    /// template null for non-local sources, for unknown ids, for library ids whose entry is a
    /// fixture or absent, and for library ids while the library is not initialized.
    /// </summary>
    public bool TryGetTemplate(string id, DesignTemplateSource source, out DesignTemplateSummary? template)
    {
        // For Local the whole list is rebuilt, and the first summary whose Id equals id under
        // ordinal string equality wins, so "Garden.planter.a" does not match "garden.planter.a".
        // For any other source template is set to null, so the out value is defined on every false
        // path below.
        template = source == DesignTemplateSource.Local ? ListTemplates().FirstOrDefault(entry => entry.Id == id) : null;
        // A hit from the list ends the search, and the library fallback is not consulted.
        if (template is not null)
        {
            // template already holds the matched summary.
            return true;
        }

        // The fallback runs only when the source is Local, id begins with
        // CookieCutterLibraryTemplatePrefix under ordinal comparison, and CookieCutterLibrary
        // reports itself initialized. Entries is therefore read below only after IsInitialized is
        // true. The conditions short-circuit from left to right, so a non-local call returns false
        // without calling StartsWith on id.
        if (source != DesignTemplateSource.Local
            || !id.StartsWith(CookieCutterLibraryTemplatePrefix, StringComparison.Ordinal)
            || !CookieCutterLibrary.IsInitialized)
        {
            // template is still null from the assignment above.
            return false;
        }

        // Each non-fixture entry's id is rebuilt as prefix plus key, the same string ListTemplates
        // gives it, and compared to id. A fixture entry with a matching key is skipped, so its id
        // never resolves here.
        CookieCutterLibraryEntry? entry = CookieCutterLibrary.Entries.FirstOrDefault(e => !e.IsFixture && $"{CookieCutterLibraryTemplatePrefix}{e.Key}" == id);
        // No non-fixture entry produced this id.
        if (entry is null)
        {
            // template is still null here.
            return false;
        }

        // Rebuilds the summary with the same fields as the cookie-cutter library block in
        // ListTemplates, then converts it with ToSummary. Any change to how curated cookie-cutter
        // entries are shaped has to be made here, in ListTemplates and in LoadDefinitionAsync, so
        // the listed, looked-up and loaded forms stay the same.
        template = (CookieCutterTemplateDefinition.Definition with
        {
            Id = $"{CookieCutterLibraryTemplatePrefix}{entry.Key}",
            DisplayNameKey = entry.TileTitle,
            DescriptionKey = entry.TileTitle,
            CategoryIds = [SportsSeasonalCuratedCategory.CategoryId, CookieCutterTemplateDefinition.Definition.CategoryIds[0]],
            Tags = CookieCutterAliases
                .Concat([entry.SupplierSlug, entry.ProductName])
                .Concat(entry.CraftModeAliases)
                .Concat(entry.SearchTerms)
                .Append(entry.Key)
                .ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
            CoverReference = new DesignTemplateCoverReference(CookieCutterLibraryCoverPrefix + entry.Key),
        }).ToSummary();
        // Reached only with a non-null template built from the matching library entry.
        return true;
    }

    /// <summary>
    /// Maps an id to its full parametric definition, or to null. The work is synchronous, the
    /// result is wrapped in a completed task, and the cancellation token is not consulted. Unlike
    /// ListTemplatesAsync it loads no library, so curated and graphic ids resolve only once their
    /// library reports itself initialized.
    /// </summary>
    public Task<ParametricTemplateDefinition?> LoadDefinitionAsync(string id, DesignTemplateSource source, CancellationToken cancellationToken = default)
    {
        // Other sources are not searched.
        if (source != DesignTemplateSource.Local)
        {
            // Non-local sources get a completed task holding null.
            return Task.FromResult<ParametricTemplateDefinition?>(null);
        }

        // Arms are tried from top to bottom. A "runtime.<family>" id returns the base definition
        // unchanged. A preset arm's guard tests only the prefix, so a missing key yields null
        // without trying later arms: "garden.planter.zz" with no preset "zz" gives null. Library
        // arms put the prefix test, IsInitialized and the entry lookup all in the guard, so a miss
        // or an unloaded library falls through to the arms below and finally to null. Because the
        // curated cookie-cutter arm comes before the craft.cookie-cutter-stamp. arms, an id that
        // matches both prefixes is tried against the library first.
        ParametricTemplateDefinition? definition = id switch
        {
            "runtime.shim-wedge" => ShimWedgeTemplateDefinition.Definition,
            _ when id.StartsWith("home-hardware.shim-wedge.", StringComparison.Ordinal) => ShimWedgePresets
                .FirstOrDefault(entry => $"home-hardware.shim-wedge.{entry.Key}" == id) is { } shimEntry
                ? ShimWedgeTemplateDefinition.Definition with
                {
                    Id = $"home-hardware.shim-wedge.{shimEntry.Key}",
                    DisplayNameKey = "literal:" + ShimWedgeTemplateDefinition.PresetName(shimEntry.Preset),
                    DescriptionKey = "literal:" + shimEntry.Description,
                    CategoryIds = ["home-hardware", "lifestyle"],
                    Tags = ShimWedgeAliases.Concat(ShimWedgeTemplateDefinition.PresetAliases(shimEntry.Preset)).Append(shimEntry.Key).ToArray(),
                    AccentToken = "Pp.Brush.Brand.Surface",
                }
                : null,
            "runtime.plant-label" => PlantLabelTemplateDefinition.Definition,
            _ when id.StartsWith("garden.plant-label.", StringComparison.Ordinal) => PlantLabelPresets
                .FirstOrDefault(entry => $"garden.plant-label.{entry.Key}" == id) is { } plantEntry
                ? PlantLabelTemplateDefinition.Definition with
                {
                    Id = $"garden.plant-label.{plantEntry.Key}",
                    DisplayNameKey = "literal:" + PlantLabelTemplateDefinition.PresetName(plantEntry.Preset),
                    DescriptionKey = "literal:" + plantEntry.Description,
                    CategoryIds = ["garden", "lifestyle"],
                    Tags = PlantLabelAliases.Concat(PlantLabelTemplateDefinition.PresetAliases(plantEntry.Preset)).Append(plantEntry.Key).ToArray(),
                    AccentToken = "Pp.Brush.Brand.Surface",
                }
                : null,
            "runtime.planter" => PlanterTemplateDefinition.Definition,
            _ when id.StartsWith("garden.planter.", StringComparison.Ordinal) => PlanterPresets
                .FirstOrDefault(entry => $"garden.planter.{entry.Key}" == id) is { } planterEntry
                ? PlanterTemplateDefinition.Definition with
                {
                    Id = $"garden.planter.{planterEntry.Key}",
                    DisplayNameKey = "literal:" + PlanterTemplateDefinition.PresetName(planterEntry.Preset),
                    DescriptionKey = "literal:" + planterEntry.Description,
                    CategoryIds = ["garden", "lifestyle"],
                    Tags = PlanterAliases.Concat(PlanterTemplateDefinition.PresetAliases(planterEntry.Preset)).Append(planterEntry.Key).ToArray(),
                    AccentToken = "Pp.Brush.Brand.Surface",
                }
                : null,
            "runtime.plant-clip" => PlantClipTemplateDefinition.Definition,
            _ when id.StartsWith("garden.plant-clip.", StringComparison.Ordinal) => PlantClipPresets
                .FirstOrDefault(entry => $"garden.plant-clip.{entry.Key}" == id) is { } plantClipEntry
                ? PlantClipTemplateDefinition.Definition with
                {
                    Id = $"garden.plant-clip.{plantClipEntry.Key}",
                    DisplayNameKey = "literal:" + PlantClipTemplateDefinition.PresetName(plantClipEntry.Preset),
                    DescriptionKey = "literal:" + plantClipEntry.Description,
                    CategoryIds = ["garden", "lifestyle"],
                    Tags = PlantClipAliases.Concat(PlantClipTemplateDefinition.PresetAliases(plantClipEntry.Preset)).Append(plantClipEntry.Key).ToArray(),
                    AccentToken = "Pp.Brush.Brand.Surface",
                }
                : null,
            "runtime.flower-frog" => FlowerFrogTemplateDefinition.Definition,
            _ when id.StartsWith("garden.flower-frog.", StringComparison.Ordinal) => FlowerFrogPresets
                .FirstOrDefault(entry => $"garden.flower-frog.{entry.Key}" == id) is { } flowerFrogEntry
                ? FlowerFrogTemplateDefinition.Definition with
                {
                    Id = $"garden.flower-frog.{flowerFrogEntry.Key}",
                    DisplayNameKey = "literal:" + FlowerFrogTemplateDefinition.PresetName(flowerFrogEntry.Preset),
                    DescriptionKey = "literal:" + flowerFrogEntry.Description,
                    CategoryIds = ["garden", "lifestyle"],
                    Tags = FlowerFrogAliases.Concat(FlowerFrogTemplateDefinition.PresetAliases(flowerFrogEntry.Preset)).Append(flowerFrogEntry.Key).ToArray(),
                    AccentToken = "Pp.Brush.Brand.Surface",
                }
                : null,
            "runtime.picture-frame" => PictureFrameTemplateDefinition.Definition,
            _ when id.StartsWith("decor.picture-frame.", StringComparison.Ordinal) => PictureFramePresets
                .FirstOrDefault(entry => $"decor.picture-frame.{entry.Key}" == id) is { } pictureFrameEntry
                ? PictureFrameTemplateDefinition.Definition with
                {
                    Id = $"decor.picture-frame.{pictureFrameEntry.Key}",
                    DisplayNameKey = "literal:" + PictureFrameTemplateDefinition.PresetName(pictureFrameEntry.Preset),
                    DescriptionKey = "literal:" + pictureFrameEntry.Description,
                    CategoryIds = ["decor", "lifestyle"],
                    Tags = PictureFrameAliases.Concat(PictureFrameTemplateDefinition.PresetAliases(pictureFrameEntry.Preset)).Append(pictureFrameEntry.Key).ToArray(),
                    AccentToken = "Pp.Brush.Brand.Surface",
                }
                : null,
            "runtime.holiday-pendant" => HolidayPendantTemplateDefinition.Definition,
            _ when id.StartsWith("decor.holiday-pendant.", StringComparison.Ordinal) => HolidayPendantPresets
                .FirstOrDefault(entry => $"decor.holiday-pendant.{entry.Key}" == id) is { } holidayPendantEntry
                ? HolidayPendantTemplateDefinition.Definition with
                {
                    Id = $"decor.holiday-pendant.{holidayPendantEntry.Key}",
                    DisplayNameKey = "literal:" + HolidayPendantTemplateDefinition.PresetName(holidayPendantEntry.Preset),
                    DescriptionKey = "literal:" + holidayPendantEntry.Description,
                    CategoryIds = ["decor", "lifestyle"],
                    Tags = HolidayPendantAliases.Concat(HolidayPendantTemplateDefinition.PresetAliases(holidayPendantEntry.Preset)).Append(holidayPendantEntry.Key).ToArray(),
                    AccentToken = "Pp.Brush.Brand.Surface",
                }
                : null,
            "runtime.pattern-coaster" => PatternCoasterTemplateDefinition.Definition,
            _ when id.StartsWith("decor.pattern-coaster.", StringComparison.Ordinal) => PatternCoasterPresets
                .FirstOrDefault(entry => $"decor.pattern-coaster.{entry.Key}" == id) is { } patternCoasterEntry
                ? PatternCoasterTemplateDefinition.Definition with
                {
                    Id = $"decor.pattern-coaster.{patternCoasterEntry.Key}",
                    DisplayNameKey = "literal:" + PatternCoasterTemplateDefinition.PresetName(patternCoasterEntry.Preset),
                    DescriptionKey = "literal:" + patternCoasterEntry.Description,
                    CategoryIds = ["decor", "lifestyle"],
                    Tags = PatternCoasterAliases.Concat(PatternCoasterTemplateDefinition.PresetAliases(patternCoasterEntry.Preset)).Append(patternCoasterEntry.Key).ToArray(),
                    AccentToken = "Pp.Brush.Brand.Surface",
                }
                : null,
            "runtime.photo-plaque" => PhotoPlaqueTemplateDefinition.Definition,
            _ when id.StartsWith("decor.photo-plaque.", StringComparison.Ordinal) => PhotoPlaquePresets
                .FirstOrDefault(entry => $"decor.photo-plaque.{entry.Key}" == id) is { } photoPlaqueEntry
                ? PhotoPlaqueTemplateDefinition.Definition with
                {
                    Id = $"decor.photo-plaque.{photoPlaqueEntry.Key}",
                    DisplayNameKey = "literal:" + PhotoPlaqueTemplateDefinition.PresetName(photoPlaqueEntry.Preset),
                    DescriptionKey = "literal:" + photoPlaqueEntry.Description,
                    CategoryIds = ["decor", "lifestyle"],
                    Tags = PhotoPlaqueAliases.Concat(PhotoPlaqueTemplateDefinition.PresetAliases(photoPlaqueEntry.Preset)).Append(photoPlaqueEntry.Key).ToArray(),
                    AccentToken = "Pp.Brush.Brand.Surface",
                }
                : null,
            _ when id.StartsWith(CookieCutterLibraryTemplatePrefix, StringComparison.Ordinal)
                && CookieCutterLibrary.IsInitialized
                && CookieCutterLibrary.Entries.FirstOrDefault(e => !e.IsFixture && $"{CookieCutterLibraryTemplatePrefix}{e.Key}" == id) is { } curatedEntry
                => CookieCutterTemplateDefinition.Definition with
                {
                    Id = $"{CookieCutterLibraryTemplatePrefix}{curatedEntry.Key}",
                    DisplayNameKey = curatedEntry.TileTitle,
                    DescriptionKey = curatedEntry.TileTitle,
                    CategoryIds = [SportsSeasonalCuratedCategory.CategoryId, CookieCutterTemplateDefinition.Definition.CategoryIds[0]],
                    Tags = CookieCutterAliases
                        .Concat([curatedEntry.SupplierSlug, curatedEntry.ProductName])
                        .Concat(curatedEntry.CraftModeAliases)
                        .Concat(curatedEntry.SearchTerms)
                        .Append(curatedEntry.Key)
                        .ToArray(),
                    AccentToken = "Pp.Brush.Brand.Surface",
                    CoverReference = new DesignTemplateCoverReference(CookieCutterLibraryCoverPrefix + curatedEntry.Key),
                },
            "runtime.cookie-cutter-stamp" => CookieCutterTemplateDefinition.Definition,
            _ when id.StartsWith("craft.cookie-cutter-stamp.", StringComparison.Ordinal) => CookieCutterPresets
                .FirstOrDefault(entry => $"craft.cookie-cutter-stamp.{entry.Key}" == id) is { } cookieEntry
                ? CookieCutterTemplateDefinition.Definition with
                {
                    Id = $"craft.cookie-cutter-stamp.{cookieEntry.Key}",
                    DisplayNameKey = "literal:" + CookieCutterTemplateDefinition.PresetName(cookieEntry.Preset),
                    DescriptionKey = "literal:" + cookieEntry.Description,
                    CategoryIds = ["craft-molds", "lifestyle"],
                    Tags = CookieCutterAliases.Concat(CookieCutterTemplateDefinition.PresetAliases(cookieEntry.Preset)).Append(cookieEntry.Key).ToArray(),
                    AccentToken = "Pp.Brush.Brand.Surface",
                }
                : null,
            "runtime.hand-stamp" => HandStampTemplateDefinition.Definition,
            _ when id.StartsWith("craft.hand-stamp.", StringComparison.Ordinal) => HandStampPresets
                .FirstOrDefault(entry => $"craft.hand-stamp.{entry.Key}" == id) is { } handEntry
                ? HandStampTemplateDefinition.Definition with
                {
                    Id = $"craft.hand-stamp.{handEntry.Key}",
                    DisplayNameKey = "literal:" + HandStampTemplateDefinition.PresetName(handEntry.Preset),
                    DescriptionKey = "literal:" + handEntry.Description,
                    CategoryIds = ["craft-molds", "lifestyle"],
                    Tags = HandStampAliases.Concat(HandStampTemplateDefinition.PresetAliases(handEntry.Preset)).Append(handEntry.Key).ToArray(),
                    AccentToken = "Pp.Brush.Brand.Surface",
                }
                : null,
            "runtime.stencil" => StencilTemplateDefinition.Definition,
            _ when id.StartsWith("craft.stencil.", StringComparison.Ordinal) => StencilPresets
                .FirstOrDefault(entry => $"craft.stencil.{entry.Key}" == id) is { } stencilEntry
                ? StencilTemplateDefinition.Definition with
                {
                    Id = $"craft.stencil.{stencilEntry.Key}",
                    DisplayNameKey = "literal:" + StencilTemplateDefinition.PresetName(stencilEntry.Preset),
                    DescriptionKey = "literal:" + stencilEntry.Description,
                    CategoryIds = ["craft-molds", "lifestyle"],
                    Tags = StencilAliases.Concat(StencilTemplateDefinition.PresetAliases(stencilEntry.Preset)).Append(stencilEntry.Key).ToArray(),
                    AccentToken = "Pp.Brush.Brand.Surface",
                }
                : null,
            "runtime.emboss-tool" => EmbossToolTemplateDefinition.Definition,
            _ when id.StartsWith("craft.emboss-tool.", StringComparison.Ordinal) => EmbossToolPresets
                .FirstOrDefault(entry => $"craft.emboss-tool.{entry.Key}" == id) is { } embossEntry
                ? EmbossToolTemplateDefinition.Definition with
                {
                    Id = $"craft.emboss-tool.{embossEntry.Key}",
                    DisplayNameKey = "literal:" + EmbossToolTemplateDefinition.PresetName(embossEntry.Preset),
                    DescriptionKey = "literal:" + embossEntry.Description,
                    CategoryIds = ["craft-molds", "lifestyle"],
                    Tags = EmbossToolAliases.Concat(EmbossToolTemplateDefinition.PresetAliases(embossEntry.Preset)).Append(embossEntry.Key).ToArray(),
                    AccentToken = "Pp.Brush.Brand.Surface",
                }
                : null,
            "runtime.napkin-ring" => NapkinRingTemplateDefinition.Definition,
            _ when id.StartsWith("kitchen-bath.napkin-ring.", StringComparison.Ordinal) => NapkinRingPresets
                .FirstOrDefault(entry => $"kitchen-bath.napkin-ring.{entry.Key}" == id) is { } napkinEntry
                ? NapkinRingTemplateDefinition.Definition with
                {
                    Id = $"kitchen-bath.napkin-ring.{napkinEntry.Key}",
                    DisplayNameKey = "literal:" + NapkinRingTemplateDefinition.PresetName(napkinEntry.Preset),
                    DescriptionKey = "literal:" + napkinEntry.Description,
                    CategoryIds = ["kitchen-bath", "lifestyle"],
                    Tags = NapkinRingAliases.Concat(NapkinRingTemplateDefinition.PresetAliases(napkinEntry.Preset)).Append(napkinEntry.Key).ToArray(),
                    AccentToken = "Pp.Brush.Brand.Surface",
                }
                : null,
            "runtime.bookmark" => BookmarkTemplateDefinition.Definition,
            _ when id.StartsWith("decor.bookmark.", StringComparison.Ordinal) => BookmarkPresets
                .FirstOrDefault(entry => $"decor.bookmark.{entry.Key}" == id) is { } bookmarkEntry
                ? BookmarkTemplateDefinition.Definition with
                {
                    Id = $"decor.bookmark.{bookmarkEntry.Key}",
                    DisplayNameKey = "literal:" + BookmarkTemplateDefinition.PresetName(bookmarkEntry.Preset),
                    DescriptionKey = "literal:" + bookmarkEntry.Description,
                    CategoryIds = ["decor", "lifestyle"],
                    Tags = BookmarkAliases.Concat(BookmarkTemplateDefinition.PresetAliases(bookmarkEntry.Preset)).Append(bookmarkEntry.Key).ToArray(),
                    AccentToken = "Pp.Brush.Brand.Surface",
                }
                : null,
            _ when id.StartsWith(HandStampGraphicTemplatePrefix, StringComparison.Ordinal)
                && HandStampGraphicLibrary.IsInitialized
                && HandStampGraphicLibrary.Entries.FirstOrDefault(g => $"{HandStampGraphicTemplatePrefix}{g.Key}" == id) is { } graphicEntry
                => HandStampTemplateDefinition.Definition with
                {
                    Id = $"{HandStampGraphicTemplatePrefix}{graphicEntry.Key}",
                    DisplayNameKey = graphicEntry.TileTitle,
                    DescriptionKey = graphicEntry.TileTitle,
                    CategoryIds = [WhatsOnTrendingCuratedCategory.CategoryId, HandStampTemplateDefinition.Definition.CategoryIds[0]],
                    Tags = HandStampAliases.Concat([graphicEntry.SupplierSlug, graphicEntry.ProductName]).Concat(graphicEntry.CraftModeAliases).Concat(graphicEntry.SearchTerms).Append(graphicEntry.Key).ToArray(),
                    AccentToken = "Pp.Brush.Brand.Surface",
                    CoverReference = new DesignTemplateCoverReference(HandStampGraphicCoverPrefix + graphicEntry.Key),
                },
            _ when id.StartsWith(StencilGraphicTemplatePrefix, StringComparison.Ordinal)
                && HandStampGraphicLibrary.IsInitialized
                && HandStampGraphicLibrary.Entries.FirstOrDefault(g => $"{StencilGraphicTemplatePrefix}{g.Key}" == id) is { } graphicEntry
                => StencilTemplateDefinition.Definition with
                {
                    Id = $"{StencilGraphicTemplatePrefix}{graphicEntry.Key}",
                    DisplayNameKey = graphicEntry.TileTitle,
                    DescriptionKey = graphicEntry.TileTitle,
                    CategoryIds = [WhatsOnTrendingCuratedCategory.CategoryId, StencilTemplateDefinition.Definition.CategoryIds[0]],
                    Tags = StencilAliases.Concat([graphicEntry.SupplierSlug, graphicEntry.ProductName]).Concat(graphicEntry.CraftModeAliases).Concat(graphicEntry.SearchTerms).Append(graphicEntry.Key).ToArray(),
                    AccentToken = "Pp.Brush.Brand.Surface",
                    CoverReference = new DesignTemplateCoverReference(StencilGraphicCoverPrefix + graphicEntry.Key),
                },
            _ when id.StartsWith(EmbossToolGraphicTemplatePrefix, StringComparison.Ordinal)
                && HandStampGraphicLibrary.IsInitialized
                && HandStampGraphicLibrary.Entries.FirstOrDefault(g => $"{EmbossToolGraphicTemplatePrefix}{g.Key}" == id) is { } graphicEntry
                => EmbossToolTemplateDefinition.Definition with
                {
                    Id = $"{EmbossToolGraphicTemplatePrefix}{graphicEntry.Key}",
                    DisplayNameKey = graphicEntry.TileTitle,
                    DescriptionKey = graphicEntry.TileTitle,
                    CategoryIds = [WhatsOnTrendingCuratedCategory.CategoryId, EmbossToolTemplateDefinition.Definition.CategoryIds[0]],
                    Tags = EmbossToolAliases.Concat([graphicEntry.SupplierSlug, graphicEntry.ProductName]).Concat(graphicEntry.CraftModeAliases).Concat(graphicEntry.SearchTerms).Append(graphicEntry.Key).ToArray(),
                    AccentToken = "Pp.Brush.Brand.Surface",
                    CoverReference = new DesignTemplateCoverReference(EmbossToolGraphicCoverPrefix + graphicEntry.Key),
                },
            _ when id.StartsWith(NapkinRingGraphicTemplatePrefix, StringComparison.Ordinal)
                && HandStampGraphicLibrary.IsInitialized
                && HandStampGraphicLibrary.Entries.FirstOrDefault(g => $"{NapkinRingGraphicTemplatePrefix}{g.Key}" == id) is { } graphicEntry
                => NapkinRingTemplateDefinition.Definition with
                {
                    Id = $"{NapkinRingGraphicTemplatePrefix}{graphicEntry.Key}",
                    DisplayNameKey = graphicEntry.TileTitle,
                    DescriptionKey = graphicEntry.TileTitle,
                    CategoryIds = [WhatsOnTrendingCuratedCategory.CategoryId, NapkinRingTemplateDefinition.Definition.CategoryIds[0]],
                    Tags = NapkinRingAliases.Concat([graphicEntry.SupplierSlug, graphicEntry.ProductName]).Concat(graphicEntry.CraftModeAliases).Concat(graphicEntry.SearchTerms).Append(graphicEntry.Key).ToArray(),
                    AccentToken = "Pp.Brush.Brand.Surface",
                    CoverReference = new DesignTemplateCoverReference(NapkinRingGraphicCoverPrefix + graphicEntry.Key),
                },
            _ when id.StartsWith(BookmarkGraphicTemplatePrefix, StringComparison.Ordinal)
                && HandStampGraphicLibrary.IsInitialized
                && HandStampGraphicLibrary.Entries.FirstOrDefault(g => $"{BookmarkGraphicTemplatePrefix}{g.Key}" == id) is { } graphicEntry
                => BookmarkTemplateDefinition.Definition with
                {
                    Id = $"{BookmarkGraphicTemplatePrefix}{graphicEntry.Key}",
                    DisplayNameKey = graphicEntry.TileTitle,
                    DescriptionKey = graphicEntry.TileTitle,
                    CategoryIds = BookmarkTemplateDefinition.Definition.CategoryIds.ToArray(),
                    Tags = BookmarkAliases.Concat([graphicEntry.SupplierSlug, graphicEntry.ProductName]).Concat(graphicEntry.CraftModeAliases).Concat(graphicEntry.SearchTerms).Append(graphicEntry.Key).ToArray(),
                    AccentToken = "Pp.Brush.Brand.Surface",
                    CoverReference = new DesignTemplateCoverReference(BookmarkGraphicCoverPrefix + graphicEntry.Key),
                },
            "runtime.bearing-housing" => BearingHousingTemplateDefinition.Definition,
            _ when id.StartsWith("engineering-parts.bearing-housing.", StringComparison.Ordinal) => BearingHousingPresets
                .FirstOrDefault(entry => $"engineering-parts.bearing-housing.{entry.Key}" == id) is { } bearingEntry
                ? BearingHousingTemplateDefinition.Definition with
                {
                    Id = $"engineering-parts.bearing-housing.{bearingEntry.Key}",
                    DisplayNameKey = "literal:" + BearingHousingTemplateDefinition.PresetName(bearingEntry.Preset),
                    DescriptionKey = "literal:" + bearingEntry.Description,
                    CategoryIds = BearingHousingTemplateDefinition.CategoryIds.ToArray(),
                    Tags = BearingHousingAliases
                        .Concat(BearingHousingTemplateDefinition.PresetAlias(bearingEntry.Preset).Split(' ', StringSplitOptions.RemoveEmptyEntries))
                        .Append(bearingEntry.Key)
                        .ToArray(),
                    AccentToken = "Pp.Brush.Brand.Surface",
                }
                : null,
            "runtime.bushing" => BushingTemplateDefinition.Definition,
            _ when id.StartsWith("engineering-parts.bushing.", StringComparison.Ordinal) => BushingPresets
                .FirstOrDefault(entry => $"engineering-parts.bushing.{entry.Key}" == id) is { } bushingEntry
                ? BushingTemplateDefinition.Definition with
                {
                    Id = $"engineering-parts.bushing.{bushingEntry.Key}",
                    DisplayNameKey = "literal:" + BushingTemplateDefinition.PresetName(bushingEntry.Preset),
                    DescriptionKey = "literal:" + bushingEntry.Description,
                    CategoryIds = BushingTemplateDefinition.CategoryIds.ToArray(),
                    Tags = BushingAliases
                        .Concat(BushingTemplateDefinition.PresetAlias(bushingEntry.Preset).Split(' ', StringSplitOptions.RemoveEmptyEntries))
                        .Append(bushingEntry.Key)
                        .ToArray(),
                    AccentToken = "Pp.Brush.Brand.Surface",
                }
                : null,
            _ => null,
        };

        // Unknown non-null ids, missing presets and unloaded libraries all give null rather than
        // an exception. The definitions built above match the summaries from ListTemplates field
        // for field: Concat and Append give the same tag order as the collection spreads, and the
        // bearing-housing and bushing categories are copied from the definitions' own CategoryIds.
        // A preset or library change made in only one of the two methods leaves listed and loaded
        // templates out of step.
        return Task.FromResult(definition);
    }
}
