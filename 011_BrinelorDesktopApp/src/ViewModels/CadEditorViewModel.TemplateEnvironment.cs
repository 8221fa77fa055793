using SkiaSharp;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// The holiday pendant has no fonts to shape with when the platform font manager lists no
    /// family (DesktopTemplateFontService reads the same SKFontManager); it then uses saved outlines.
    /// </summary>
    private static bool HolidayPendantFontsUnavailableByEnvironment() =>
        SKFontManager.Default.FontFamilyCount == 0;

    /// <summary>
    /// A hole's pitch: the centre distance to the nearest other hole the 019 FlowerFrogHoles layout
    /// builds from the same values (the grid step, or the ring chord); 0 for a single hole.
    /// </summary>
    private static double FlowerFrogHolePitch(IReadOnlyDictionary<string, TemplateParameterValue> values, FlowerFrogHole hole) =>
        FlowerFrogParameterResolver.Dec(FlowerFrogHoles.Build(values).Where(h => h.Key != hole.Key)
            .Select(h => Math.Sqrt((h.X - hole.X) * (h.X - hole.X) + (h.Y - hole.Y) * (h.Y - hole.Y)))
            .DefaultIfEmpty(0).Min());
}
