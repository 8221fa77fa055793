/*
 * Rebuilds the emboss-tool readout blocks on a template settings view model, choosing by roller
 * mode which ones appear. In non-roller mode only the array readout is shown. In roller mode only
 * the cycle and seam readouts are shown. Each hidden block is set to null. Each visible block gets
 * two fixed info notices, followed by the source notice when one is produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.EmbossTool;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private void RefreshEmbossToolRepeatBlocks(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values,
        EmbossToolEvaluation current, bool pending, EmbossToolEvaluation? source, CadPartSetTemplateInstance? shown)
    {
        var srcNotice = EmbossToolSourceNotice(current, pending, source, shown, "art");
        // The optional notice goes into a zero- or one-element array so the same concatenation
        // works for every block.
        var ns = srcNotice is null ? Array.Empty<DeskPlateNotice>() : new[] { srcNotice };

        var mode = EmbossToolParameterResolver.IsRoller(values);

        // 数组只读描述
        vm.SetBlock("array-readout", mode ? null : EmtReadout("array-readout",
            EmbossToolArrayLines(values, source),
            new[] { new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, EmtT("Design.EmbossTool.Array.Rule"), "Design.EmbossTool.Array.Rule"),
                    new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, EmtT("Design.EmbossTool.Array.Check"), "Design.EmbossTool.Array.Check") }.Concat(ns).ToArray()));

        var cycleLines = new List<DeskPlateLine>();
        // Pitch and step from the source dimensions lead the cycle readout, but only when roller
        // mode and the cycle option are both on and a source evaluation exists.
        if (mode && EmbossToolParameterResolver.CyOn(values) && source is not null)
        {
            var sd = source.Dims;
            if (sd is not null)
            {
                cycleLines.Add(new DeskPlateLine(EmtT("Design.EmbossTool.Cycle.Pitch"), EmtF("Design.EmbossTool.Cycle.PitchValue", EmbossToolParameterResolver.R(sd.Pitch, 4)), "Design.EmbossTool.Cycle.Pitch"));
                // A NaN or infinite step is left out instead of being rounded and shown.
                if (double.IsFinite(sd.Step))
                    cycleLines.Add(new DeskPlateLine(EmtT("Design.EmbossTool.Cycle.Step"), EmtF("Design.EmbossTool.Cycle.PitchValue", EmbossToolParameterResolver.R(sd.Step, 4)), "Design.EmbossTool.Cycle.Step"));
            }
        }
        // Resolver cycle lines are added in any roller mode, after pitch and step when those are
        // present.
        if (mode)
            cycleLines.AddRange(EmbossToolCycleLines(values, source));

        vm.SetBlock("cyl-readout", !mode ? null : EmtReadout("cyl-readout", cycleLines,
            new[] { new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, EmtT("Design.EmbossTool.Cycle.Rule"), "Design.EmbossTool.Cycle.Rule"),
                    new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, EmtT("Design.EmbossTool.Cycle.Target"), "Design.EmbossTool.Cycle.Target") }.Concat(ns).ToArray()));

        var seamLines = new List<DeskPlateLine>();
        if (mode)
        {
            // Seam lines reuse the period lines, with ".Period." replaced by ".Seam." in each
            // automation id so the two readouts do not share ids.
            if (source?.Model?.Seam is not null)
                seamLines.AddRange(EmbossToolPeriodLines(source).Select(l => l with
                {
                    AutomationId = l.AutomationId.Replace(".Period.", ".Seam.", StringComparison.Ordinal)
                }));
        }
        vm.SetBlock("seam-readout", !mode ? null : EmtReadout("seam-readout", seamLines,
            new[] { new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, EmtT("Design.EmbossTool.Seam.Rule"), "Design.EmbossTool.Seam.Rule"),
                    new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, EmtT("Design.EmbossTool.Seam.PhaseRule"), "Design.EmbossTool.Seam.PhaseRule") }.Concat(ns).ToArray()));
    }
}
