/*
 * Handles the observation side of the toothbrush rack editor: picking a seat or cell from a
 * viewport hit, keeping the view mode, focused role and section cache in line with the shown rack
 * instance, rebuilding the "observe" panel block, and computing display transforms for the clean
 * and print modes. A viewport hit is mapped into template plan coordinates by inverting the owning
 * item's pose and is then matched against the layout points. The methods share the fields
 * _tbrViewMode, _tbrProgress, _tbrReference, _tbrTranslucent, _tbrFocusRole and _tbrSectionCache.
 * ToothbrushRackMemberMatrices yields one matrix per role, and ToothbrushRackObservationTransforms
 * wraps those matrices around the template origin in the owning item's frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows.Input;
using Telrabex.SharpEngine.Common;
using Clipper2Lib;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Resolves the picked object to an item and a role, focuses that role, and in use or section
    /// mode also selects the position under the hit point.
    /// </summary>
    private void SelectToothbrushRackPositionAt(Guid objectId, WorkspacePoint3 hit)
    {
        if (_tbrEdit is null || _tbrPanel is null) return;
        var shownDocument = _session.PreviewDocument;
        var shown = ToothbrushRackObservedInstance(shownDocument);
        // The preview document is searched first and the committed document second, so an object
        // present in only one of them still resolves to its item.
        Guid? ownerId = shownDocument.Objects.FirstOrDefault(o => o.Id == objectId)?.ItemId
            ?? _session.Document.Objects.FirstOrDefault(o => o.Id == objectId)?.ItemId;
        string? role;
        Guid itemId;
        if (ownerId is { } owner)
        {
            itemId = owner;
            // Reverse lookup of the role whose stored item id equals the owner; when no entry
            // matches, role stays null and the method returns below.
            role = _tbrItemIds!.FirstOrDefault(p => p.Value == owner).Key;
        }
        else if (shown is not null && ToothbrushRackDraftReplacesMembers(shown)
            && ToothbrushRackDisplayedOutputs(shown).FirstOrDefault(o => o.ItemId == objectId) is { } member)
        {
            // When the draft replaces the members, the pose comes from the draft's pose output
            // item rather than from the picked object's own item.
            itemId = TemplateDraftPoseOutput(shownDocument, shown).ItemId;
            role = member.Role;
        }
        else return;
        if (role is null) return;
        // The drip tray has no positions, so picking it only focuses its role.
        if (role == "dripTray")
        {
            FocusToothbrushRackRole(role);
            return;
        }
        if (role != _tbrFocusRole) FocusToothbrushRackRole(role);
        // Only in "use"/"section" does a pick move the position, and only
        // when the picked item is part of the shown document.
        if (_tbrViewMode is not ("use" or "section")
            || shownDocument.Items?.FirstOrDefault(i => i.Id == itemId) is not { } draft) return;
        var model = ToothbrushRackDisplayedModel(shown);
        if (shown is null || model?.Layout is not { } layout) return;
        // EditPose composed with the inverse SourceFrame is the item's device frame, and its
        // inverse carries world points into the template plan; a singular matrix leaves the pick
        // unhandled.
        if (!Matrix4x4.Invert(PoseMatrix(draft.EditPose.Compose(draft.SourceFrame.Inverse())),
            out var toTemplate)) return;
        var local = Vector3.Transform(new Vector3((float)hit.X, (float)hit.Y, (float)hit.Z), toTemplate);
        // Plan coordinates are taken relative to the template origin and Z is dropped, matching
        // the layout's X/Y points.
        var x = local.X - shown.Origin.X;
        var y = local.Y - shown.Origin.Y;
        var id = ToothbrushRackPositionAt(model, layout, x, y);
        if (id is null) return;
        SelectToothbrushRackPosition(id);
        // From the tray tab, the holes tab is opened for the picked position.
        if (_tbrPanel is { } panel && panel.SelectedTab?.Id == "tray"
            && panel.VisibleTabs.FirstOrDefault(t => t.Id == "holes") is { } holesTab)
            panel.SelectedTab = holesTab;
        // The status is passed as a lambda, so the text is formatted again with the current
        // culture whenever it is shown.
        _tbrPanel?.SetLocalizedStatus(
            () => CadTexts.Format("ToothbrushRack.Host.PositionPicked", model.LabelOf(id)));
    }

    /// <summary>The position a point of the template plan lands on: the nearest round seat within its
    /// reach, or the first cell whose opening reaches the point in a cell holder.</summary>
    internal static string? ToothbrushRackPositionAt(ToothbrushRackModel model, ToothbrushRackLayout layout, double x, double y)
    {
        string? picked = null;
        var best = double.PositiveInfinity;
        foreach (var point in layout.Points)
        {
            if (!model.Slots.TryGetValue(point.Id, out var slot)) continue;
            // In a cell holder the first cell that reaches the point wins, with no
            // nearest-distance comparison.
            if (model.Form == "cells")
            {
                // Example: CellWidth 20 and Divider 4 give a reach of 12, so a cell centred at
                // X=30 accepts x from 18 to 42; a non-finite width counts as 0.
                var reach = (double.IsFinite(point.CellWidth) ? point.CellWidth : 0) / 2 + layout.Divider / 2;
                // The negated comparisons also reject NaN coordinates, because any comparison with
                // NaN is false.
                if (!(Math.Abs(x - point.X) <= reach) || !(Math.Abs(y) <= model.Hd)) continue;
                return point.Id;
            }
            // Example: Dtop 18, D 16, Dt 20 and RingWall 2 give max(18/2+1, 20/2+2) = max(10, 12)
            // = 12.
            var radius = Math.Max(Math.Max(slot.Dtop, slot.D) / 2 + 1, slot.Dt / 2 + model.RingWall);
            var distance = Math.Sqrt((x - point.X) * (x - point.X) + (y - point.Y) * (y - point.Y));
            // The strict less-than keeps the earlier layout point when two seats are equally near.
            if (distance <= radius && distance < best) { picked = point.Id; best = distance; }
        }
        return picked;
    }

/// <summary>
/// If the style does not offer the current mode, the view falls back to "use". If the focused role
/// is not displayed, focus moves to the first displayed role. Section cache entries whose mesh has
/// changed are dropped, and a preview refresh is then scheduled.
/// </summary>
private void NormalizeToothbrushRackView(CadPartSetTemplateInstance? shown)
    {
        var style = ToothbrushRackDisplayedStyle(shown);
        // With no displayed style the current mode is kept as it is.
        if (style is not null
            && !ToothbrushRackViewModes(style).Contains(_tbrViewMode)) SetToothbrushRackViewMode("use");
        if (shown is not null)
        {
            var keep = ToothbrushRackDisplayedOutputs(shown).Select(o => o.Role).ToArray();
            // An instance with no displayed outputs leaves the focus role unchanged.
            if (keep.Length > 0 && !keep.Contains(_tbrFocusRole))
            {
                _tbrFocusRole = keep[0];
                OnPropertyChanged(nameof(ToothbrushRackFocusRole));
                RefreshViewportDimensions();
            }
        }
        // The keys are copied so that entries can be removed while looping.
        foreach (var role in _tbrSectionCache.Keys.ToArray())
        {
            var output = shown?.Output(role);
            // An entry survives only if its role is still output and its stored key begins with
            // that output's current mesh fingerprint.
            if (output is null || !_tbrSectionCache[role].Item1.StartsWith(output.MeshFingerprint, StringComparison.Ordinal))
                _tbrSectionCache.Remove(role);
        }
        SchedulePreviewRefresh(true);
    }

    /// Back to the first view of a rack.
    private void ResetToothbrushRackView()
    {
        _tbrViewMode = "use";
        _tbrProgress = 0;
        _tbrReference = 35;
        _tbrTranslucent = false;
        _tbrSectionCache.Clear();
        OnPropertyChanged(nameof(ToothbrushRackViewMode));
        OnPropertyChanged(nameof(ToothbrushRackProgress));
        OnPropertyChanged(nameof(ToothbrushRackReferenceLevel));
        OnPropertyChanged(nameof(IsToothbrushRackReferenceShown));
        OnPropertyChanged(nameof(IsToothbrushRackTranslucent));
    }

    /// <summary>
    /// Rebuilds the whole observe block on each call from the unsaved result, or from the committed
    /// rack when there is none.
    /// </summary>
    private void RefreshToothbrushRackObservation()
    {
        if (_tbrPanel is null || _tbrEdit is null) return;
        var shown = _tbrResult ?? _tbrEdit.Committed;
        // When no displayed style exists, the style parameter from the current values decides
        // which modes are offered.
        var styleModes = ToothbrushRackViewModes(ToothbrushRackDisplayedStyle(shown)
                         ?? ToothbrushRackParameterResolver.E(ToothbrushRackValues(), "style"));
        var block = TbrBlock("observe");
        var chips = new List<DeskPlateChip>();
        // One chip per offered mode, marked active for the current mode; any mode outside the four
        // named ones uses the Use icon key.
        chips.AddRange(styleModes.Select(mode => new DeskPlateChip(
            CadTexts["ToothbrushRack.View." + mode],
            "",
            "Viewport.ObserveMode." + mode switch { "section" => "Section", "pull" => "Pull", "clean" => "Clean", "print" => "Print", _ => "Use" },
            new RelayCommand(() => SetToothbrushRackViewMode(mode)),
            mode == _tbrViewMode)));
        // Step chips are added only while pulling or cleaning, and the one equal to the current
        // progress is active.
        if (_tbrViewMode is "pull" or "clean")
            chips.AddRange((_tbrViewMode == "pull" ? ToothbrushRackPullSteps : ToothbrushRackCleanSteps).Select(
                step => new DeskPlateChip(step + "%", "", "Design.ToothbrushRack.View.Step." + step,
                    new RelayCommand(() => SetToothbrushRackProgress(step)), _tbrProgress == step)));
        // Reference level 0 reads as hidden, 70 as strong and any other positive level as
        // standard; the chip is active whenever the reference is shown.
        chips.Add(new DeskPlateChip(_tbrReference > 0 ? CadTexts[_tbrReference == 70 ? "ToothbrushRack.View.ReferenceStrong" : "ToothbrushRack.View.ReferenceStandard"] : CadTexts["ToothbrushRack.View.ReferenceHidden"], "", "Viewport.ReferenceOpacity", new RelayCommand(CycleToothbrushRackReference), _tbrReference > 0));
        chips.Add(new DeskPlateChip(CadTexts["ToothbrushRack.View.Translucent"], "", "Design.ToothbrushRack.View.Translucent", new RelayCommand(() => SetToothbrushRackTranslucent(!_tbrTranslucent)), _tbrTranslucent));
        block.Chips = chips;
        var model = ToothbrushRackDisplayedModel(shown);
        var current = CadTexts["ToothbrushRack.View." + _tbrViewMode];
        var notices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, CadTexts["ToothbrushRack.View.Rule"], "Design.ToothbrushRack.View.Rule")
        };
        if (model is not null && model.HasGeometry)
        {
            var label = model.LabelOf(_tbrPosition);
            if (_tbrViewMode == "pull")
            {
                // A pull state of off or unknown has no movement to show, so the PullUnknown
                // notice replaces the current pull text.
                if (model.Pull.TryGetValue(_tbrPosition, out var pull) && pull.State is not ("off" or "unknown"))
                {
                    current = CadTexts.Format("ToothbrushRack.View.CurrentPull", label, _tbrProgress,
                        ToothbrushRackPullLabel(model, _tbrPosition, _tbrProgress));
                    notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts.Format("ToothbrushRack.View.PullSamples", pull.Samples), "Design.ToothbrushRack.View.Samples"));
                }
                else notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts.Format("ToothbrushRack.View.PullUnknown", label), "Design.ToothbrushRack.View.PullUnknown"));
            }
            else if (_tbrViewMode == "clean" && model.Tray is { } tray)
            {
                current = CadTexts.Format("ToothbrushRack.View.CurrentClean", _tbrProgress,
                    ToothbrushRackCleanLabel(model, _tbrProgress));
                notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts.Format("ToothbrushRack.View.CleanSamples", tray.LiftSamples), "Design.ToothbrushRack.View.Samples"));
            }
            // The section text key is built from the form (cell or hole) plus a "Single" suffix
            // when the model is not Two.
            if (_tbrViewMode == "section")
                notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                    CadTexts.Format((model.Form == "cells" ? "ToothbrushRack.View.SectionCell" : "ToothbrushRack.View.SectionHole")
                        + (model.Two ? "" : "Single"), label), "Design.ToothbrushRack.View.SectionNote"));
        }
        if (_tbrViewMode is "pull" or "clean")
        {
            (block.Progress ??= new DeskPlateProgress("Design.ToothbrushRack.View.Progress", SetToothbrushRackProgress))
                .Show(_tbrProgress, CadTexts[_tbrViewMode == "pull" ? "ToothbrushRack.View.ProgressPull" : "ToothbrushRack.View.ProgressClean"]);
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["ToothbrushRack.View.ProcessDimensions"], "Design.ToothbrushRack.View.ProcessDimensions"));
        }
        else block.Progress = null;
        block.Lines = [new DeskPlateLine(CadTexts["ToothbrushRack.View.Current"], current, "Design.ToothbrushRack.View.Current")];
        if (_tbrReference == 0)
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["ToothbrushRack.View.ReferenceHiddenNote"], "Design.ToothbrushRack.View.ReferenceHidden"));
        if (!ShowViewportDimensions)
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["ToothbrushRack.View.ReferenceNeedsDimensions"], "Design.ToothbrushRack.View.ReferenceDimensions"));
        if (_tbrViewMode == "print")
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["ToothbrushRack.View.PrintNote"], "Design.ToothbrushRack.View.PrintNote"));
        if (_tbrDiagnostic is not null)
            notices.Add(new DeskPlateNotice(PpNoticeKind.Warning, CadTexts["ToothbrushRack.View.DiagnosticNote"], "Design.ToothbrushRack.View.Diagnostic"));
        block.Notices = notices;
        block.Caption = "";
        // The block carries no figure in observation, so any earlier figure is cleared.
        block.Figure = null; block.FigureAccent = null; block.FigureCaption = "";
        _tbrPanel.SetBlock("observe", block);
    }

    /// <summary>Where the assembly's parts belong in the shown movement: the rack and drip tray poses while
    /// cleaning, each part laid out side by side for printing; other modes move nothing.</summary>
    internal static Dictionary<string, Matrix4x4> ToothbrushRackMemberMatrices(
        IReadOnlyList<CadPartSetTemplateOutput> outputs, ToothbrushRackModel model, string mode, int progress)
    {
        // Keys are role names compared ordinally; modes other than clean and print return an empty
        // map, which leaves every part in place.
        var result = new Dictionary<string, Matrix4x4>(StringComparer.Ordinal);
        if (mode == "clean" && model.Tray is not null)
        {
            // Rack and drip tray are both carried to the same instant of cleaning.
            var pose = model.CleanPose(progress);
            result["rack"] = Matrix4x4.CreateTranslation((float)pose.Rack.X, (float)pose.Rack.Y, (float)pose.Rack.Z);
            result["dripTray"] = Matrix4x4.CreateTranslation((float)pose.Tray.X, (float)pose.Tray.Y, (float)pose.Tray.Z);
        }
        else if (mode == "print")
        {
            // Each part in its print orientation, placed along X with a 10 mm gap to the previous one.
            var shelf = double.NaN;
            foreach (var output in outputs)
            {
                // Parts with no vertices are skipped and do not advance the shelf.
                if (output.Mesh.Vertices.Length == 0) continue;
                var matrix = DeviceStandPrintMatrix(output, 0);
                var at = output.Mesh.Vertices.Select(v =>
                    Vector3.Transform(new Vector3((float)v.Position.X, (float)v.Position.Y, (float)v.Position.Z), matrix));
                var left = at.Min(p => p.X);
                var right = at.Max(p => p.X);
                // Example: a first part spanning X 0..50 sets shelf to 50; a second spanning
                // -5..35 is shifted by 50+10+5=65 to 60..100, and shelf becomes 50+10+40=100.
                if (!double.IsNaN(shelf)) matrix *= Matrix4x4.CreateTranslation((float)(shelf + 10 - left), 0, 0);
                result[output.Role] = matrix;
                shelf = double.IsNaN(shelf) ? right : shelf + 10 + (right - left);
            }
        }
        return result;
    }

    /// Display transforms that carry the rack's parts into the shown movement, by design item or by object,
    /// around the template origin in the owning item's frame. The document itself is not changed.
    internal Dictionary<Guid, Matrix4x4> ToothbrushRackObservationTransforms(CadDocument document)
    {
        var poses = new Dictionary<Guid, Matrix4x4>();
        // Only the clean and print modes move anything; every other case returns an empty map.
        if (_tbrEdit is null || _tbrViewMode is not ("clean" or "print") || document.Items is null) return poses;
        var shown = ToothbrushRackObservedInstance(document);
        if (shown?.TemplateId != "kitchen-bath.toothbrush-rack") return poses;
        var model = ToothbrushRackDisplayedModel(shown);
        // When the model is not available yet, WarmToothbrushRack is called with the instance's
        // parameters and no transforms are returned on this call.
        if (model is null) { WarmToothbrushRack(shown.Parameters); return poses; }
        if (!model.HasGeometry) return poses;
        var printed = ToothbrushRackDisplayedOutputs(shown);
        var matrices = ToothbrushRackMemberMatrices(printed, model, _tbrViewMode!, _tbrProgress);
        var items = document.Items.ToDictionary(i => i.Id);
        foreach (var output in printed)
        {
            if (!matrices.TryGetValue(output.Role, out var m)) continue;
            // An output whose item id is not a document item counts as adopted and borrows the
            // draft's pose output item for its frame.
            var adopted = !items.ContainsKey(output.ItemId);
            if (!items.TryGetValue(adopted ? TemplateDraftPoseOutput(document, shown!).ItemId : output.ItemId,
                    out var item)) continue;
            var deviceFrame = PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse()));
            if (!Matrix4x4.Invert(deviceFrame, out var toPlan)) continue;
            var pivot = shown.Origin;
            // With System.Numerics row vectors this reads left to right: from world into the plan,
            // pivot to origin, apply the member matrix, pivot back, then return to world.
            var movement = toPlan * Matrix4x4.CreateTranslation((float)-pivot.X, (float)-pivot.Y, (float)-pivot.Z) * m
                * Matrix4x4.CreateTranslation((float)pivot.X, (float)pivot.Y, (float)pivot.Z) * deviceFrame;
            // A part without its own design item is posed by its id; otherwise every object of its item moves.
            if (adopted) poses[output.ItemId] = movement;
            else foreach (var part in document.Objects.Where(x => x.ItemId == output.ItemId)) poses[part.Id] = movement;
        }
        return poses;
    }
}
