using Brinelor.Desktop.App.Services;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    private async Task<DesktopTemplateFontFace?> EmbossToolFaceAsync(string font, CancellationToken token)
    {
        // Style index -2 selects the serif face and -1 every other font name, matched together
        // with the template's family for that font (the HolidayPendantFaceAsync form).
        var index = font == "serif" ? -2 : -1;
        return (await _nameplateFonts.GetCatalogAsync(token)).FirstOrDefault(f =>
            f.StyleIndex == index && f.Family == EmbossToolTemplateDefinition.FontFamily(font));
    }
}
