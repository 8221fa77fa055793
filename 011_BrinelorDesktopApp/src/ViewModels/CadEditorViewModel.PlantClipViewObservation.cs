/*
 * Handles the plant-clip observation views: mapping a viewport hit to a named region of the clip,
 * keeping the view mode and region valid for the displayed model's style, building the "observe"
 * panel block, and computing per-object transforms for the path, explode and print modes. A click
 * travels through LocatePlantClipRegionAt into SelectPlantClipRegion. A style or model change goes
 * through NormalizePlantClipView, which clears the section cache, rebuilds the panel and schedules
 * a preview refresh. PlantClipObservationTransforms asks PlantClipMemberMatrix for each output's
 * local move and wraps it into the item's frame. The view fields _pclViewMode, _pclProgress,
 * _pclReference, _pclTranslucent, _pclSection and _pclRegion are shared by all of these.
 */
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using Brinelor.Desktop.Workspace;
using System.Linq;
using TorviNia.Geometry.Templates.PlantClip;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.ViewModels
{
    public sealed partial class CadEditorViewModel : ObservableObject
    {
        /// <summary>
        /// Distance the closure is pushed along the model's local Y axis in explode mode.
        /// </summary>
        internal const double BearingHousingExplodeGap = 14;
        /// <summary>
        /// Reference level: 0 hides the reference, 1 shows it strong, any other value faint. The
        /// chip counts as active above 0, and ResetPlantClipView restores 2.
        /// </summary>
        private int _pclReference = 2;

        private void LocatePlantClipRegionAt(Guid objectId, WorkspacePoint3 hit)
        {
            // Clicks are ignored in the moving views (path, explode, print), since the shown
            // geometry there is displaced from the model.
            if (_pclEdit == null || _pclPanel == null || _pclViewMode is not ("assembly" or "body" or "closure" or "section" or "bare")) return;
            var document = _session.PreviewDocument;
            if (document.Objects.FirstOrDefault(o => o.Id == objectId)?.ItemId is not { } itemId) return;
            // Reverse lookup from item id to role; an unknown item yields a default pair whose
            // null key ends the method.
            if (_pclItemIds.FirstOrDefault(x => x.Value == itemId).Key is not { } role) return;
            if (document.Items?.FirstOrDefault(i => i.Id == itemId) is not { } item) return;
            var shown = PlantClipObservedInstance(document);
            var model = PlantClipDisplayedModel(shown);
            if (shown is null || model?.Shape is not { } shape) return;
            // Any hit on the closure part selects the whole closure region without checking its
            // position.
            if (role == "closure") { SelectPlantClipRegion("closure"); return; }
            // Undoes the item's edit pose relative to its source frame; a singular pose leaves the
            // selection unchanged.
            if (!Matrix4x4.Invert(PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse())), out var inverse)) return;
            var raw = Vector3.Transform(new((float)hit.X, (float)hit.Y, (float)hit.Z), inverse);
            // Removes the instance origin, then undoes the model placement, so p is in the model's
            // own axes where the shape dimensions apply.
            var p = model.Placement.Inverse().Point(new(raw.X - shown.Origin.X, raw.Y - shown.Origin.Y, raw.Z - shown.Origin.Z));
            // Slot test with a 0.3 tolerance. With h = 4 and a slot at X = 10, p.X must lie within
            // 7.7 to 12.3, and p.Z within ZA − 0.3 to ZB + 0.3. With no H, no slot is ever hit.
            bool IsSlot() => shape.H is { } h && shape.Slots.Any(s => Math.Abs(p.X - s.X) <= h / 2 + .3) && p.Z >= shape.ZA - .3 && p.Z <= shape.ZB + .3;
            var slotHit = IsSlot();
            // Radial is the distance from the local Z axis, and longitudinal is the distance from
            // a parallel axis shifted by P along X.
            var radial = Math.Sqrt(p.X * p.X + p.Y * p.Y);
            var longitudinal = Math.Sqrt((p.X - shape.P) * (p.X - shape.P) + p.Y * p.Y);
            // S01 gives "ear" for slot hits or points past Ro + 0.3 in X, else "cavity". S02 gives
            // "cavity" within Ro + 0.3 radially, else "bridge". Other styles give slot, then
            // saddle (radial within Rc + 0.3 or longitudinal within Rp + 0.3, so Rc = 5 accepts
            // radial 5.2), then seat.
            var region = shape.Style switch
            {
                "S01" => slotHit || shape.Ro is { } outside && p.X > outside + .3 ? "ear" : "cavity",
                "S02" => shape.Ro is { } ro && radial <= ro + .3 ? "cavity" : "bridge",
                _ => slotHit ? "slot" : radial <= shape.Rc + .3 || longitudinal <= shape.Rp + .3 ? "saddle" : "seat"
            };
            SelectPlantClipRegion(region);
        }

        private void NormalizePlantClipView(CadPartSetTemplateInstance shown)
        {
            // Mode and region are corrected only when a drawable model exists; otherwise the
            // current choices are kept until one is built.
            if (PlantClipDisplayedModel(shown) is { Drawable: true } model)
            {
                // A mode the style doesn't offer falls back to "assembly".
                if (!PlantClipViewAvailable(_pclViewMode, model.Style)) { _pclViewMode = "assembly"; OnPropertyChanged(nameof(PlantClipViewMode)); }
                // Drops a selected region that the style's region list no longer contains.
                if (_pclRegion is { } keep && !PlantClipRegions(new Dictionary<string, TemplateParameterValue> { ["style"] = new TemplateEnumValue(model.Style) }).Contains(keep)) { _pclRegion = null; OnPropertyChanged(nameof(PlantClipRegion)); }
            }
            // Cached section geometry belongs to the previous model, so it is cleared before the
            // panel and preview are rebuilt.
            _pclSectionCache.Clear();
            RefreshPlantClipObservation();
            SchedulePreviewRefresh(true);
        }

        /// <summary>
        /// Restores every view default and raises a notification for each bound property, including
        /// IsPlantClipReferenceShown, which depends on the reference level.
        /// </summary>
        private void ResetPlantClipView()
        { _pclViewMode = "assembly"; _pclProgress = 0; _pclReference = 2; _pclTranslucent = false; _pclSection = "band"; _pclRegion = null; _pclSectionCache.Clear(); OnPropertyChanged(nameof(PlantClipViewMode)); OnPropertyChanged(nameof(PlantClipProgress)); OnPropertyChanged(nameof(PlantClipReferenceLevel)); OnPropertyChanged(nameof(IsPlantClipReferenceShown)); OnPropertyChanged(nameof(IsPlantClipTranslucent)); OnPropertyChanged(nameof(PlantClipSection)); OnPropertyChanged(nameof(PlantClipRegion)); }
        /// <summary>
        /// Unknown modes get the assembly label, so a missing text key can't come from an
        /// unexpected mode string.
        /// </summary>
        private static string PlantClipViewName(string mode) => UiTexts["PlantClip.View." + (PlantClipViewModes.Contains(mode) ? mode : "assembly")];
        /// <summary>
        /// An unknown section id falls back to the first plane the generator returns.
        /// </summary>
        private static PlantClipSectionPlane PlantClipCurrentPlane(PlantClipModel model, string section) { var planes = PlantClipGenerator.SectionPlanes(model); return planes.FirstOrDefault(p => p.Id == section) ?? planes[0]; }

        private void RefreshPlantClipObservation()
        {
            if (_pclPanel is not { } locale || _pclEdit is not { } edit) return;
            // A pending result takes precedence over the committed instance.
            var shown = _pclResult ?? edit.Committed;
            var model = PlantClipDisplayedModel(shown);
            // Without a built model, the style is resolved from the current parameter values, so
            // the mode chips can still be filtered.
            var style = model?.Style ?? PlantClipParameterResolver.Style(PlantClipValues());
            const string key = "observe";
            var block = PclBlock(key);
            var chips = new List<DeskPlateChip>();
            chips.AddRange(PlantClipViewModes.Where(mode => PlantClipViewAvailable(mode, style)).Select(mode => new DeskPlateChip(PlantClipViewName(mode), "", "Design.PlantClip.View." + mode, new RelayCommand(() => SetPlantClipViewMode(mode)), mode == _pclViewMode)));
            var onPath = _pclViewMode == "path";
            // Step chips exist only in path mode with a path plan. Each step percentage is
            // rounded, so 37.6 becomes 38 and shows as "38%", and it is marked active only when
            // progress equals that value exactly.
            if (onPath && model is { Path: not null }) chips.AddRange(PlantClipPathPlan.Actions(model.Style).Select(a => (t: a.Item1, p: (int)Math.Round(a.Item2))).Select(a => new DeskPlateChip(UiTexts[PlantClipArgKey("action." + a.t)], a.p + "%", "Design.PlantClip.View.Step." + a.t, new RelayCommand(() => SetPlantClipProgress(a.p)), _pclProgress == a.p)));
            chips.Add(new(CadTexts["PlantClip.View." + (_pclReference == 0 ? "ReferenceHidden" : _pclReference == 1 ? "ReferenceStrong" : "ReferenceFaint")], "", "Viewport.ReferenceOpacity", new RelayCommand(CyclePlantClipReference), _pclReference > 0));
            chips.Add(new(CadTexts["PlantClip.View.Translucent"], "", "Design.PlantClip.View.Translucent", new RelayCommand(() => SetPlantClipTranslucent(!_pclTranslucent)), _pclTranslucent));
            block.Chips = chips;
            var observe = PlantClipViewName(_pclViewMode);
            // The general view rule is always the first notice.
            var notices = new List<DeskPlateNotice> { new(PpNoticeKind.Info, CadTexts["PlantClip.View.Rule"], "Design.PlantClip.View.Rule") };
            if (model is { Drawable: true })
            {
                if (onPath) observe = CadTexts.Format("PlantClip.View.CurrentPath", _pclProgress, PlantClipPathLabel(model, _pclProgress));
                if (_pclViewMode == "section") notices.Add(new(PpNoticeKind.Info, CadTexts["PlantClip.Section.Note." + PlantClipCurrentPlane(model, _pclSection).Id], "Design.PlantClip.View.SectionNote"));
                // In path mode, any non-"ok" pose state is reported, and "hit" is a warning.
                // Outside path mode, a path whose overall view is "hit" reports what blocks it.
                if (onPath && model.PathPose(_pclProgress) is { State: var state } && state != "ok") notices.Add(new(state == "hit" ? PpNoticeKind.Warning : PpNoticeKind.Info, CadTexts["PlantClip.View.PathState." + state], "Design.PlantClip.View.PathState"));
                else if (!onPath && model.Path?.View() is ("hit", var blocked))
                    notices.Add(new(PpNoticeKind.Warning, CadTexts.Format("PlantClip.View.Blocked", blocked), "Design.PlantClip.View.Blocked"));
            }
            // The progress control is created once and reused while in path mode, and removed in
            // other modes.
            if (onPath) (block.Progress ??= new("Design.PlantClip.View.Progress", SetPlantClipProgress)).Show(_pclProgress, CadTexts["PlantClip.View.ProgressPath"]);
            else block.Progress = null;
            block.Lines = [new(CadTexts["PlantClip.View.Current"], observe, "Design.PlantClip.View.Current")];
            if (_pclReference == 0) notices.Add(new(PpNoticeKind.Info, CadTexts["PlantClip.View.ReferenceHiddenNote"], "Design.PlantClip.View.ReferenceHidden"));
            if (_pclViewMode == "explode") notices.Add(new(PpNoticeKind.Info, CadTexts["PlantClip.View.ExplodeNote"], "Design.PlantClip.View.ExplodeNote"));
            if (_pclViewMode == "bare") notices.Add(new(PpNoticeKind.Info, CadTexts["PlantClip.View.BareNote"], "Design.PlantClip.View.BareNote"));
            if (!ShowViewportDimensions) notices.Add(new(PpNoticeKind.Info, CadTexts["PlantClip.View.ReferenceNeedsDimensions"], "Design.PlantClip.View.ReferenceDimensions"));
            if (_pclViewMode == "print") notices.Add(new(PpNoticeKind.Info, CadTexts["PlantClip.View.PrintNote"], "Design.PlantClip.View.PrintNote"));
            if (_pclDiagnostic != null) notices.Add(new(PpNoticeKind.Warning, CadTexts["PlantClip.View.DiagnosticNote"], "Design.PlantClip.View.Diagnostic"));
            block.Notices = notices;
            // Caption and figure fields are cleared so nothing left from earlier contents of this
            // block stays visible.
            block.Caption = "";
            block.Figure = null;
            block.FigureAccent = null;
            block.FigureCaption = "";
            locale.SetBlock(key, block);
        }

        /// <summary>
        /// Returns the local move for one output, or null for no move. tm turns a model-local
        /// offset into a translation along the placement's directions.
        /// </summary>
        internal static Matrix4x4? PlantClipMemberMatrix(CadPartSetTemplateOutput output, PlantClipModel model, string mode, int progress)
        {
            Matrix4x4 tm(double dx, double dy, double dz)
            {
                var t = model.Placement.Direction(new CadVector3(dx, dy, dz));
                return Matrix4x4.CreateTranslation((float)t.X, (float)t.Y, (float)t.Z);
            }
            switch (mode)
            {
                case "path":
                {
                    if (model.Path is not { } plan) break;
                    var pose = model.PathPose(progress);
                    // Path mode moves a part along its kind's U direction scaled by its stroke at
                    // this progress; strokes below 1e-12 give no move.
                    if (plan.Kinds.TryGetValue(
                        output.Role == "closure" ? "closure" : "body", out var kind))
                    {
                        var stroke = output.Role == "closure" ? pose!.Closure : pose!.Body;
                        if (Math.Abs(stroke) >= 1e-12) return tm(kind.U.Item1 * stroke, kind.U.Item2 * stroke, 0);
                    }
                    break;
                }
                case "explode":
                    // Only the closure moves in explode mode, and only when the model has one.
                    return output.Role == "closure" && model.HasClosure ? tm(0, BearingHousingExplodeGap, 0) : null;
                case "print":
                    // Print mode lays out each non-empty mesh on its print pose; empty meshes stay
                    // in place.
                    return output.Mesh.Vertices.Length > 0 ? DeviceStandPrintMatrix(output, 0) : null;
            }
            return null;
        }

        /// <summary>
        /// Maps object ids to transforms. It returns an empty map outside the moving modes, for
        /// other templates, or for undrawable models. When the model isn't built yet, it warms it
        /// so a later call can fill the map.
        /// </summary>
        internal Dictionary<Guid, Matrix4x4> PlantClipObservationTransforms(CadDocument document)
        {
            var result = new Dictionary<Guid, Matrix4x4>();
            if (_pclEdit is null || document.Items is null ||
                _pclViewMode is not ("path" or "explode" or "print"))
                return result;
            var shown = PlantClipObservedInstance(document);
            if (shown?.TemplateId != "garden.plant-clip")
                return result;
            if (PlantClipDisplayedModel(shown) is not { } model)
            {
                WarmPlantClip(shown);
                return result;
            }
            if (!model.Drawable)
                return result;

            var pivot = shown.Origin;
            foreach (var output in shown.Outputs)
            {
                // While a diagnostic holds a mesh for this role, that mesh and its print pose
                // replace the output's own for the matrix calculation.
                var source = _pclDiagnostic is not (_, var meshes, var poses) ||
                    !meshes.TryGetValue(output.Role, out var mesh)
                        ? output
                        : output with
                        {
                            Mesh = mesh,
                            PrintFrame = poses[output.Role]
                        };
                if (PlantClipMemberMatrix(source, model, _pclViewMode, _pclProgress) is not { } matrix) continue;
                var item = document.Items.FirstOrDefault(i => i.Id == output.ItemId);
                if (item is null)
                    continue;
                var workToSource = PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse()));
                if (!Matrix4x4.Invert(workToSource, out var sourceToWork))
                    continue;
                // System.Numerics applies these matrices left to right. Points leave the item
                // frame, are shifted so the instance origin is the pivot, get the member move, and
                // are then shifted back and returned to the item frame.
                var transform = sourceToWork *
                    Matrix4x4.CreateTranslation((float)-pivot.X, (float)-pivot.Y, (float)-pivot.Z) *
                    matrix *
                    Matrix4x4.CreateTranslation((float)pivot.X, (float)pivot.Y, (float)pivot.Z) *
                    workToSource;
                // Every object belonging to the output's item gets the same transform.
                foreach (var obj in document.Objects.Where(x => x.ItemId == output.ItemId))
                    result[obj.Id] = transform;
            }
            return result;
        }
    }
}
