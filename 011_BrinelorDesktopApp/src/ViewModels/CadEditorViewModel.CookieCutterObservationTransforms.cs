/*
 * Builds the cookie cutter observation controls and places the cutter's parts for each view mode.
 * RefreshCookieCutterObservation fills the panel's "observe" block with several chips: view modes,
 * path steps, reference level and translucency. It also adds a progress bar and notices, then
 * hands the same displayed model to RefreshCookieCutterViewOverlay, which draws a section or
 * region figure in 2D modes and otherwise clears the overlay. For 3D modes,
 * CookieCutterObservationTransforms asks CookieCutterMemberMatrix for each part's shift and turns
 * it into a per-object matrix in document space. All of them read shared view state from the _ccs
 * fields: mode, progress percentage, reference level and diagnostic.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.CookieCutter;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Brinelor.Desktop.App.ViewModels;

// Cookie cutter 観察。
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Translucency flag, shown as the selected state of its chip; the chip's command passes its
    /// negation to SetCookieCutterTranslucent.
    /// </summary>
    private bool _ccsTranslucent;

    /// <summary>
    /// Rebuilds the observe block from the current state; it returns without touching the panel
    /// when either the panel or the edit is missing.
    /// </summary>
    void RefreshCookieCutterObservation()
    {
        var panel = this._ccsPanel;
        var edit = this._ccsEdit;
        if (panel is null || edit is null)
            return;
        // An uncommitted result takes precedence over the edit's committed one.
        var computed = this._ccsResult ?? edit.Committed;
        var model = this.CookieCutterDisplayedModel(computed);
        var block = this.CcsBlock("observe");
        // The part counts as stamped when the displayed model has a "stamp" member; with no model
        // yet, the parameter values decide through IsS02.
        var stamped = model is not null
            ? model.Members.Contains("stamp")
            : CookieCutterParameterResolver.IsS02(this.CookieCutterValues());
        // The filter tests stamped for every mode, so an unstamped part gets no mode chips, and a
        // stamped one gets every mode except "use".
        var viewable = CookieCutterViewModes.Where(m => m != "use" && stamped).ToList();
        var chips = new List<DeskPlateChip>();
        // Text keys capitalise the mode's first letter, so "path" reads "Design.Path.Title"; the
        // chip is selected when it matches the current mode.
        chips.AddRange(viewable.Select(mode => new DeskPlateChip(
            this.CadTexts[$"Design.{mode[..1].ToUpperInvariant()}{mode[1..]}.Title"],
            "",
            $"Design.{mode[..1].ToUpperInvariant()}{mode[1..]}.Title",
            new RelayCommand(() => this.SetCookieCutterViewMode(mode)),
            isSelected: this._ccsViewMode == mode)));
        var animating = this._ccsViewMode == "path";
        // Path step chips appear only in path mode with a process result; each pair gives a key
        // suffix and a progress value, and a chip is selected when the progress equals its value.
        if (animating && model?.Relations.Detail is CookieCutterProcessResult)
            chips.AddRange(CookieCutterPathActions(stamped).Select(action => new DeskPlateChip(
                this.CadTexts[$"Design.Path.{action.Item1}"],
                "",
                $"Design.Path.{action.Item1}",
                new RelayCommand(() => this.SetCookieCutterProgress(action.Item2)),
                this._ccsProgress == action.Item2)));
        // Reference level 0 shows Hidden, 1 shows Strong and any other value shows Faint; the chip
        // counts as selected for any level above 0.
        chips.Add(new DeskPlateChip(
            this.CadTexts[$"Design.CookieCutter.View.{(this._ccsReference switch { 0 => "ReferenceHidden", 1 => "ReferenceStrong", _ => "ReferenceFaint" })}"],
            "",
            "Design.CookieCutter.View.Reference",
            new RelayCommand(this.CycleCookieCutterReference),
            this._ccsReference > 0));
        chips.Add(new DeskPlateChip(
            this.CadTexts["Design.CookieCutter.View.Translucent"],
            "",
            "Design.CookieCutter.View.Translucent",
            new RelayCommand(() => this.SetCookieCutterTranslucent(!this._ccsTranslucent)),
            this._ccsTranslucent));
        block.Chips = chips;
        var viewName = this.CookieCutterViewName(this._ccsViewMode);
        var notices = new List<DeskPlateNotice> { new(PpNoticeKind.Info, this.CadTexts["Design.CookieCutter.View.Rule"], "Design.CookieCutter.View.Rule") };
        // The block itself carries no figure; 2D figures go to the separate overlay refreshed at
        // the end.
        block.Figure = null; block.FigureAccent = null; block.FigureDanger = null; block.FigureWarning = null;
        block.FigureNotice = null; block.FigureMuted = null; block.FigureCaption = "";
        if (model is { Drawable: true } && animating && model.Relations.Detail is CookieCutterProcessResult cookieCutterProcessResult)
        {
            // Progress is a percentage scaled by 1/100 for At, so 40 asks for the frame at 0.4.
            var at = cookieCutterProcessResult.At(this._ccsProgress / 100.0);
            if (at is not null)
            {
                // When a frame exists, the current-view line names the progress, the phase phrase
                // and the contact state instead of the plain view name.
                viewName = this.CadTexts.Format(
                    "Design.CookieCutter.View.CurrentPath",
                    this._ccsProgress,
                    CookieCutterArgumentText(CookieCutterParameterResolver.Phrase("path." + cookieCutterProcessResult.Phases[at.PhaseIndex].Code)),
                    CookieCutterContactName(CookieCutterContactCode(at.State)));
                if (at.HasAwayHit)
                    notices.Add(new DeskPlateNotice(PpNoticeKind.Warning,
                        CookieCutterArgumentText(CookieCutterParameterResolver.Phrase("path.allHit")),
                        "Design.CookieCutter.View.AwayHit"));
            }
        }
        // In path mode the existing progress bar is reused and only shown again with the new
        // value; any other mode drops it.
        if (animating)
            (block.Progress ??= new DeskPlateProgress("Design.CookieCutter.View.Progress", this.SetCookieCutterProgress))
                .Show(this._ccsProgress, this.CadTexts["Design.CookieCutter.View.ProgressPath"]);
        else
            block.Progress = null;
        block.Lines = [new DeskPlateLine(this.CadTexts["Design.CookieCutter.View.Current"], viewName, "Design.CookieCutter.View.CurrentLine")];
        if (this._ccsReference == 0)
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info, this.CadTexts["Design.CookieCutter.View.ReferenceHiddenNote"], "Design.CookieCutter.View.ReferenceHiddenNote"));
        if (this._ccsViewMode == "work")
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info, this.CadTexts["Design.CookieCutter.View.WorkNote"], "Design.CookieCutter.View.WorkNote"));
        // The text key keeps the mode's lower-case spelling, e.g.
        // "Design.CookieCutter.View.faceNote", while both modes share the ImprintNote id.
        if (this._ccsViewMode is "imprint" or "face")
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info, this.CadTexts[$"Design.CookieCutter.View.{this._ccsViewMode}Note"], "Design.CookieCutter.View.ImprintNote"));
        if (this._ccsViewMode == "print")
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info, this.CadTexts["Design.CookieCutter.View.PrintNote"], "Design.CookieCutter.View.PrintNote"));
        if (this._ccsDiagnostic is not null)
            notices.Add(new DeskPlateNotice(PpNoticeKind.Warning, this.CadTexts["Design.CookieCutter.View.DiagnosticNote"], "Design.CookieCutter.View.Diagnostic"));
        block.Notices = notices;
        block.Caption = "";
        // The overlay is refreshed with the same displayed model computed above.
        panel.SetBlock("observe", block);
        this.RefreshCookieCutterViewOverlay(model);
    }

    // 2D の見方では、断面図または面の図を重ねて表示する。
    void RefreshCookieCutterViewOverlay(CookieCutterEvaluation? model)
    {
        // The overlay is cleared unless an edit exists, the mode is a 2D one and the model is
        // drawable with a Model value.
        var overlay = this.CookieCutterView;
        if (this._ccsEdit is null || !this.IsCookieCutter2DView(this._ccsViewMode) || model is not { Drawable: true, Model: { } cookieCutter })
        {
            overlay.Clear();
            return;
        }
        // The back command is created once and returns to the "use" mode.
        overlay.BackCommand ??= new RelayCommand(() => this.SetCookieCutterViewMode("use"));
        if (this._ccsViewMode == "section")
        {
            // With no plane for the chosen section, the overlay is cleared.
            var section = CookieCutterSection.Plane(model, this._ccsSection);
            if (section is null)
            {
                overlay.Clear();
                return;
            }
            overlay.Figure = CookieCutterSectionFigure(model, section, out var accent);
            overlay.FigureAccent = accent;
            overlay.Caption = this.CadTexts.Format("Design.CookieCutter.View.SectionCaption",
                this.CadTexts[$"Design.CookieCutter.Section.{section.Id}"],
                section.Axis.ToString(),
                CcsMm3(section.C));
        }
        else
        {
            // Other 2D modes draw the pattern region over the base plate, or over Omega when there
            // is no base plate; face mode switches the figure style and caption.
            var omega = cookieCutter.BasePlate ?? cookieCutter.Omega;
            var face = this._ccsViewMode == "face";
            overlay.Figure = CookieCutterRegionFigure(omega, cookieCutter.PatternRegion, face, out var acc);
            overlay.FigureAccent = acc;
            overlay.Caption = this.CadTexts[face ? "Design.CookieCutter.View.faceCaption" : "Design.CookieCutter.View.imprintCaption"];
        }
        overlay.Mode = this._ccsViewMode;
        overlay.IsOverlay = true;
    }

    // 見方ごとに、部材を置く変換を求める。
    internal static System.Numerics.Matrix4x4? CookieCutterMemberMatrix(
        TorviNia.Core.Templates.CadPartSetTemplateOutput output,
        TorviNia.Geometry.Templates.CookieCutter.CookieCutterEvaluation model,
        string mode,
        int progress,
        System.Collections.Generic.IReadOnlyList<TorviNia.Core.Templates.CadPartSetTemplateOutput> all)
    {
        // All four conditions must hold; if any fails in path mode, none of the later mode checks
        // match either and null is returned.
        if (mode == "path" &&
            model.Relations.Detail is TorviNia.Geometry.Templates.CookieCutter.CookieCutterProcessResult process &&
            model.Position is { } holder &&
            process.At(progress / 100.0) is { } frame)
        {
            // The cutter moves by CutterZ relative to its rest height Zc. The stamp uses StampB
            // when the frame has one. Otherwise it sits at StampStart while the cutter goes in and
            // comes out (016 phases Cut and CutUp) and at B elsewhere, and the shift is measured from B.
            var dz = output.Role == "cutter"
                ? frame.CutterZ - holder.Zc
                : (frame.StampB ?? (frame.Phase is TorviNia.Geometry.Templates.CookieCutter.CookieCutterPhaseId.CutUp or TorviNia.Geometry.Templates.CookieCutter.CookieCutterPhaseId.Cut
                    ? holder.StampStart
                    : holder.B)) - holder.B;
            // For the cutter, CutterZ 12 and Zc 20 give dz -8, a move of 8 downward; a shift below
            // 1e-12 returns null, which the caller treats as no transform.
            return Math.Abs(dz) < 1e-12 ? null : System.Numerics.Matrix4x4.CreateTranslation(0, 0, (float)dz);
        }
        // Side-by-side layouts need at least two outputs and a non-empty mesh; each part is lifted
        // so its lowest vertex sits at z 0.
        if (mode is "split" or "work" && all.Count > 1 && output.Mesh.Vertices.Length > 0)
        {
            var (mn, mx) = CookieCutterMeshBounds(output.Mesh);
            if (output.Role == "cutter")
                return System.Numerics.Matrix4x4.CreateTranslation(0, 0, -mn.Z);
            var cutter = all.FirstOrDefault(o => o.Role == "cutter");
            // cutterWidth moves this part's minimum X to 10 past the cutter's maximum X: with
            // cutter max 40 and part min -30 it is 80, putting the part's left edge at 50. With no
            // cutter it is 0.
            var cutterWidth = cutter is null ? 0f : CookieCutterMeshBounds(cutter.Mesh).Max.X - mn.X + 10f;
            if (mode == "split")
                return System.Numerics.Matrix4x4.CreateTranslation(cutterWidth, 0, -mn.Z);
            var center = (mn.X + mx.X) / 2f;
            // Work mode turns the part 180° about Y. x becomes 2·center − x + cutterWidth, keeping
            // the same X span as split, and z becomes mx.Z − z, so the old top rests on z 0.
            return System.Numerics.Matrix4x4.CreateScale(-1, 1, -1)
                * System.Numerics.Matrix4x4.CreateTranslation(2f * center + cutterWidth, 0, mx.Z);
        }
        if (mode == "print" && output.Mesh.Vertices.Length > 0)
            return CookieCutterPrintMatrix(output, all);
        return null;
    }

    // 部品の頂点の範囲(最小, 最大)を配置行列抜きで測る。
    private static (System.Numerics.Vector3 Min, System.Numerics.Vector3 Max) CookieCutterMeshBounds(TorviNia.Core.Models.CadMeshData mesh)
    {
        // An empty mesh yields a zero box instead of the MaxValue and MinValue seeds.
        if (mesh.Vertices.Length == 0)
            return (System.Numerics.Vector3.Zero, System.Numerics.Vector3.Zero);
        var min = new System.Numerics.Vector3(float.MaxValue);
        var max = new System.Numerics.Vector3(float.MinValue);
        foreach (var w in mesh.Vertices)
        {
            var position = new System.Numerics.Vector3((float)w.Position.X, (float)w.Position.Y, (float)w.Position.Z);
            min = System.Numerics.Vector3.Min(min, position);
            max = System.Numerics.Vector3.Max(max, position);
        }
        return (min, max);
    }

    // 印刷の見方: 部品を役割の順に横へ並べ、全体を中央に寄せる。
    private static System.Numerics.Matrix4x4 CookieCutterPrintMatrix(TorviNia.Core.Templates.CadPartSetTemplateOutput output, System.Collections.Generic.IReadOnlyList<TorviNia.Core.Templates.CadPartSetTemplateOutput> all)
    {
        // Roles missing from AllRoles get index -1 and sort first.
        var roles = TorviNia.Core.Templates.CookieCutterTemplateDefinition.AllRoles.ToList();
        var ordered = all.Where(o => o.Mesh.Vertices.Length > 0).OrderBy(o => roles.IndexOf(o.Role)).ToList();
        // If the requested part is not among the non-empty outputs, it is laid out alone.
        if (!ordered.Any(o => o.Role == output.Role))
            ordered = [output];
        float offset = 0f, target = 0f;
        (System.Numerics.Matrix4x4 Outer, System.Numerics.Vector3 Min, System.Numerics.Vector3 Max) targetFrame = default;
        foreach (var shown in ordered)
        {
            // Bounds come as (Outer, Min, Max), so Item2 and Item3 are Min and Max.
            var frame = PictureFrameOutputBounds(shown);
            if (shown.Role == output.Role)
            {
                targetFrame = frame;
                // This part's minimum X is placed at the running offset; if several parts share
                // the role, the last one decides.
                target = offset - frame.Item2.X;
            }
            // Each part advances the offset by its width plus a gap of 10.
            offset += frame.Item3.X - frame.Item2.X + 10f;
        }
        // span drops the trailing gap: widths 30 and 20 give offset 70 and span 60, so after
        // centring the row runs -30..0 and 10..30.
        var span = Math.Max(0f, offset - 10f);
        // The layout translation applies after Outer; it also centres the part in Y and rests its
        // minimum Z on 0.
        return targetFrame.Outer
            * System.Numerics.Matrix4x4.CreateTranslation(target - span / 2f, -(targetFrame.Min.Y + targetFrame.Max.Y) / 2f, -targetFrame.Min.Z);
    }

    // 3D の見方で、各部品のオブジェクトに掛ける変換を集める。
    internal System.Collections.Generic.Dictionary<System.Guid, System.Numerics.Matrix4x4> CookieCutterObservationTransforms(TorviNia.Core.Models.CadDocument document)
    {
        var result = new System.Collections.Generic.Dictionary<System.Guid, System.Numerics.Matrix4x4>();
        // Nothing is moved in use mode, in 2D modes, without an edit or without document items.
        if (this._ccsEdit is null || this._ccsViewMode == "use" ||
            this.IsCookieCutter2DView(this._ccsViewMode) || document.Items is not { } observedItems)
            return result;
        var observed = this.CookieCutterObservedInstance(document);
        // Only instances of the stamp template are handled.
        if (observed?.TemplateId != "craft.cookie-cutter-stamp")
            return result;
        var model = this.CookieCutterDisplayedModel(observed);
        if (model is null)
        {
            // With no displayed model yet, WarmCookieCutter is called for the instance and this
            // pass returns no transforms.
            this.WarmCookieCutter(observed);
            return result;
        }
        if (!model.Drawable)
            return result;
        var origin = observed.Origin;
        // When a diagnostic attempt has a mesh for a role, that mesh and its pose replace the
        // output's own, so the layout uses the geometry actually shown.
        var all = observed.Outputs
            .Select(x => (this._ccsDiagnostic is { } attempt && attempt.Meshes.TryGetValue(x.Role, out var shownMesh)) ? x with { Mesh = shownMesh, PrintFrame = attempt.Poses[x.Role] } : x)
            .ToList();
        foreach (var shown in all)
        {
            var userMatrix = CookieCutterMemberMatrix(shown, model, this._ccsViewMode, this._ccsProgress, all);
            // Parts with no shift or no matching document item are left unchanged.
            if (userMatrix is not { } shift || observedItems.FirstOrDefault(i => i.Id == shown.ItemId) is not { } holder)
                continue;
            // The composed matrix is the item's edit pose relative to its source frame; if it
            // cannot be inverted, it cannot be undone, so the part is skipped.
            var composed = PoseMatrix(holder.EditPose.Compose(holder.SourceFrame.Inverse()));
            if (!System.Numerics.Matrix4x4.Invert(composed, out var inverse))
                continue;
            // Applied to row vectors left to right, it undoes the item pose, moves the instance
            // origin to zero, applies the shift, moves back and reapplies the pose, so the shift
            // acts in the instance frame.
            var matrix = inverse * System.Numerics.Matrix4x4.CreateTranslation((float)-origin.X, (float)-origin.Y, (float)-origin.Z)
                * shift * System.Numerics.Matrix4x4.CreateTranslation((float)origin.X, (float)origin.Y, (float)origin.Z) * composed;
            // Every document object of the item gets the same matrix.
            foreach (var geometry in document.Objects.Where(x => x.ItemId == shown.ItemId))
                result[geometry.Id] = matrix;
        }
        return result;
    }
}
