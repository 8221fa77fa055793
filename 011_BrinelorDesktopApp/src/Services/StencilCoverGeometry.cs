using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
using Clipper2Lib;
using Brinelor.Desktop.Content.DesignTemplates;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.Stencil;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Top-view cover outlines of the stencil templates, built from the same stencil model
/// the editor uses and cached per template or library graphic.
/// </summary>
internal static class StencilCoverGeometry
{
    /// <summary>
    /// Failures are cached as null too, so a template that cannot be built is not rebuilt on every
    /// lookup.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DoorSignCover?> Cache =
        new(StringComparer.Ordinal);

    private static readonly DesktopTemplateFontService Fonts = new();

    /// <summary>The Product-3D cover id for a Craft-library entry's graphic.</summary>
    public static string GraphicCoverId(string graphicKey) => "craft.stencil.graphic." + graphicKey;

    /// <summary>
    /// Template and graphic keys are prefixed so a template id and a graphic key with equal text
    /// cannot collide.
    /// </summary>
    public static DoorSignCover? Get(string templateId)
        => Cache.GetOrAdd("tpl|" + templateId, _ => Create(templateId));

    /// <summary>The cover of one Craft-library entry's graphic, adopted into the base
    /// stencil.</summary>
    public static DoorSignCover? Graphic(string graphicKey)
        => Cache.GetOrAdd("lib|" + graphicKey, _ => CreateGraphic(graphicKey));

    private static DoorSignCover? Create(string templateId)
    {
        // A template backed by a library graphic shares that graphic's cache entry instead of
        // building its own.
        var graphic = BuiltInLocalTemplateProvider.StencilGraphicKey(templateId);
        if (graphic is not null)
        {
            return Graphic(graphic);
        }
        var start = BuiltInLocalTemplateProvider.StencilStart(templateId);
        if (start is null)
        {
            return null;
        }

        try
        {
            // Only the listed build exceptions are turned into a missing cover; any other
            // exception propagates.
            var values = StencilTemplateDefinition.CreatePreset(start);
            return FromValues(values);
        }
        catch (Exception exception)
            when (exception is InvalidOperationException or ArgumentException or InvalidDataException)
        {
            return null;
        }
    }

    private static DoorSignCover? CreateGraphic(string key)
    {
        // Unknown graphic keys yield no cover without attempting adoption.
        if (StencilTemplateDefinition.Graphic(key) is null)
        {
            return null;
        }
        try
        {
            // The graphic adopted into the base stencil values.
            var values = StencilGraphics.AdoptInto(
                StencilTemplateDefinition.CreateBase(), key, store: null);
            return values is null ? null : FromValues(values);
        }
        catch (Exception exception)
            when (exception is InvalidOperationException or ArgumentException or InvalidDataException)
        {
            return null;
        }
    }

    private static DoorSignCover? FromValues(
        Dictionary<string, TemplateParameterValue> values)
    {
        var resolved = StencilParameterResolver.Resolve(values);
        var model = StencilModel.Build(resolved, TextInputs(values));
        var solids = Solids(model).ToArray();
        // A model with no printed solid has no cover, even if bridge pieces exist.
        if (solids.Length == 0)
        {
            return null;
        }

        var accents = Accents(model).ToArray();
        // Bounds cover solids and accents together, so the cover rectangle encloses both.
        var bounds = NameplatePlanarGeometry.Bounds([.. solids, .. accents]);
        return new DoorSignCover(
            solids, accents, null, bounds.Left, bounds.Bottom, bounds.Width, bounds.Height);
    }

    /// <summary>The per-glyph text inputs the editor resolves for these values — one
    /// outline per line and per glyph class, through the same catalog and per-line
    /// resolver the editor's canvas uses.</summary>
    private static StencilTextInputs TextInputs(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var outlines = new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal);
        // Only lines switched on contribute outlines; their main slot holds the whole line text.
        foreach (var number in StencilTemplateDefinition.TextLines
            .Where(n => StencilParameterResolver.LineOn(values, n)))
        {
            var text = StencilParameterResolver.LineText(values, number);
            var face = Face(StencilParameterResolver.LineFont(values, number));
            outlines[StencilTemplateDefinition.MainSlot(number)] = Shape(face, text);
            // Every glyph class present gets its own reference entry.
            foreach (var cls in text.EnumerateRunes()
                .Select(StencilTemplateDefinition.ReferenceClass).Distinct(StringComparer.Ordinal))
            {
                var slot = StencilTemplateDefinition.ReferenceSlot(number, cls);
                outlines[slot] = Shape(face,
                    StencilTemplateDefinition.SlotText(slot, text));
            }
        }
        return StencilTextInputs.FromOutlines(outlines);
    }

    /// <summary>The catalog face for a style id: catalog index + family.</summary>
    private static DesktopTemplateFontFace Face(string font)
    {
        var index = StencilTemplateDefinition.FontStyleIndex(font);
        var family = StencilTemplateDefinition.FontFamily(font);
        // Blocks on the async catalog; First throws when no face matches both style index and
        // family.
        return Fonts.GetCatalogAsync().GetAwaiter().GetResult()
            .First(f => f.StyleIndex == index && f.Family == family);
    }

    private static TemplateTextOutline Shape(DesktopTemplateFontFace face, string text)
    {
        // Outlines are shaped at a fixed em size of 32.
        const int emSize = 32;
        return Fonts.ShapeRunesAsync(face, text, emSize).GetAwaiter().GetResult();
    }

    /// <summary>Every printed solid ring.</summary>
    public static IEnumerable<Vector2[]> Solids(StencilModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        return model.HasMaterial ? Rings(model.M) : [];
    }

    /// <summary>The live bridge pieces, clipped to the model's G region — empty when
    /// there is no material or no bridge piece.</summary>
    public static IEnumerable<Vector2[]> Accents(StencilModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (!model.HasMaterial)
        {
            return [];
        }
        // Empty bridge pieces are skipped before the union so they add nothing to the clip.
        var pieces = model.LiveBridges
            .Select(bridge => bridge.Piece)
            .Where(paths => paths.Count > 0)
            .ToArray();
        return pieces.Length == 0
            ? []
            : Rings(CookieCutterPlanar.Intersect(
                CookieCutterPlanar.Union(pieces), model.G));
    }

    /// <summary>
    /// Converts integer Clipper coordinates to float vectors, which may lose precision for very
    /// large values.
    /// </summary>
    private static IEnumerable<Vector2[]> Rings(Paths64 region)
        => CookieCutterPlanar.ToRings(region)
            .Select(r => r.Select(p => new Vector2((float)p.X, (float)p.Y)).ToArray());
}
