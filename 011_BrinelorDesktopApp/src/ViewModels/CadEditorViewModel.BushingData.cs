/*
 * Poses, dims and hit-tests the observed bushing template instance in the 3D workspace preview.
 * BushingMemberMatrix chooses a model-space transform from the view mode and progress.
 * BushingObservationTransforms places that matrix between each output item's pose and the instance
 * origin, giving one workspace matrix per object. ProjectBushingObservation applies those matrices
 * to a snapshot, swaps in diagnosed meshes and greys the bushing when its result is not usable.
 * BushingRegionAtCore undoes the same chain to classify a picked point with BushingRegionOf. The
 * card chips and lines read the same _bshViewMode and _bshProgress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Bushing;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// CADエディター ViewModel の機能分割部分。
/// ブシュの見せ方バー・工程バー・工程ブロックはここへ分けた。2D・3Dの断面まで広げず、
/// 状態と見せ方バーの分割を目的とする（task 47P）。
/// </summary>
public sealed partial class CadEditorViewModel
{
    /// <summary>見せ方に応じた部材の変形。</summary>
    internal static Matrix4x4? BushingMemberMatrix(
        BushingEvaluation model, string mode, int progress)
    {
        // A null result means the member stays at its saved place. That is the result for an
        // undrawable model, a 2D view, "whole" and "apart".
        if (!model.Drawable || IsBushing2DView(mode) || (mode == "whole" || mode == "apart")) return null;
        if (mode == "print")
        {
            // System.Numerics matrices use row vectors, so the product applies left to right. The
            // placement point is moved to the origin first, then the bed rotation, then the bed
            // shift.
            var bed = BushingPrintLayout(model);
            return bed == null ? null
                : Matrix4x4.CreateTranslation(-BushingPlacementOf(model))
                * bed.Rotation * Matrix4x4.CreateTranslation(bed.Shift);
        }
        // Any other mode (such as "path") takes the key-pose Z offset at the given progress. A
        // failed lookup or a zero offset returns null, so the caller adds no entry.
        var (ok, z) = BushingKeyPose(model, "bushing", mode, progress);
        return ok && z != 0 ? Matrix4x4.CreateTranslation(0, 0, (float)z) : null;
    }

    internal Dictionary<Guid, Matrix4x4> BushingObservationTransforms(CadDocument document)
    {
        // Maps object id to a workspace matrix; an empty map leaves the snapshot untouched.
        Dictionary<Guid, Matrix4x4> result = [];
        if (_bshViewMode == "whole" || _bshViewMode == "apart"
            || IsBushing2DView(_bshViewMode) || document.Items is null) return result;
        var instance = BushingObservedInstance(document);
        if (instance?.TemplateId != "engineering-parts.bushing") return result;
        var model = BushingDisplayedModel(instance);
        // With no model yet, the instance is passed to WarmBushing and nothing is posed on this
        // call.
        if (model is null) { WarmBushing(instance); return result; }
        if (!model.Drawable || BushingMemberMatrix(model, _bshViewMode, _bshProgress) is not { } memberAbsolute)
            return result;
        var itemZero = instance.Origin;
        foreach (var output in instance.Outputs)
        {
            if (document.Items.FirstOrDefault(i => i.Id == output.ItemId) is not { } item) continue;
            // apply maps model coordinates into the workspace. An item whose matrix cannot be
            // inverted is skipped.
            var apply = PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse()));
            if (!Matrix4x4.Invert(apply, out var model2WorkspaceZero)) continue;
            // Maps workspace to model, moves the instance origin to zero, applies the member
            // matrix, then moves back. Example: identity pose with member T(0,0,5) gives
            // T(-o)·T(0,0,5)·T(o) = T(0,0,5), a plain 5-unit lift along Z.
            var core = model2WorkspaceZero * Matrix4x4.CreateTranslation(
                (float)-itemZero.X, (float)-itemZero.Y, (float)-itemZero.Z)
                * memberAbsolute
                * Matrix4x4.CreateTranslation((float)itemZero.X, (float)itemZero.Y, (float)itemZero.Z)
                * apply;
            // Every object of the item gets the same matrix; a later output naming the same item
            // overwrites it.
            foreach (var obj in document.Objects.Where(x => x.ItemId == output.ItemId))
                result[obj.Id] = core;
        }
        return result;
    }

    private ModelWorkspaceSnapshot ProjectBushingObservation(
        CadDocument document, ModelWorkspaceSnapshot snapshot)
    {
        var draft = _bshEdit;
        var instance = BushingObservedInstance(document);
        if (instance?.TemplateId != "engineering-parts.bushing") return snapshot;
        var diagnostic = _bshDiagnostic;
        // all collects the object ids of every output and later decides which meshes are greyed.
        HashSet<Guid> all = [];
        foreach (var output in instance.Outputs)
        {
            var objects = document.Objects
                .Where(x => x.ItemId == output.ItemId).Select(x => x.Id).ToHashSet();
            if (objects.Count == 0) continue;
            all.UnionWith(objects);
            // ② a: 部品の出所。保持している診断結果のメッシュだけを差し替える（task 48A）。
            if (diagnostic is { } diagnosed && output.Role == "bushing")
                snapshot = ReplaceCableOrganizerMesh(snapshot, objects, output.Mesh, diagnosed.Item2, instance.Origin);
        }
        // With no output objects, the snapshot is returned before any posing or dimming.
        if (all.Count == 0) return snapshot;
        var observation = BushingObservationTransforms(document);
        // The transformer's result is marked as a committed view, not an interaction preview.
        if (observation.Count > 0)
            snapshot = WorkspaceInteractionSnapshotTransformer.Apply(snapshot, observation)
                with { IsInteractionPreview = false };
        // Greying happens only when a diagnostic is held, or a draft exists whose current result
        // is unusable, has errors or is stale.
        if (diagnostic is null && !(draft is not null && (!draft.CanUseCurrentResult || draft.DraftErrors.Count > 0 || draft.State == TemplateEditState.Stale)))
            return snapshot;
        // Preview triangles refer to objects by index, not id, so the matching indices are
        // gathered here.
        var hidden = snapshot.Objects
            .Select((o, i) => (o.Id, i)).Where(p => all.Contains(p.Id))
            .Select(p => p.i).ToHashSet();
        // Both meshes and triangles drop to 0.4 opacity. They keep their own colour and fall back
        // to grey only when it is null.
        snapshot = snapshot with
        {
            RenderMeshes = [.. snapshot.RenderMeshes.Select(m => all.Contains(m.ObjectId)
                ? m with { Opacity = 0.4, BaseColorHex = m.BaseColorHex ?? "#9AA6B4" } : m)],
            PreviewTriangles = [.. snapshot.PreviewTriangles.Select(t => hidden.Contains(t.ObjectIndex)
                ? t with { Opacity = 0.4, BaseColorHex = t.BaseColorHex ?? "#9AA6B4" } : t)],
        };
        return snapshot;
    }

    internal static string? BushingRegionOf(BushingEvaluation model, Vector3 p)
    {
        if (!model.Drawable) return null;
        var c = model.Chain;
        // Z is clamped to the chain span, so a point past either end is judged at that end.
        var z = Math.Clamp((double)p.Z, c.ZA, c.ZB);
        var r = Math.Sqrt((double)p.X * p.X + (double)p.Y * p.Y);
        var rin = BushingMechanics.RinAt(c, z);
        // The outer profile side is chosen by the sign of z.
        var rout = BushingMechanics.RoutAt(c, z,
            z < 0 ? BushingProfileSide.Minus : BushingProfileSide.Plus);
        if (!double.IsFinite(rin) || !double.IsFinite(rout)) return null;
        // The midpoint between inner and outer radius splits bore from body. Example: rin 4, rout
        // 10 gives a threshold of 7, so r=5 is bore or chamfer and r=8 is body or flange.
        if (r < (rin + rout) / 2)
        {
            // && binds tighter than ||. Chamfers of 1e-12 or less count as absent.
            if (c.ChamferA > 1e-12 && z < c.ZA + c.ChamferA
                || c.ChamferB > 1e-12 && z > c.ZB - c.ChamferB)
                return "chamfer";
            return "bore";
        }
        // Only for S02: z below -0.05 is flange. Within 0.05 of zero, only a radius beyond R+0.05
        // is flange.
        if (c.IsS02 && (z < -0.05 || z <= 0.05 && r > c.R + 0.05)) return "flange";
        return "body";
    }

    private string? BushingRegionAtCore(Guid objectId, WorkspacePoint3 hit)
    {
        // Works on the preview document, the same one the observed transforms are built from.
        var document = _session.PreviewDocument;
        var instance = BushingObservedInstance(document);
        var model = BushingDisplayedModel(instance);
        if (instance is null || model is null || !model.Drawable || document.Items is null)
            return null;
        var obj = document.Objects.FirstOrDefault(o => o.Id == objectId);
        if (obj?.ItemId is not { } itemId) return null;
        var item = document.Items.FirstOrDefault(i => i.Id == itemId);
        // The hit object's item must be one of this instance's outputs.
        if (item is null || instance.Outputs.All(o => o.ItemId != item.Id)) return null;
        // 観察の変形を戻してから、出所で模型へ。どちらも線形写像の逆。
        var p = new Vector3((float)hit.X, (float)hit.Y, (float)hit.Z);
        var observation = BushingObservationTransforms(document);
        // The observation matrix is undone only when one exists for this object and inverts;
        // otherwise the hit is used as is.
        if (observation.TryGetValue(objectId, out var appliedObservation)
            && Matrix4x4.Invert(appliedObservation, out var inverseObservation))
            p = Vector3.Transform(p, inverseObservation);
        if (!Matrix4x4.Invert(PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse())),
                out var modelAtHit)) return null;
        var q = Vector3.Transform(p, modelAtHit);
        var zero = instance.Origin;
        // Subtracting origin and placement puts the point in the frame BushingRegionOf expects.
        var rel = q - new Vector3((float)zero.X, (float)zero.Y, (float)zero.Z)
            - BushingPlacementOf(model);
        var region = BushingRegionOf(model, rel);
        // A region is reported only if the structure of the spec allows it.
        return region != null
            && BushingRegions(BushingTemplateDefinition.StructureKey(model.Spec.Structure)).Contains(region)
            ? region : null;
    }

    private IReadOnlyList<DeskPlateChip> BushingCardChips(CadPartSetTemplateInstance instance)
    {
        var chips = BushingModeChips("Design.Bushing.Card.View.", _bshEdit is null);
        // Step chips are added only outside editing and in "path" mode.
        if (_bshEdit is not null || _bshViewMode != "path") return chips;
        var model = BushingSavedModel(instance);
        if (model is null || !model.Drawable || model.Path is not { Count: > 0 })
            return chips;
        // One chip per step stop. Clicking one jumps progress to that stop's percent, and it shows
        // as selected while the current progress falls in its step.
        chips.AddRange(BushingStepStops(model.Path).Select(a => new DeskPlateChip(
            BushingArgumentText(model.Path[a.Index].Name), $"{a.Pct}%",
            "Design.Bushing.Card.Step." + a.Index.ToString(System.Globalization.CultureInfo.InvariantCulture),
            new CommunityToolkit.Mvvm.Input.RelayCommand(() => SetBushingProgress(a.Pct)),
            isSelected: BushingTimeline.At(model.Path, _bshProgress).StepIndex == a.Index)));
        return chips;
    }

    private IEnumerable<DeskPlateLine> BushingCardLines(CadPartSetTemplateInstance instance)
    {
        // While editing, the card shows no lines.
        if (_bshEdit is not null) yield break;
        yield return new(BshT("Design.Bushing.View.Current"), BushingViewName(_bshViewMode),
            "Design.Bushing.Card.View.Current");
        var model = BushingSavedModel(instance);
        if (model is null || !model.Drawable) yield break;
        // The progress line appears only when the path has steps.
        if (model.Path.Count > 0)
        {
            yield return new(BshF("Design.Bushing.Card.Now", _bshProgress),
                BushingArgumentText(BushingTimeline.Text(model.Path, _bshProgress)), "Design.Bushing.Card.Now")
            { WrapLabel = true };
        }
        yield return new(BshT("Design.Bushing.Path.Whole"), BushingPathWhole(model), "Design.Bushing.Card.Path")
        { WrapLabel = true };
    }

    /// <summary>観察中のブシュの見せ方をスナップショットへ写す。</summary>
    internal ModelWorkspaceSnapshot ApplyBushingObservation(CadDocument document, ModelWorkspaceSnapshot snapshot)
        => ProjectBushingObservation(document, snapshot);

    /// <summary>当たった点のブシュの部位。</summary>
    private string? BushingRegionAt(Guid objectId, WorkspacePoint3 hit)
        => BushingRegionAtCore(objectId, hit);

    /// <summary>見せ方バーと打診ヒントが棚へ出してよい語彙（task 46D）。</summary>
    private static ViewportDimensionGroupOption[] BushingDimensionGroups => BushingGroupsOfLanguage;

    private Guid? BushingDimensionTarget() => BushingDimensionTargetOf();

    private string BushingDimensionBanner() => BushingDimensionBannerOf();

    /// <summary>
    /// Both dimension builders share one routine: this one passes the chosen group and true, the
    /// reference set passes "dim" and false.
    /// </summary>
    private ViewportDimensionSet BuildBushingDimensionSet(
        CadDocument document, Guid target, string group, bool assembly)
        => BuildBushingDimensions(document, target, group, assembly, _bshViewMode, _bshProgress,
            BushingDraftModel, BushingSavedModel, WarmBushing, true);

    private ViewportDimensionSet BuildBushingReferenceSet(
        CadDocument document, Guid target, bool assembly)
        => BuildBushingDimensions(document, target, "dim", assembly, _bshViewMode, _bshProgress,
            BushingDraftModel, BushingSavedModel, WarmBushing, false);
}
