/*
 * Builds the bag-clip "observe" panel block and reshapes the workspace snapshot for the bag-clip
 * view modes (section, path, explode, print, use). RefreshBagClipObservation turns the edit state
 * (_bgcViewMode, _bgcProgress, _bgcReference, _bgcTranslucent, _bgcDiagnostic) into chips,
 * notices, a progress control and a current-view line for the panel. ApplyBagClipObservation reads
 * the same state: it swaps member meshes for draft, section or diagnostic meshes, then moves
 * members with BagClipObservationTransforms, which gets per-role local matrices from
 * BagClipMemberMatrices. Last, it dims members when the view is translucent or only a diagnostic
 * can be shown. Section meshes are cached per role under a fingerprint, and elastic meshes in a
 * small list keyed by source mesh and opening.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.BagClip;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{     private void RefreshBagClipObservation()
    {
        // Without both a panel and an edit session there is nothing to show; the fresh result is
        // preferred, with the committed one as fallback.
        if (_bgcPanel is null || _bgcEdit is null) return;
        var result = _bgcResult ?? _bgcEdit.Committed;
        // The style comes from the displayed result and otherwise from the current parameter
        // values under the "style" key.
        var style = BagClipDisplayedStyle(result) ?? BagClipParameterResolver.E(BagClipValues(), "style");
        var block = BgcBlock("observe");
        var chips = new List<DeskPlateChip>();
        // Gives one chip per view mode, with the active mode selected; modes outside the switch
        // take the "Use" help key.
        chips.AddRange(BagClipViewModes.Select(mode => new DeskPlateChip(BagClipViewName(mode, style), "", "Viewport.ObserveMode." + mode switch { "section" => "Section", "path" => "Path", "explode" => "Explode", "print" => "Print", _ => "Use" }, new RelayCommand(() => SetBagClipViewMode(mode)), mode == _bgcViewMode)));
        // In path mode each action of the style adds a chip that jumps to that action's progress
        // percentage; it shows as selected only when the progress matches exactly.
        if (_bgcViewMode == "path")
            chips.AddRange(BagClipModel.Actions(style).Select(a => new DeskPlateChip(CadTexts["BagClip.Action." + a.role], a.progress + "%", "Design.BagClip.View.Step." + a.role, new RelayCommand(() => SetBagClipProgress(a.progress, true)), _bgcProgress == a.progress)));
        // The reference chip label follows the opacity value: 0 is hidden, 10 is thick, and any
        // other value is real; the chip is active for any value above 0.
        chips.Add(new(CadTexts[_bgcReference switch { 0 => "BagClip.View.ReferenceHidden", 10 => "BagClip.View.ReferenceThick", _ => "BagClip.View.ReferenceReal" }], "", "Viewport.ReferenceOpacity", new RelayCommand(CycleBagClipReference), _bgcReference > 0));
        chips.Add(new(CadTexts["BagClip.View.Translucent"], "", "Design.BagClip.View.Translucent", new RelayCommand(() => SetBagClipTranslucent(!_bgcTranslucent)), _bgcTranslucent));
        block.Chips = chips;
        var model = BagClipDisplayedModel(result);
        var view = BagClipViewName(_bgcViewMode, style);
        var notices = new List<DeskPlateNotice> { new(PpNoticeKind.Info, CadTexts["BagClip.View.Rule"], "Design.BagClip.View.Rule") };
        // The mode-specific notices and the detailed current-view text need a model with geometry;
        // without one the view line keeps the plain mode name.
        if (model is { HasGeometry: true })
        {
            if (_bgcViewMode == "path")
            {
                var pose = model.PathPose(_bgcProgress);
                // Style S03 reports the pose's A value and every other style reports Dx, so the
                // line matches what BagClipMemberMatrices moves.
                view = CadTexts.Format(model.Style == "S03" ? "BagClip.View.CurrentElastic" : "BagClip.View.CurrentPath", _bgcProgress, BagClipPhaseLabel(model.Style, _bgcProgress), BgcMm(model.Style == "S03" ? pose.A : pose.Dx));
                notices.Add(new(PpNoticeKind.Info, CadTexts.Format("BagClip.View.PathSamples", 101), "Design.BagClip.View.Samples"));
            }
            else if (_bgcViewMode == "use" && model.Style == "S03")
            {
                // The clamp note only shows when the opening need exceeds the tolerance; otherwise
                // the no-bag text is used, both with the enum's default kind.
                notices.Add(new(default(PpNoticeKind), model.Open is { Need: > SplitCollarAxisRotationTolerance } open ? CadTexts.Format("BagClip.View.ClampNote", BgcMm3(open.Need)) : CadTexts["BagClip.View.ClampNoBag"], "Design.BagClip.View.Clamp"));
            }
            if (_bgcViewMode == "section")
                notices.Add(new(PpNoticeKind.Info, CadTexts[model.Style == "S03" ? "BagClip.View.SectionY" : "BagClip.View.SectionX"], "Design.BagClip.View.SectionNote"));
            if (_bgcViewMode == "explode" && model.Two) notices.Add(new(PpNoticeKind.Info, CadTexts["BagClip.View.ExplodeNote"], "Design.BagClip.View.ExplodeNote"));
        }
        // The progress control is created once and reused across refreshes, with only its value
        // updated; leaving path mode removes it.
        if (_bgcViewMode == "path") (block.Progress ??= new DeskPlateProgress("Design.BagClip.View.Progress", p => SetBagClipProgress(p, true))).Show(_bgcProgress, CadTexts["BagClip.View.ProgressPath"]);
        else block.Progress = null;
        if (_bgcViewMode == "path") notices.Add(new(PpNoticeKind.Info, CadTexts["BagClip.View.ProcessDimensions"], "Design.BagClip.View.ProcessDimensions"));
        block.Lines = [new DeskPlateLine(CadTexts["BagClip.View.Current"], view, "Design.BagClip.View.Current")];
        if (_bgcReference == 0) notices.Add(new(PpNoticeKind.Info, CadTexts["BagClip.View.ReferenceHiddenNote"], "Design.BagClip.View.ReferenceHidden"));
        if (_bgcReference == 10) notices.Add(new(PpNoticeKind.Info, CadTexts["BagClip.View.ReferenceThickNote"], "Design.BagClip.View.ReferenceThick"));
        if (!ShowViewportDimensions) notices.Add(new(PpNoticeKind.Info, CadTexts["BagClip.View.ReferenceNeedsDimensions"], "Design.BagClip.View.ReferenceDimensions"));
        if (_bgcViewMode == "print") notices.Add(new(PpNoticeKind.Info, CadTexts["BagClip.View.PrintNote"], "Design.BagClip.View.PrintNote"));
        if (_bgcDiagnostic is not null) notices.Add(new(PpNoticeKind.Warning, CadTexts["BagClip.View.DiagnosticNote"], "Design.BagClip.View.Diagnostic"));
        block.Notices = notices;
        // Caption and figure are cleared on every refresh so content from an earlier block state
        // does not remain.
        block.Caption = ""; block.Figure = null; block.FigureAccent = null; block.FigureCaption = ""; _bgcPanel.SetBlock("observe", block);
    }
    /// <summary>
    /// Returns local member matrices keyed by output role; roles without an entry stay in place,
    /// and modes other than path, explode and print give an empty map. In path mode S01 slides the
    /// sleeve and S02 the slider along X by Dx, while other styles lift the body along Y by Yc.
    /// Explode only applies to two-part models.
    /// </summary>
    internal static Dictionary<string, Matrix4x4> BagClipMemberMatrices(IReadOnlyList<CadPartSetTemplateOutput> outputs, BagClipModel model, string mode, int progress)
    {
        var result = new Dictionary<string, Matrix4x4>(StringComparer.Ordinal);
        if (mode == "path")
        {
            var pose = model.PathPose(progress);
            switch (model.Style)
            {
                case "S01": result["sleeve"] = Matrix4x4.CreateTranslation((float)pose.Dx, 0f, 0f); break;
                case "S02": result["slider"] = Matrix4x4.CreateTranslation((float)pose.Dx, 0f, 0f); break;
                default: result["body"] = Matrix4x4.CreateTranslation(0f, (float)pose.Yc, 0f); break;
            }
        }
        else if (mode == "explode" && model.Two)
        {
            if (model.Style == "S01") result["sleeve"] = Matrix4x4.CreateTranslation((float)(model.TipX + 8.0), 0f, 0f);
            else result["slider"] = Matrix4x4.CreateTranslation((float)(model.Travel + 6.0), 0f, 0f);
        }
        else if (mode == "print")
        {
            // x holds the right edge of the outputs packed so far, and NaN marks that none has
            // been placed yet.
            var x = double.NaN;
            foreach (var output in outputs)
            {
                if (output.Mesh.Vertices.Length == 0) continue;
                var placed = DeviceStandPrintMatrix(output, 0.0);
                var low = output.Mesh.Vertices.Min(v => Vector3.Transform(new Vector3((float)v.Position.X, (float)v.Position.Y, (float)v.Position.Z), placed).X);
                var high = output.Mesh.Vertices.Max(v => Vector3.Transform(new Vector3((float)v.Position.X, (float)v.Position.Y, (float)v.Position.Z), placed).X);
                // Each later output is shifted so that its left edge sits 10 past x. For example,
                // a first part spanning 0..20 sets x to 20; a second spanning -5..15 moves by 35
                // to 30..50, and x becomes 50.
                if (!double.IsNaN(x)) placed *= Matrix4x4.CreateTranslation((float)(x + 10 - low), 0f, 0f);
                result[output.Role] = placed;
                x = double.IsNaN(x) ? high : x + 10 + (high - low);
            }
        }
        return result;
    }
    /// <summary>
    /// Gives world matrices for moved members, keyed by object id or by draft item id. The result
    /// is empty unless a bag-clip instance is being edited in path, explode or print mode with
    /// geometry ready.
    /// </summary>
    internal Dictionary<Guid, Matrix4x4> BagClipObservationTransforms(CadDocument document)
    {
        var result = new Dictionary<Guid, Matrix4x4>();
        if (_bgcEdit is null || _bgcViewMode is not ("path" or "explode" or "print") || document.Items is null) return result;
        var instance = BagClipObservedInstance(document);
        if (instance?.TemplateId != "kitchen-bath.bag-clip") return result;
        var model = BagClipDisplayedModel(instance);
        if (model is null)
        {
            // When no model is available yet, resolving for these parameters is started and no
            // transforms are returned for now.
            WarmBagClip(instance.Parameters);
            return result;
        }
        if (!model.HasGeometry) return result;
        var outputs = BagClipDisplayedOutputs(instance);
        var matrices = BagClipMemberMatrices(outputs, model, _bgcViewMode, _bgcProgress);
        // Item ids must be unique here, because ToDictionary throws on duplicate keys.
        var items = document.Items.ToDictionary(i => i.Id);
        foreach (var output in outputs)
        {
            if (!matrices.TryGetValue(output.Role, out var local)) continue;
            // An output whose item is not in the document is a draft replacement, so its pose
            // comes from the draft pose output's item.
            var replacement = !items.ContainsKey(output.ItemId);
            var draftId = replacement ? TemplateDraftPoseOutput(document, instance).ItemId : output.ItemId;
            if (!items.TryGetValue(draftId, out var item)) continue;
            var previewToSource = PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse()));
            // Members whose edit pose cannot be inverted are left unmoved.
            if (!Matrix4x4.Invert(previewToSource, out var sourceToPreview)) continue;
            var origin = instance.Origin;
            // With System.Numerics row vectors this reads left to right: back to the source frame,
            // instance origin to zero, local motion, origin restored, then out to the preview
            // pose. Local matrices therefore act about the instance origin.
            var world = sourceToPreview * Matrix4x4.CreateTranslation((float)-origin.X, (float)-origin.Y, (float)-origin.Z) * local * Matrix4x4.CreateTranslation((float)origin.X, (float)origin.Y, (float)origin.Z) * previewToSource;
            // A replacement member is keyed by its item id; otherwise every object of the output's
            // item gets the same matrix.
            if (replacement) result[output.ItemId] = world; else foreach (var obj in document.Objects.Where(x => x.ItemId == output.ItemId)) result[obj.Id] = world;
        }
        return result;
    }
    private ModelWorkspaceSnapshot ApplyBagClipObservation(CadDocument document, ModelWorkspaceSnapshot snapshot)
    {
        if (_bgcEdit is null) return snapshot;
        var instance = BagClipObservedInstance(document);
        if (instance?.TemplateId != "kitchen-bath.bag-clip") return snapshot;
        // Maps each role to the ids of its item's objects; two outputs with the same role would
        // make ToDictionary throw.
        var outputs = instance.Outputs.ToDictionary(o => o.Role, o => document.Objects.Where(x => x.ItemId == o.ItemId).Select(x => x.Id).ToHashSet(), StringComparer.Ordinal);
        var diagnostic = _bgcDiagnostic;
        var model = BagClipDisplayedModel(instance);
        // When the draft replaces members, the originals are hidden in favour of the displayed
        // outputs, and the map is rekeyed by replacement item id so the dimming below reaches the
        // replacements.
        if (BagClipDraftReplacesMembers(instance))
        {
            var replacements = BagClipDisplayedOutputs(instance).Select(output => (output.ItemId, output.Role, output.Mesh)).ToArray();
            var draftOutput = TemplateDraftPoseOutput(document, instance);
            snapshot = ShowTemplateDraftMembers(snapshot, outputs.Values.SelectMany(x => x).ToHashSet(), outputs[draftOutput.Role].FirstOrDefault(), replacements, instance.Origin);
            outputs = replacements.ToDictionary(x => x.ItemId.ToString("N"), x => new HashSet<Guid> { x.ItemId }, StringComparer.Ordinal);
        }
        else
        {
        foreach (var output in instance.Outputs)
        {
            var ids = outputs[output.Role]; if (ids.Count == 0) continue;
            // Section mode uses the section mesh; other modes use the diagnostic draft mesh for
            // this role, if there is one, and otherwise keep the mesh.
            var replacementMesh = _bgcViewMode == "section" ? BagClipSectionMesh(instance, output, diagnostic) : diagnostic is { } draft && draft.Meshes.TryGetValue(output.Role, out var draftMesh) ? draftMesh : null;
            if (replacementMesh is not null) snapshot = ReplaceCableOrganizerMesh(snapshot, ids, output.Mesh, replacementMesh, instance.Origin);
        }
        }
        var transforms = BagClipObservationTransforms(document);
        // Transforms are applied after the mesh swaps so that the replaced meshes move too, and
        // the result is marked as no interaction preview.
        if (transforms.Count > 0) snapshot = WorkspaceInteractionSnapshotTransformer.Apply(snapshot, transforms) with { IsInteractionPreview = false };
        // Only a diagnostic view applies when there is no diagnostic, the current result cannot be
        // used, and the draft has errors or is invalid; then every member is dimmed.
        var diagnosticOnly = diagnostic is null && !_bgcEdit.CanUseCurrentResult && (_bgcEdit.DraftErrors.Count > 0 || _bgcEdit.State == TemplateEditState.Invalid);
        if (!_bgcTranslucent && !diagnosticOnly) return snapshot;
        var faded = model?.Style switch { "S01" => "sleeve", "S02" => "slider", "S03" => "body", _ => null };
        // This chooses which ids to dim: all of them for a diagnostic-only view or an unknown
        // style. With draft replacements, only those whose section mesh differs from their own
        // mesh are dimmed; otherwise the faded role's ids, or none.
        var all = diagnosticOnly || faded is null ? outputs.Values.SelectMany(x => x).ToHashSet() : BagClipDraftReplacesMembers(instance) ? BagClipDisplayedOutputs(instance).Where(o => BagClipSectionMesh(instance, o, null) is { } section && !ReferenceEquals(section, o.Mesh)).Select(o => o.ItemId).ToHashSet() : outputs.TryGetValue(faded, out var fadedIds) ? fadedIds : [];
        // Indices come from positions in snapshot.Objects and are applied to RenderMeshes and
        // PreviewTriangles by the same position.
        var indices = snapshot.Objects.Select((x, i) => (x.Id, i)).Where(p => all.Contains(p.Id)).Select(p => p.i).ToHashSet();
        return snapshot with
        {
            RenderMeshes = snapshot.RenderMeshes.Select((x, i) => indices.Contains(i) ? x with { Opacity = BagClipDimmedOpacity(x.Opacity) } : x).ToArray(),
            PreviewTriangles = snapshot.PreviewTriangles.Select((x, i) => indices.Contains(i) ? x with { Opacity = BagClipDimmedOpacity(x.Opacity) } : x).ToArray(),
        };
    }
    /// <summary>
    /// The diagnostic mesh for the role is preferred, with a "draft:" hash fingerprint; otherwise
    /// the cached resolver model and the output's own mesh are used. If no model is cached,
    /// resolving starts and null is returned. Only InvalidOperationException and
    /// InvalidDataException from the build are caught; they clear that role's cache entry, and
    /// other exceptions propagate.
    /// </summary>
    CadMeshData? BagClipSectionMesh(CadPartSetTemplateInstance instance, CadPartSetTemplateOutput output, (BagClipModel Source, IReadOnlyDictionary<string, CadMeshData> Meshes, IReadOnlyDictionary<string, CadRigidPose> Poses)? diagnostic)
    {
        BagClipModel model;
        CadMeshData sourceMesh;
        string fingerprint;
        if (diagnostic is not null && diagnostic.Value.Meshes.TryGetValue(output.Role, out var mesh))
        {
            model = diagnostic.Value.Source; sourceMesh = mesh; fingerprint = "draft:" + CadTemplateInstance.Hash(mesh);
        }
        else
        {
            var sourceModel = BagClipParameterResolver.TryCached(instance.Parameters);
            if (sourceModel is null)
            {
                WarmBagClip(instance.Parameters);
                return null;
            }
            model = sourceModel;
            sourceMesh = output.Mesh;
            fingerprint = output.MeshFingerprint;
        }
        var plane = BagClipGenerator.SectionPlane(model);
        // The round-trip invariant format keeps the fingerprint stable across cultures, so a plane
        // change of any size causes a rebuild.
        fingerprint += "|" + plane.Axis + "|" + plane.Position.ToString("R", CultureInfo.InvariantCulture) + "|" + plane.KeepLow;
        if (_bgcSectionCache.TryGetValue(output.Role, out var cached) && cached.Fingerprint == fingerprint) return cached.Mesh;
        try { var realized = _bgcGenerator.BuildSection(model, output.Role, sourceMesh); _bgcSectionCache[output.Role] = (fingerprint, realized); return realized; }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException) { _bgcSectionCache.Remove(output.Role); return null; }
    }
    /// <summary>
    /// Returns null unless the opening exceeds the tolerance, and the negated comparison also
    /// rejects NaN. Hits need the same source mesh by reference and an exactly equal opening. At
    /// most 8 entries are kept, and the oldest is removed first.
    /// </summary>
    CadMeshData? BagClipElasticMesh(BagClipModel model, CadMeshData source, double opening)
    {
        if (!(opening > SplitCollarAxisRotationTolerance)) return null;
        foreach (var item in _bgcElasticCache) if (ReferenceEquals(item.Source, source) && item.Opening == opening) return item.Mesh;
        var realized = _bgcGenerator.BuildElasticDisplay(model, opening);
        if (_bgcElasticCache.Count >= 8) _bgcElasticCache.RemoveAt(0);
        _bgcElasticCache.Add((source, opening, realized));
        return realized;
    }
    public bool IsBearingHousingOpen => _brhEdit is not null;

    /// <summary>Dimmed members draw at most at 40 % opacity, as the other hosts' dimmed members.</summary>
    private static double BagClipDimmedOpacity(double opacity) => Math.Min(opacity, 0.4);
}
