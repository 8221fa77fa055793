using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // One pen holder label's face (ResolveTrayFontAsync form): a label already outlined keeps its
    // font, a chosen family is matched by key, otherwise the default covering the label text.
    private async Task<DesktopTemplateFontFace?> ResolvePenHolderFontAsync(CadPartSetTemplateInstance? existing,
        IReadOnlyDictionary<string, TemplateParameterValue> values, string label, CancellationToken token)
    {
        var textSlot = PenHolderTemplateDefinition.LabelId(label, "text");
        if (existing is not null && existing.TextOutlines.TryGetValue(textSlot, out var outline))
            return await _nameplateFonts.FindAsync(outline.Font, token);
        var family = PenHolderParameterResolver.T(values, PenHolderTemplateDefinition.LabelId(label, "font"));
        if (!string.IsNullOrEmpty(family))
            return await _nameplateFonts.FindByKeyAsync(family, PreferredLabelFamilies, token);
        return await _nameplateFonts.ChooseTemplateDefaultAsync(PenHolderParameterResolver.T(values, textSlot),
            PreferredLabelFamilies, token);
    }

    // The storage box's one label face, in the same form (text outline "lbText", font choice "font").
    private async Task<DesktopTemplateFontFace?> ResolveStorageBoxFontAsync(CadPartSetTemplateInstance? existing,
        IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token)
    {
        if (existing is not null && existing.TextOutlines.TryGetValue("lbText", out var outline))
            return await _nameplateFonts.FindAsync(outline.Font, token);
        var family = StorageBoxParameterResolver.T(values, "font");
        if (!string.IsNullOrEmpty(family))
            return await _nameplateFonts.FindByKeyAsync(family, PreferredLabelFamilies, token);
        return await _nameplateFonts.ChooseTemplateDefaultAsync(StorageBoxParameterResolver.T(values, "lbText"),
            PreferredLabelFamilies, token);
    }

    // The plant label's face, in the same form (main line outline "tx.m", font choice "tx.f", the default
    // covering the main and sub lines).
    private async Task<DesktopTemplateFontFace?> ResolvePlantLabelFaceAsync(CadPartSetTemplateInstance? existing,
        IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token)
    {
        if (existing is not null && existing.TextOutlines.TryGetValue(PlantLabelTemplateDefinition.MainSlot, out var outline))
            return await _nameplateFonts.FindAsync(outline.Font, token);
        var family = PlantLabelParameterResolver.T(values, "tx.f");
        if (!string.IsNullOrEmpty(family))
            return await _nameplateFonts.FindByKeyAsync(family, PreferredLabelFamilies, token);
        return await _nameplateFonts.ChooseTemplateDefaultAsync(
            PlantLabelParameterResolver.T(values, PlantLabelTemplateDefinition.MainSlot)
            + PlantLabelParameterResolver.T(values, PlantLabelTemplateDefinition.SubSlot),
            PreferredLabelFamilies, token);
    }
}
