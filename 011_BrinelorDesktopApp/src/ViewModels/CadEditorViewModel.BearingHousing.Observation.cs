/*
 * Turns a bearing-housing template instance's evaluated model into what the viewport and side card
 * show. In view modes other than "whole" and the 2D views, it computes a per-member transform: a
 * print-layout slot in "print", a key pose at the current progress otherwise. These are applied as
 * per-mesh matrices to the workspace snapshot. The same pass can swap in diagnostic meshes, hide
 * members with no pose on the path, and dim members while a pending edit has errors or is
 * building. Hit points are mapped back through the same transforms and poses so they can be
 * classified into named regions. _brhViewMode, _brhProgress, _brhEdit and _brhDiagnostic are the
 * shared state read throughout, and ResetBearingHousingView returns the view fields to their
 * defaults.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Numerics;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.BearingHousing;
using TorviNia.Geometry.Templates.CookieCutter;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Returns the extra transform for one member, or null when the member stays where the model
    /// puts it. Null covers an undrawable model, a role with no part, a 2D view and "whole";
    /// "print" uses the role's print-layout slot, and every other mode uses the key pose at the
    /// given progress.
    /// </summary>
    internal static System.Numerics.Matrix4x4? BearingHousingMemberMatrix(
        BearingHousingEvaluation model,
        string role,
        string mode,
        int progress
    )
    {
        if (!model.Drawable || model.Part(role) is null || IsBearingHousing2DView(mode))
        {
            return null;
        }

        if (mode == "whole")
        {
            return null;
        }

        if (mode == "print")
        {
            // System.Numerics multiplies row vectors, so the factors apply left to right: undo the
            // model's placement offset, rotate by the slot, then move to the slot. A role with no
            // slot gets null.
            var slot = BearingHousingPrintLayout(model).FirstOrDefault(s => s.Role == role);
            return slot is null
                ? null
                : Matrix4x4.CreateTranslation(-BearingHousingPlacementOf(model))
                    * slot.Rotation
                    * Matrix4x4.CreateTranslation(slot.Shift);
        }

        var (hasPose, shift) = BearingHousingKeyPose(model, role, mode, progress);
        // A missing pose and a zero shift both give null rather than identity, so callers skip
        // that member entirely.
        return hasPose && shift != Vector3.Zero ? Matrix4x4.CreateTranslation(shift) : null;
    }

    /// <summary>
    /// Roles with no key pose at this progress, which the snapshot then hides. Outside "path", or
    /// for an undrawable model, the set is empty.
    /// </summary>
    internal static IReadOnlySet<string> BearingHousingAbsentRoles(
        BearingHousingEvaluation model,
        string mode,
        int progress
    )
    {
        return mode != "path" || !model.Drawable
            ? new HashSet<string>(StringComparer.Ordinal)
            : model
                .Members.Where(role => !BearingHousingKeyPose(model, role, mode, progress).Item1)
                .ToHashSet(StringComparer.Ordinal);
    }

    internal Dictionary<System.Guid, System.Numerics.Matrix4x4> BearingHousingObservationTransforms(
        TorviNia.Core.Models.CadDocument document
    )
    {
        var result = new Dictionary<System.Guid, System.Numerics.Matrix4x4>();
        // Returns an empty map, so nothing is moved, in "whole", in 2D views, or when the document
        // has no items.
        if (_brhViewMode == "whole" || IsBearingHousing2DView(_brhViewMode) || document.Items is null)
            return result;
        var instance = BearingHousingObservedInstance(document);
        if (instance?.TemplateId != "engineering-parts.bearing-housing")
            return result;
        var model = BearingHousingDisplayedModel(instance);
        if (model is null)
        {
            // No displayed model yet: warming is requested and an empty map returned, so members
            // stay in place until a later refresh finds a model.
            WarmBearingHousing(instance);
            return result;
        }
        if (!model.Drawable)
            return result;
        var anchor = instance.Origin;
        foreach (var output in instance.Outputs)
        {
            if (BearingHousingMemberMatrix(model, output.Role, _brhViewMode, _brhProgress) is not { } matrix)
                continue;
            var item = document.Items.FirstOrDefault(i => i.Id == output.ItemId);
            if (item is null)
                continue;
            // The item's edit pose relative to its source frame. An item whose pose cannot be
            // inverted is skipped.
            var editing = PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse()));
            if (!Matrix4x4.Invert(editing, out var inverse))
                continue;
            // Takes world geometry back into the item's frame, applies the member matrix about the
            // instance origin, then reapplies the pose. With identity pose, anchor (10,0,0) and a
            // pure translation (0,5,0), a vertex at (12,0,0) ends at (12,5,0).
            var shift = inverse * Matrix4x4.CreateTranslation(
                    (float)-anchor.X,
                    (float)-anchor.Y,
                    (float)-anchor.Z
                ) * matrix * Matrix4x4.CreateTranslation(
                    (float)anchor.X,
                    (float)anchor.Y,
                    (float)anchor.Z
                ) * editing;
            // Every mesh of the item gets the same matrix; a later output with the same item id
            // overwrites the earlier entry.
            foreach (var mesh in document.Objects.Where(x => x.ItemId == output.ItemId))
                result[mesh.Id] = shift;
        }
        return result;
    }

    /// <summary>
    /// Rewrites the snapshot in a fixed order: diagnostic mesh swaps, member transforms, path
    /// hiding, then edit dimming. It returns the snapshot unchanged for any other template or when
    /// no output has meshes.
    /// </summary>
    private ModelWorkspaceSnapshot ProjectBearingHousingObservation(
        TorviNia.Core.Models.CadDocument document,
        ModelWorkspaceSnapshot snapshot
    )
    {
        var design = _brhEdit;
        var instance = BearingHousingObservedInstance(document);
        if (instance?.TemplateId != "engineering-parts.bearing-housing")
            return snapshot;
        // Captured once so every step below sees the same diagnostic and edit state.
        var diagnostic = _brhDiagnostic;
        var all = new HashSet<System.Guid>();
        var byRole = new Dictionary<string, HashSet<System.Guid>>(StringComparer.Ordinal);
        foreach (var output in instance.Outputs)
        {
            var ids = document
                .Objects.Where(x => x.ItemId == output.ItemId)
                .Select(x => x.Id)
                .ToHashSet();
            // Outputs without meshes stay out of all and byRole, so hiding and dimming never reach
            // them.
            if (ids.Count == 0)
                continue;
            all.UnionWith(ids);
            byRole[output.Role] = ids;
            // Where the diagnostic holds a procedural mesh for this role, it replaces the output's
            // meshes, placed relative to the instance origin.
            if (
                diagnostic is { } current
                && current.Meshes.TryGetValue(output.Role, out var procedural)
            )
                snapshot = ReplaceCableOrganizerMesh(
                    snapshot,
                    ids,
                    output.Mesh,
                    procedural,
                    instance.Origin
                );
        }
        if (all.Count == 0)
            return snapshot;
        var shifts = BearingHousingObservationTransforms(document);
        // The transformed result is marked as not being an interaction preview.
        if (shifts.Count > 0)
            snapshot = WorkspaceInteractionSnapshotTransformer.Apply(
                snapshot,
                shifts
            ) with
            {
                IsInteractionPreview = false,
            };
        if (_brhViewMode == "path" && BearingHousingDisplayedModel(instance) is { Drawable: true } path)
        {
            // Roles missing from byRole add no ids.
            var hidden = BearingHousingAbsentRoles(path, _brhViewMode, _brhProgress)
                .SelectMany(r => byRole.GetValueOrDefault(r) ?? [])
                .ToHashSet();
            if (hidden.Count > 0)
                snapshot = snapshot with
                {
                    Objects = snapshot
                        .Objects.Select(x => hidden.Contains(x.Id) ? x with { IsVisible = false } : x)
                        .ToArray(),
                    PreviewTriangles = snapshot
                        .PreviewTriangles.Where(t =>
                            t.ObjectIndex < 0
                            || t.ObjectIndex >= snapshot.Objects.Count
                            || !hidden.Contains(snapshot.Objects[t.ObjectIndex].Id)
                        )
                        .ToArray(),
                    RenderMeshes = snapshot
                        .RenderMeshes.Where(m => !hidden.Contains(m.ObjectId))
                        .ToArray(),
                };
        }
        // Dimming happens only with no diagnostic, an edit in progress whose current result cannot
        // be used, and either draft errors or a Building state.
        if (
            diagnostic is not null
            || design is null
            || design.CanUseCurrentResult
            || (design.DraftErrors.Count == 0 && design.State != TemplateEditState.Building)
        )
            return snapshot;
        // Preview triangles refer to objects by index rather than id, so member ids are converted
        // to positions first.
        var indices = snapshot
            .Objects.Select((x, i) => (x.Id, i))
            .Where(p => all.Contains(p.Id))
            .Select(p => p.i)
            .ToHashSet();
        // Members are drawn at 0.4 opacity, keeping any existing colour and falling back to a
        // grey.
        return snapshot with
        {
            RenderMeshes =
            [
                .. snapshot.RenderMeshes.Select(m =>
                    all.Contains(m.ObjectId)
                        ? m with
                        {
                            Opacity = 0.4,
                            BaseColorHex = m.BaseColorHex ?? "#9AA6B4",
                        }
                        : m
                ),
            ],
            PreviewTriangles =
            [
                .. snapshot.PreviewTriangles.Select(t =>
                    indices.Contains(t.ObjectIndex)
                        ? t with
                        {
                            Opacity = 0.4,
                            BaseColorHex = t.BaseColorHex ?? "#9AA6B4",
                        }
                        : t
                ),
            ],
        };
    }

    /// <summary>
    /// Classifies a point in the model's own frame into a region name, or null. The checks run in
    /// priority order: fixed answers for "cap" and "ret", then mount-hole rings, then the nearest
    /// cell, then radial reclassification of that cell's zone.
    /// </summary>
    internal static string? BearingHousingRegionOf(
        BearingHousingEvaluation model,
        string role,
        System.Numerics.Vector3 p
    )
    {
        if (!model.Drawable || !model.Cells.TryGetValue(role, out var cells))
            return null;
        var d = model.Chain;
        if (role == "cap")
            return "split";
        if (role == "ret")
        {
            // Tests both mirrored retainer ears at +RetX and -RetX. A point within the ear radius
            // plus 0.5 of either ear axis, measured in X/Z, is "retfix"; a non-finite RetX skips
            // the test, giving "front".
            foreach (var side in new[] { 1.0, -1.0 })
                if (
                    double.IsFinite(d.RetX)
                    && Math.Sqrt(
                        Math.Pow(p.X - side * d.RetX, 2) + Math.Pow(p.Z - d.AxisZ, 2)
                    ) <= d.RetEarR + 0.5
                )
                    return "retfix";
            return "front";
        }
        // Half the larger of the counterbore and hole diameters plus 1.5, with non-finite values
        // counted as 0. A counterbore of 11 and a hole of 6.6 give 5.5 + 1.5 = 7.0.
        var ring =
            Math.Max(
                double.IsFinite(d.MountCbD) ? d.MountCbD : 0.0,
                double.IsFinite(d.MountHoleD) ? d.MountHoleD : 0.0
            ) / 2.0
            + 1.5;
        var horizontal = d.Structure == BearingHousingStructure.S02; // S02: MountPoints gives flange holes in X/Z
        foreach (var m in BearingHousingMechanics.MountPoints(d))
        {
            // The second coordinate of each mount point is compared with Z for S02 and with Y
            // otherwise, matching the comment above.
            var mountDistance = horizontal
                ? Math.Sqrt(Math.Pow(p.X - m.X, 2) + Math.Pow(p.Z - m.V, 2))
                : Math.Sqrt(Math.Pow(p.X - m.X, 2) + Math.Pow(p.Y - m.V, 2));
            if (mountDistance <= ring)
                return "mount";
        }
        string? zone = null;
        var best = double.PositiveInfinity;
        // Distance to each Y segment combines the gap outside [A0, A1] with the outside distance
        // to the section at the clamped Y; points inside count 0. A point 3 above A1 and 4 outside
        // the section scores 5.
        foreach (var layer in cells.YSegments)
        {
            var dy = Math.Max(0.0, Math.Max(layer.A0 - p.Y, p.Y - layer.A1));
            var y = Math.Clamp(p.Y, layer.A0, layer.A1);
            var d2 = Math.Max(
                0.0,
                CookieCutterPlanar.SignedDistance(
                    layer.SectionAt(y),
                    new CookieCutterPoint(p.X, p.Z)
                )
            );
            var total = Math.Sqrt(dy * dy + d2 * d2);
            if (total < best)
            {
                best = total;
                zone = layer.Zone;
            }
        }
        // Uses <= where Y segments use <, so on a tie a Z block wins over any earlier match.
        foreach (var zb in cells.ZBlocks)
            foreach (var layer in zb.Layers)
            {
                var dz = Math.Max(0.0, Math.Max(layer.Z0 - p.Z, p.Z - layer.Z1));
                var d2 = Math.Max(
                    0.0,
                    CookieCutterPlanar.SignedDistance(
                        layer.Region,
                        new CookieCutterPoint(p.X, p.Y)
                    )
                );
                var total = Math.Sqrt(dz * dz + d2 * d2);
                if (total <= best)
                {
                    best = total;
                    zone = zb.Name;
                }
            }
        // Null when the member has no cells at all.
        if (zone is null)
            return null;
        if (zone == "foot")
            return horizontal ? "flange" : "base";
        if (zone.StartsWith("ear", StringComparison.Ordinal))
            return "split";
        // Distance from the bore axis in the X/Z plane. The 0.05 tolerances below keep points
        // lying on a boundary inside the outer region.
        var radial = Math.Sqrt(
            Math.Pow(p.X - d.AxisX, 2) + Math.Pow(p.Z - d.AxisZ, 2)
        );
        if (
            horizontal
            && double.IsFinite(d.FlangeY1)
            && p.Y <= d.FlangeY1 + 0.05
            && radial >= d.Rb - 0.05
        )
            return "flange";
        // Outside structures other than S02, the outer shell on the low-Z side of the axis is
        // reported as "base".
        if (!horizontal && radial >= d.Rb - 0.05 && p.Z < d.AxisZ)
            return "base";
        // Remaining cell zones map to "front" for fs/fsc and "seat" for everything else.
        if (zone is "fs" or "fsc")
            return "front";
        return "seat";
    }

    /// <summary>
    /// Maps a viewport hit back into the model frame used by BearingHousingRegionOf. It undoes the
    /// observation shift, then the item pose, then subtracts the instance origin and placement
    /// offset.
    /// </summary>
    private string? BearingHousingRegionAtCore(
        string role,
        Guid objectId,
        WorkspacePoint3 hit
    )
    {
        var document = _session.PreviewDocument;
        var instance = BearingHousingObservedInstance(document);
        var model = BearingHousingDisplayedModel(instance);
        if (instance is null || model is null || !model.Drawable || document.Items is null)
            return null;
        var itemId = document.Objects.FirstOrDefault(o => o.Id == objectId)?.ItemId;
        var item = itemId is { } id ? document.Items.FirstOrDefault(i => i.Id == id) : null;
        if (item is null)
            return null;
        var point = new System.Numerics.Vector3(
            (float)hit.X,
            (float)hit.Y,
            (float)hit.Z
        );
        // Uses the same transforms the projected snapshot applied, so the hit lines up with the
        // geometry the user actually sees in the current mode.
        if (
            BearingHousingObservationTransforms(document).TryGetValue(objectId, out var shift)
            && Matrix4x4.Invert(shift, out var invertedShift)
        )
            point = Vector3.Transform(point, invertedShift);
        var editing = PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse()));
        if (!Matrix4x4.Invert(editing, out var invertedPose))
            return null;
        var local = Vector3.Transform(point, invertedPose);
        var origin = instance.Origin;
        var relative =
            local
            - new System.Numerics.Vector3(
                (float)origin.X,
                (float)origin.Y,
                (float)origin.Z
            )
            - BearingHousingPlacementOf(model);
        var area = BearingHousingRegionOf(model, role, relative);
        // Only regions that BearingHousingRegionGroup recognises are returned; others become null.
        return area is not null && BearingHousingRegionGroup(area) is not null ? area : null;
    }

    /// <summary>
    /// View-mode chips, plus one chip per path step stop in "path" mode while no edit is open. A
    /// step chip jumps progress to its stop's percent and is marked when the timeline at the
    /// current progress is on that step.
    /// </summary>
    private IReadOnlyList<DeskPlateChip> BearingHousingCardChips(
        CadPartSetTemplateInstance instance
    )
    {
        // True when no edit is in progress, so the saved model describes what is shown.
        var current = _brhEdit is null;
        var chips = BearingHousingModeChips(
            "Design.BearingHousing.Card.View.",
            current
        );
        if (current && _brhViewMode == "path")
        {
            var model = BearingHousingSavedModel(instance);
            if (model?.Drawable == true && model.Path?.Count > 0)
                chips.AddRange(
                    BearingHousingStepStops(model.Path).Select(stop => new DeskPlateChip(
                        BearingHousingArgumentText(
                            BearingHousingStepHead(model.Path[stop.Step].Name)
                        ),
                        $"{stop.Percent}%",
                        $"Design.BearingHousing.Card.Step.{stop.Step.ToString(CultureInfo.InvariantCulture)}",
                        new RelayCommand(() => SetBearingHousingProgress(stop.Percent)),
                        BearingHousingTimeline.At(model.Path, _brhProgress).StepIndex == stop.Step
                    ))
                );
        }
        return chips;
    }

    /// <summary>
    /// Yields nothing while editing. Otherwise it yields the current view, then, for a drawable
    /// saved model, the state at the current progress when the path has steps, followed by the path
    /// summary.
    /// </summary>
    private IEnumerable<DeskPlateLine> BearingHousingCardLines(CadPartSetTemplateInstance instance)
    {
        if (_brhEdit is not null)
            yield break;
        yield return new(
            BrhT("Design.BearingHousing.View.Current"),
            BearingHousingViewName(_brhViewMode),
            "Design.BearingHousing.Card.View.Current"
        );
        var model = BearingHousingSavedModel(instance);
        if (model?.Drawable != true)
            yield break;
        if (model.Path?.Count > 0)
            yield return new(
                BrhF("Design.BearingHousing.Card.Now", _brhProgress),
                BearingHousingArgumentText(
                    BearingHousingTimeline.Text(model.Path, _brhProgress)
                ),
                "Design.BearingHousing.Card.Now"
            )
            {
                WrapLabel = true,
            };
        yield return new(
            BrhT("Design.BearingHousing.Path.Whole"),
            BearingHousingArgumentText(
                BearingHousingTimeline.Summary(model.Path)
            ),
            "Design.BearingHousing.Card.Path"
        )
        {
            WrapLabel = true,
        };
    }

    internal string BearingHousingViewMode => _brhViewMode;

    internal int BearingHousingCurrentProgress => _brhProgress;

    /// <summary>
    /// Returns every view field to its default and clears the overlay and the bar.
    /// </summary>
    private void ResetBearingHousingView()
    {
        _brhViewMode = "whole";
        _brhProgress = 0;
        _brhSection = "";
        _brhLastFieldGroup = "bore";
        _brhBlockSource = null;
        _brhBlockNotice = null;
        _brhBlockStatus = [];
        _brhBlockIssues = [];
        BearingHousingView.ClearOverlay();
        BearingHousingView.ClearBar();
    }

    /// <summary>
    /// Refreshes the bar and overlay first, then asks for a preview refresh so the viewport picks
    /// up the current mode.
    /// </summary>
    private void NormalizeBearingHousingView()
    {
        RefreshBearingHousingObservation();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// Warming is requested only with no edit open, since then the saved result is expected. Bar
    /// and overlay refresh even when instance or model is null.
    /// </summary>
    private void RefreshBearingHousingObservation()
    {
        var instance = BearingHousingObservedInstance(_session.Document);
        var model = BearingHousingDisplayedModel(instance);
        if (_brhEdit is null && instance is not null && model is null)
            WarmBearingHousing(instance);
        RefreshBearingHousingViewBar(instance, model);
        RefreshBearingHousingViewOverlay(instance, model);
    }

    /// <summary>
    /// Does nothing while editing, and refreshes while an instance is observed. Without one, it
    /// resets only when some view field differs from its default, so repeated calls do not trigger
    /// extra preview and dimension refreshes.
    /// </summary>
    private void SyncBearingHousingObservation()
    {
        if (_brhEdit is not null)
            return;
        if (BearingHousingObservedInstance(_session.Document) is not null)
        {
            RefreshBearingHousingObservation();
            return;
        }
        if (
            _brhViewMode == "whole"
            && _brhProgress == 0
            && _brhSection.Length == 0
            && !BearingHousingView.IsOverlay
            && !BearingHousingView.IsBar
        )
            return;
        ResetBearingHousingView();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }
}
