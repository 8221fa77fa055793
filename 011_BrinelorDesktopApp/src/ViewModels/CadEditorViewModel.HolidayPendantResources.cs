using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Loads the saved instance's imported SVG sources and saved text outlines (LoadHandStampResources form);
    // only SVG entries whose content id matches their text are kept.
    private void LoadHolidayPendantResources(CadPartSetTemplateInstance? existing)
    {
        ClearHolidayPendantResources();
        if (existing?.PatternSources is { } patterns)
        {
            foreach (var (id, svg) in patterns)
            {
                if (HolidayPendantParameterResolver.IsSvgContentId(id) && !string.IsNullOrEmpty(svg)
                    && HolidayPendantParameterResolver.SvgContentId(svg) == id)
                    _hpdSvgSources[id] = svg;
            }
        }
        SetHolidayPendantSavedOutlines(existing?.TextOutlines);
    }
}
