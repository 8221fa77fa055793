using System.Numerics;
using Brinelor.Desktop.Content.DesignTemplates;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.EmbossTool;
using TorviNia.Geometry.Templates.HandStamp;

namespace Brinelor.Desktop.App.Services;

internal static class EmbossToolCoverGeometry
{
    /// <summary>
    /// Failed builds are cached as null too, so a key that cannot be built is not retried for the
    /// life of the process.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, DoorSignCover?> Cache = new(StringComparer.Ordinal);
    private static readonly DesktopTemplateFontService Fonts = new();

    public static string GraphicCoverId(string graphicKey) => "craft.emboss-tool.graphic." + graphicKey;

    // The cover key picks the source: a graphic template id resolves the
    // bundled graphic; any other id renders through the preset path. One
    // per-key geometry cache backs both.
    public static DoorSignCover? Get(string templateId)
        => Cache.GetOrAdd($"tpl|{templateId}", _ => Create(templateId));

    // Direct graphic-key cover.
    public static DoorSignCover? Graphic(string graphicKey)
        => Cache.GetOrAdd($"lib|{graphicKey}", _ => CreateGraphic(graphicKey));

    private static DoorSignCover? Create(string templateId)
    {
        var graphicKey = BuiltInLocalTemplateProvider.EmbossToolGraphicKey(templateId);
        // Goes through Graphic so a template cover and a direct graphic cover share one cached
        // entry.
        if (graphicKey is not null) return Graphic(graphicKey);
        var start = BuiltInLocalTemplateProvider.EmbossToolStart(templateId);
        if (start is null) return null;
        // Only these exception types become a null cover; any other exception escapes and leaves
        // nothing cached.
        try { return FromValues(EmbossToolTemplateDefinition.CreatePreset(start)); }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or InvalidDataException)
        { return null; }
    }

    private static DoorSignCover? CreateGraphic(string key)
    {
        if (EmbossToolTemplateDefinition.Graphic(key) is null) return null;
        try
        {
            var values = EmbossToolContent.AdoptInto(
                EmbossToolTemplateDefinition.CreateBase(), key);
            return values is null ? null : FromValues(values);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or InvalidDataException)
        { return null; }
    }

    private static DoorSignCover? FromValues(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var spec = EmbossToolParameterResolver.Resolve(values);
        var inputs = TextInputs(values);
        var model = EmbossToolModel.Build(spec, inputs);
        var solids = Solids(model).ToArray();
        // A model with no solid rings has no cover; accents alone do not make one.
        if (solids.Length == 0) return null;
        var accents = Accents(model).ToArray();
        // The bounds include accents so the outlined pattern fits inside the cover frame.
        var bounds = NameplatePlanarGeometry.Bounds(solids.Concat(accents));
        return new DoorSignCover(solids, accents, null, bounds.Left, bounds.Bottom, bounds.Width, bounds.Height);
    }

    // Every enabled line shapes its main slot and one reference slot per
    // character class found in its text.
    private static EmbossToolTextInputs TextInputs(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var outlines = new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal);
        // Disabled lines get no outlines, even for slots they would have filled.
        foreach (var row in EmbossToolTemplateDefinition.TextLines
            .Where(n => EmbossToolParameterResolver.LineOn(values, n)))
        {
            var text = EmbossToolParameterResolver.LineText(values, row);
            var font = Face(EmbossToolParameterResolver.LineFont(values, row));
            outlines[EmbossToolTemplateDefinition.MainSlot(row)] = Shape(font, text);
            // Deduplicated by class, so "aab" shapes two reference slots instead of three.
            foreach (var character in text.EnumerateRunes().Select(EmbossToolTemplateDefinition.ReferenceClass).Distinct(StringComparer.Ordinal))
            {
                var slot = EmbossToolTemplateDefinition.ReferenceSlot(row, character);
                outlines[slot] = Shape(font, EmbossToolTemplateDefinition.SlotText(slot, text));
            }
        }
        return EmbossToolTextInputs.FromOutlines(outlines);
    }

    private static DesktopTemplateFontFace Face(string font)
    {
        var index = EmbossToolTemplateDefinition.FontStyleIndex(font);
        // Blocks on the async catalog and throws if no face matches both family and style index;
        // that exception is not one of the types the callers catch.
        return Fonts.GetCatalogAsync().GetAwaiter().GetResult()
            .First(f => f.StyleIndex == index && f.Family == EmbossToolTemplateDefinition.FontFamily(font));
    }

    private static TemplateTextOutline Shape(DesktopTemplateFontFace face, string text)
        => Fonts.ShapeRunesAsync(face, text, 32).GetAwaiter().GetResult();

    // Cover convention is Y-up in the cutter's local frame; a roller spec is
    // modelled on its side, so those rings are rotated -90° (model (u,v) →
    // cover (v,-u)) to land front-up. Cutter covers are unchanged (u,v).

    public static IEnumerable<Vector2[]> Solids(EmbossToolModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (!model.HasMaterial) return [];
        // A negative spec cuts the pattern out of the outer shape; a positive one keeps the outer
        // shape whole and draws the pattern as accents.
        var region = model.Spec.Neg
            ? CookieCutterPlanar.Difference(model.Outer, Pattern(model))
            : model.Outer;
        return Rings(model, region);
    }

    // The pattern only exists on a positive outer (on a negative it is
    // subtracted, leaving nothing to outline from above).
    public static IEnumerable<Vector2[]> Accents(EmbossToolModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        return model.HasMaterial && !model.Spec.Neg ? Rings(model, Pattern(model)) : [];
    }

    // A cutter's pattern is the clipped art; a roller's pattern is its texture.
    private static Clipper2Lib.Paths64 Pattern(EmbossToolModel model)
        => model.IsRoller ? model.Texture : model.ArtClipped;

    /// <summary>
    /// Worked example: a roller point (3, 5) becomes cover (5, -3); a cutter point stays (3, 5).
    /// </summary>
    private static IEnumerable<Vector2[]> Rings(EmbossToolModel model, Clipper2Lib.Paths64 region)
        => CookieCutterPlanar.ToRings(region)
            .Select(r => r.Select(p => model.IsRoller ? new Vector2((float)p.Y, (float)-p.X) : new Vector2((float)p.X, (float)p.Y)).ToArray());
}
