using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// The target the 2D gate names for a field edit: the shape, preset and graphic pickers have
    /// their own targets, other structural fields switch the structure, and plain values edit the tool.
    /// </summary>
    private static string EmbossToolInputTarget(string field) => EmtT(field switch
    {
        "shape" => "Design.EmbossTool.Target.Shape",
        "preset" => "Design.EmbossTool.Target.Preset",
        "graphic" or "content" => "Design.EmbossTool.Target.Graphic",
        _ when IsEmbossToolStructuralField(field) => "Design.EmbossTool.Target.Structure",
        _ => "Design.EmbossTool.Target.Edit",
    });

    /// <summary>
    /// A style switch while the 2D editor holds content (SwitchEmbossTool2DAsync form): the gate ends
    /// the 2D session first; once it passes the style change runs as a field edit, and a declined gate
    /// puts the previous style back.
    /// </summary>
    private async Task SwitchEmbossToolStructureThrough2DAsync()
    {
        if (_emtEdit is not { } edit)
            return;
        var before = EmbossToolInputBeforeClick(EmbossToolValues());
        if (!await PassEmbossTool2DGateAsync(EmtT("Design.EmbossTool.Target.Structure"), true))
        {
            if (ReferenceEquals(edit, _emtEdit))
                await RestoreEmbossToolFieldAsync("style", before);
            return;
        }
        if (ReferenceEquals(edit, _emtEdit))
            await HandleEmbossToolFieldChangedAsync("style");
    }

    // The design keys an emboss tool preset writes (019 EmbossToolTemplateDefinition.CreatePreset):
    // the structure (style), outer plate (o.*), art (i.*), texture (k.*), text lines (t1.*, t2.*),
    // array (ar.*), roller (r.*) and its cycle (cy.*). References, motion, output and evidence keys
    // are carried over by a preset switch (PresetSwitch), so they may differ.
    private static bool EmbossToolMatchingKey(string key) =>
        key == "style" || key.StartsWith("o.", StringComparison.Ordinal) || key.StartsWith("i.", StringComparison.Ordinal)
        || key.StartsWith("k.", StringComparison.Ordinal) || key.StartsWith("t1.", StringComparison.Ordinal)
        || key.StartsWith("t2.", StringComparison.Ordinal) || key.StartsWith("ar.", StringComparison.Ordinal)
        || key.StartsWith("r.", StringComparison.Ordinal) || key.StartsWith("cy.", StringComparison.Ordinal);
}
