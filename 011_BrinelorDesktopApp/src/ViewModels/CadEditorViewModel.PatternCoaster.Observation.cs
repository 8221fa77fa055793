/*
 * Rebuilds the panel's "observe" block from the shared view fields (view mode, progress, reference
 * level, translucency, section, diagnostic) and the displayed model, then hands it to the panel
 * with SetBlock. Chips come first, then the current-state line and the notices, and every figure
 * field is cleared at the end. Each chip carries a command that calls a view setter, and a change
 * of view state is expected to call this method again to redraw the block.
 * PatternCoasterMemberMatrix gives a member a preview matrix only in the print view and only for a
 * non-empty mesh.
 */
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;

using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PatternCoaster;

using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>The panel's observe block (CAD-MODEL-SETTINGS §9.5): the view chips, the reference chips, the path view's progress and step chips, the current state, and the notices.</summary>
    private void RefreshPatternCoasterObservation()
    {
        // With no open panel or edit, the block is left exactly as it was.
        if (_pcoPanel is not { } panel || _pcoEdit is not { } edit)
        {
            return;
        }

        // The latest preview result wins over the committed instance, so the block follows unsaved
        // edits.
        var shown = _pcoResult ?? edit.Committed;
        // May be null; the view-specific lines and notices below then drop out, but the chips are
        // still built.
        var displayed = PatternCoasterDisplayedModel(shown);
        DeskPlateBlockViewModel block = PcoBlock("observe");
        var chips = new List<DeskPlateChip>();
        chips.AddRange(PatternCoasterViewModes.Select(mode => new DeskPlateChip(
            PatternCoasterViewName(mode),
            "",
            "Design.PatternCoaster.View." + mode,
            new CommunityToolkit.Mvvm.Input.RelayCommand(() => SetPatternCoasterViewMode(mode)),
            mode == _pcoViewMode)));
        // Step chips appear only in the path view and only when the model has a cup process. Each
        // action's position is rounded, so 42.6 gives a 43% chip, which is selected only when the
        // progress is exactly 43.
        if (_pcoViewMode == "path" && displayed?.Cup?.Proc is not null)
        {
            chips.AddRange(PatternCoasterProcess.Actions
                .Select(a => (Kind: a.Item1, At: (int)Math.Round(a.Item2)))
                .Select(a => new DeskPlateChip(
                    UiTexts[PatternCoasterArgKey("step." + a.Kind)],
                    a.At + "%",
                    "Design.PatternCoaster.View.Step." + a.Kind,
                    new CommunityToolkit.Mvvm.Input.RelayCommand(() => SetPatternCoasterProgress(a.At)),
                    _pcoProgress == a.At)));
        }

        // Level 0 reads as hidden and 1 as strong, and any other value reads as faint; the chip
        // shows as active for any level above 0.
        chips.Add(new DeskPlateChip(
            CadTexts[_pcoReference switch
            {
                0 => "PatternCoaster.View.ReferenceHidden",
                1 => "PatternCoaster.View.ReferenceStrong",
                _ => "PatternCoaster.View.ReferenceFaint",
            }],
            "",
            "Viewport.ReferenceOpacity",
            new CommunityToolkit.Mvvm.Input.RelayCommand(CyclePatternCoasterReference),
            _pcoReference > 0));
        chips.Add(new DeskPlateChip(
            CadTexts["PatternCoaster.View.Translucent"],
            "",
            "Design.PatternCoaster.View.Translucent",
            new CommunityToolkit.Mvvm.Input.RelayCommand(() => SetPatternCoasterTranslucent(!_pcoTranslucent)),
            _pcoTranslucent));
        block.Chips = chips;

        // Defaults to the view's name; only the path view replaces it with progress text.
        var state = PatternCoasterViewName(_pcoViewMode);
        var notices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, CadTexts["PatternCoaster.View.Rule"], "Design.PatternCoaster.View.Rule"),
        };
        // Needs a drawable model, because the pose, section planes and process evaluation are all
        // read from it.
        if (displayed is not null && displayed.Drawable)
        {
            if (_pcoViewMode == "path")
            {
                // Item4 of the pose at the current progress is the path argument shown in the
                // state line.
                var progressPath = PatternCoasterProcess.Pose(displayed, _pcoProgress).Item4;
                state = CadTexts.Format(
                    "PatternCoaster.View.CurrentPath",
                    _pcoProgress,
                    PatternCoasterArgumentText(progressPath));
            }

            if (_pcoViewMode == "section")
            {
                // An unknown section id falls back to the model's first plane.
                var plane = PatternCoasterCurrentPlane(displayed, _pcoSection);
                notices.Add(new DeskPlateNotice(
                    PpNoticeKind.Info,
                    CadTexts.Format("PatternCoaster.Section.Note." + plane.Id, CstMm(plane.At)),
                    "Design.PatternCoaster.View.SectionNote"));
            }

            // The phase is computed in every view, but it is read only for the path view.
            var phase = PatternCoasterProcess.ColorKey(PatternCoasterProcess.EvalAt(displayed, _pcoProgress).Item1);
            // The pattern binds as path view and phase in the set {hit, unk, touch}. A hit is
            // shown as danger, and the other two as warnings.
            if (_pcoViewMode == "path" && phase is "hit" or "unk" or "touch")
            {
                notices.Add(new DeskPlateNotice(
                    phase == "hit" ? PpNoticeKind.Danger : PpNoticeKind.Warning,
                    CadTexts["PatternCoaster.View.PathState." + phase],
                    "Design.PatternCoaster.View.PathState"));
            }
            else if (_pcoViewMode != "path")
            {
                // Outside the path view, only a "hit" review adds a notice; any other review adds
                // nothing.
                var (review, text, _) = PatternCoasterProcess.View(displayed);
                if (review == "hit")
                {
                    notices.Add(new DeskPlateNotice(
                        PpNoticeKind.Warning,
                        PatternCoasterArgumentText(text),
                        "Design.PatternCoaster.View.Blocked"));
                }
            }
        }

        // An existing progress control is reused, and a new one is created only when the block has
        // none. It is shown again with the current value and removed outside the path view.
        if (_pcoViewMode == "path")
        {
            (block.Progress ?? (block.Progress = new DeskPlateProgress(
                "Design.PatternCoaster.View.Progress",
                SetPatternCoasterProgress))).Show(_pcoProgress, CadTexts["PatternCoaster.View.ProgressPath"]);
        }
        else
        {
            block.Progress = null;
        }

        block.Lines =
        [
            new DeskPlateLine(CadTexts["PatternCoaster.View.Current"], state, "Design.PatternCoaster.View.Current"),
        ];
        // Notices keep the order in which they are added: the rule first, then view notices, then
        // general ones, with the diagnostic last.
        if (_pcoReference == 0)
        {
            notices.Add(new DeskPlateNotice(
                PpNoticeKind.Info,
                CadTexts["PatternCoaster.View.ReferenceHiddenNote"],
                "Design.PatternCoaster.View.ReferenceHidden"));
        }

        if (_pcoViewMode == "path")
        {
            notices.Add(new DeskPlateNotice(
                PpNoticeKind.Info,
                CadTexts["PatternCoaster.View.PathNote"],
                "Design.PatternCoaster.View.PathNote"));
        }

        if (_pcoViewMode == "flat")
        {
            notices.Add(new DeskPlateNotice(
                PpNoticeKind.Info,
                CadTexts["PatternCoaster.View.FlatNote"],
                "Design.PatternCoaster.View.FlatNote"));
        }

        // The reference depends on viewport dimensions being on, so turning them off adds this
        // note.
        if (!ShowViewportDimensions)
        {
            notices.Add(new DeskPlateNotice(
                PpNoticeKind.Info,
                CadTexts["PatternCoaster.View.ReferenceNeedsDimensions"],
                "Design.PatternCoaster.View.ReferenceDimensions"));
        }

        if (_pcoViewMode == "print")
        {
            notices.Add(new DeskPlateNotice(
                PpNoticeKind.Info,
                CadTexts["PatternCoaster.View.PrintNote"],
                "Design.PatternCoaster.View.PrintNote"));
        }

        if (_pcoDiagnostic is not null)
        {
            notices.Add(new DeskPlateNotice(
                PpNoticeKind.Warning,
                CadTexts["PatternCoaster.View.DiagnosticNote"],
                "Design.PatternCoaster.View.Diagnostic"));
        }

        block.Notices = notices;
        // Block has no figure, so every figure field is reset to keep nothing from an earlier fill
        // of the same block.
        block.Caption = "";
        block.Figure = null;
        block.FigureAccent = null;
        block.FigureDanger = null;
        block.FigureWarning = null;
        block.FigureNotice = null;
        block.FigureMuted = null;
        block.FigureCaption = "";
        panel.SetBlock("observe", block);
    }

    /// <summary>
    /// The member's preview-only matrix for the print view (CAD-MODEL-SETTINGS §9.5): the print matrix
    /// of a non-empty output. Every other view leaves the member in the pose it was solved in.
    /// </summary>
    internal static Matrix4x4? PatternCoasterMemberMatrix(
        CadPartSetTemplateOutput output, PatternCoasterModel? model, string mode, int progress) =>
        mode == "print" && output.Mesh.Vertices.Length > 0
            ? DeviceStandPrintMatrix(output, 0)
            : null;
}
