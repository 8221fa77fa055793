using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Templates;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>The lidded box's text slot preview face. A text outline already framed on the
    /// part wins; otherwise the part's chosen font is looked up by key among the label and
    /// tray families; with neither, the default label-side face for the slot's text.</summary>
    private async Task<DesktopTemplateFontFace?> LiddedTextPreviewFaceAsync(
        string target,
        CadPartSetTemplateInstance? existing,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CancellationToken token)
    {
        var textId = LiddedBoxTemplateDefinition.TextId(target, "text");
        var textPrefix = textId + ".";
        var fontId = LiddedBoxTemplateDefinition.TextId(target, "font");
        // A framed outline is keyed by the slot's text id plus a dot suffix, so only keys starting
        // with "textId." count; the first match in dictionary order supplies the face.
        if (existing?.TextOutlines.FirstOrDefault(pair => pair.Key.StartsWith(textPrefix, StringComparison.Ordinal)) is { Value: { } outline })
            return await _nameplateFonts.FindAsync(outline.Font, token);

        // An empty or missing font value is treated as no choice and falls through to the default.
        var text = LiddedBoxParameterResolver.T(values, fontId);
        if (text is { Length: > 0 })
            return await _nameplateFonts.FindByKeyAsync(
                text,
                [.. PreferredLabelFamilies, .. TrayDormantFamilies],
                token);

        // No text framed and no font chosen: the default label-side face for the slot's text.
        return await _nameplateFonts.ChooseTemplateDefaultAsync(
            LiddedBoxParameterResolver.T(values, textId) + DefaultLiddedGlyphs,
            PreferredLabelFamilies,
            token);
    }

    /// <summary>The pen holder's title preview face: the part's framed outline for the title,
    /// else the chosen font by key, else the default label-side face for the title text.</summary>
    private async Task<DesktopTemplateFontFace?> PenTextPreviewFaceAsync(
        string target,
        CadPartSetTemplateInstance? existing,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CancellationToken token)
    {
        var textId = PenHolderTemplateDefinition.LabelId(target, "text");
        var fontId = PenHolderTemplateDefinition.LabelId(target, "font");

        // The pen holder's outline is looked up by the exact text id, unlike the lidded box's
        // prefix match.
        if (existing is not null
            && existing.TextOutlines.TryGetValue(textId, out var outline))
            return await _nameplateFonts.FindAsync(outline.Font, token);

        var text = PenHolderParameterResolver.T(values, fontId);
        if (text is { Length: > 0 })
            return await _nameplateFonts.FindByKeyAsync(
                text,
                [.. PreferredLabelFamilies, .. TrayDormantFamilies],
                token);

        return await _nameplateFonts.ChooseTemplateDefaultAsync(
            PenHolderParameterResolver.T(values, textId) + DefaultPenGlyphs,
            PreferredLabelFamilies,
            token);
    }

    /// <summary>The storage box's text slot preview face. The box frames one line, so the
    /// first framed outline's face is used; else the chosen font by key among the label and
    /// common families; else the default label-side face for the box text.</summary>
    private async Task<DesktopTemplateFontFace?> BoxTextPreviewFaceAsync(
        string target,
        CadPartSetTemplateInstance? existing,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CancellationToken token)
    {
        // The box text is read up front but only used for the default face.
        var text = StorageBoxParameterResolver.T(values, "lbText");
        // Any framed outline is taken, whatever its key, because the box frames a single line; an
        // empty outline map falls through to the chosen font.
        if (existing is not null
            && existing.TextOutlines.Values.FirstOrDefault() is { } outline)
            return await _nameplateFonts.FindAsync(outline.Font, token);

        var fontText = StorageBoxParameterResolver.T(values, "font");
        if (fontText is { Length: > 0 })
            return await _nameplateFonts.FindByKeyAsync(
                fontText,
                [.. PreferredLabelFamilies, .. CommonDormantFamilies],
                token);

        // The default glyph set is appended so the chosen face also covers characters the box text
        // may lack, including when the text is empty.
        return await _nameplateFonts.ChooseTemplateDefaultAsync(
            text + DefaultBoxGlyphs,
            PreferredLabelFamilies,
            token);
    }

    /// <summary>The plant label's face: the part's framed face, else the chosen one — the two
    /// lines a label carries share one face (one <c>tx.f</c> record).</summary>
    private async Task<DesktopTemplateFontFace?> PlantLabelPreviewFaceAsync(
        CadPartSetTemplateInstance? existing,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CancellationToken token)
    {
        // Both label lines share one face, so the first framed outline stands for the whole label.
        if (existing?.TextOutlines.Values.FirstOrDefault() is { } outline)
            return await _nameplateFonts.FindAsync(outline.Font, token);

        var chosen = PlantLabelParameterResolver.T(values, "tx.f");
        if (chosen is { Length: > 0 })
            return await _nameplateFonts.FindByKeyAsync(
                chosen, DesktopTemplateFontService.PreferredChineseFamilies, token);

        // A Chinese label prefers a CJK face; no CJK face on the machine reads as no face.
        var main = PlantLabelParameterResolver.MainOn(values) ? PlantLabelParameterResolver.T(values, "tx.m") : "";
        var sub = PlantLabelParameterResolver.SubOn(values) ? PlantLabelParameterResolver.T(values, "tx.s") : "";
        try
        {
            // "国H" is appended so the default is picked to cover both a CJK glyph and a Latin
            // letter even when both lines are off or empty.
            return await _nameplateFonts.ChooseDefaultAsync(
                main + sub + "国H",
                token,
                DesktopTemplateFontService.PreferredChineseFamilies);
        }
        catch (InvalidOperationException)
        {
            // An InvalidOperationException from the default chooser means no face was found among
            // the preferred families; the preview then shows no face instead of failing.
            return null;
        }
    }
}
