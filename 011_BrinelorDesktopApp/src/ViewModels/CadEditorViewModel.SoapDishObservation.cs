/*
 * Builds the soap dish "observe" panel block and applies the chosen observation mode to the
 * workspace snapshot, and also holds the archived-input restore members.
 * RefreshSoapDishObservation rebuilds chips, progress, caption and notices from the shared fields
 * _sdhViewMode, _sdhCleanProgress, _sdhReference, _sdhTranslucent and _sdhDiagnostic.
 * ApplySoapDishObservation swaps in draft or section meshes, then applies per-object transforms
 * from SoapDishObservationTransforms, which gets member matrices from SoapDishMemberMatrices for
 * clean and print modes. Last, it fades the members when translucency is on or the edit is
 * blocked. SoapDishSectionMesh caches section meshes per role under a token built from their
 * inputs.
 */
using System.Globalization;
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.SoapDish;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Clean-mode percentage, starting at 100; the step chips and the progress control change it
    /// through SetSoapDishCleanProgress.
    /// </summary>
    private int _sdhCleanProgress = 100;

    private void RefreshSoapDishObservation()
    {
        // Nothing is built until both the panel and the edit exist.
        if (_sdhPanel is null || _sdhEdit is null) { return; }
        // The fresh result is preferred over the committed instance, so the panel follows unsaved
        // edits.
        var instance = _sdhResult ?? _sdhEdit.Committed;
        // When no displayed style can be read from the instance, the style resolved from the
        // current values decides which modes are offered.
        var modes = SoapDishViewModes(SoapDishDisplayedStyle(instance)
            ?? SoapDishParameterResolver.E(SoapDishValues(), "style"));
        var observe = SdhBlock("observe");

        var chips = new List<DeskPlateChip>();
        // Each mode becomes one chip, checked when it equals the current mode; the key maps
        // "section", "clean" and "print" to capitalised names and any other mode to "Use".
        chips.AddRange(modes.Select(mode => new DeskPlateChip(
            CadTexts[$"SoapDish.View.{mode}"],
            "", $"Viewport.ObserveMode.{(mode == "section" ? "Section" : mode == "clean" ? "Clean" : mode == "print" ? "Print" : "Use")}",
            new RelayCommand(() => SetSoapDishViewMode(mode)),
            mode == _sdhViewMode)));
        var cleanMode = _sdhViewMode == "clean";
        if (cleanMode)
        {
            // A step chip is checked only when the progress equals that step exactly, so a
            // progress value between steps checks none of them.
            chips.AddRange(SoapDishCleanSteps.Select(step => new DeskPlateChip(
                $"{step}%", "", $"Design.SoapDish.View.Step.{step}",
                new RelayCommand(() => SetSoapDishCleanProgress(step)),
                _sdhCleanProgress == step)));
        }
        // The label reads strong at exactly 70, standard for any other positive value and hidden
        // at zero or below; the chip is checked only while the reference is positive.
        chips.Add(new DeskPlateChip(
            _sdhReference > 0
                ? CadTexts[_sdhReference == 70
                    ? "SoapDish.View.ReferenceStrong" : "SoapDish.View.ReferenceStandard"]
                : CadTexts["SoapDish.View.ReferenceHidden"],
            "", "Viewport.ReferenceOpacity",
            new RelayCommand(CycleSoapDishReference), _sdhReference > 0));
        chips.Add(new DeskPlateChip(CadTexts["SoapDish.View.Translucent"],
            "", "Design.SoapDish.View.Translucent",
            new RelayCommand(() => SetSoapDishTranslucent(!_sdhTranslucent)), _sdhTranslucent));
        observe.Chips = chips;

        var model = SoapDishDisplayedModel(instance);
        var currentCaption = CadTexts[$"SoapDish.View.{_sdhViewMode}"];
        // The detailed clean caption needs a model with geometry and Two set; otherwise the plain
        // mode name is shown.
        if (cleanMode && model is { HasGeometry: true, Two: true })
        {
            currentCaption = CadTexts.Format(
                "SoapDish.View.CurrentClean", _sdhCleanProgress,
                SoapDishCleanLabel(model, _sdhCleanProgress));
        }
        // The progress control is created once with ??= and then reused across refreshes; leaving
        // clean mode drops it.
        if (cleanMode)
        {
            (observe.Progress ??= new("Design.SoapDish.View.Progress", SetSoapDishCleanProgress))
                .Show(_sdhCleanProgress, CadTexts["SoapDish.View.ProgressClean"]);
        }
        else
        {
            observe.Progress = null;
        }
        observe.Lines = new[]
        {
            new DeskPlateLine(CadTexts["SoapDish.View.Current"], currentCaption,
                "Design.SoapDish.View.Current")
        };
        // The rule notice always comes first, and the conditional notices follow in this fixed
        // order.
        var notices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, CadTexts["SoapDish.View.Rule"], "Design.SoapDish.View.Rule")
        };
        if (cleanMode && model?.CleanCheck is { } clean)
        {
            notices.Add(new(PpNoticeKind.Info,
                CadTexts.Format("SoapDish.View.CleanSamples",
                    clean.SoapSamples, clean.SupportSamples),
                "Design.SoapDish.View.CleanSamples"));
        }
        if (_sdhViewMode == "section")
        {
            notices.Add(new(PpNoticeKind.Info,
                CadTexts[model?.Drain == true ? "SoapDish.View.SectionDrain" : "SoapDish.View.SectionCollect"],
                "Design.SoapDish.View.SectionNote"));
        }
        if (_sdhReference == 0)
        {
            notices.Add(new(PpNoticeKind.Info, CadTexts["SoapDish.View.ReferenceHiddenNote"],
                "Design.SoapDish.View.ReferenceHidden"));
        }
        // This notice depends only on whether dimensions are shown, not on the view mode.
        if (!ShowViewportDimensions)
        {
            notices.Add(new(PpNoticeKind.Info, CadTexts["SoapDish.View.ReferenceNeedsDimensions"],
                "Design.SoapDish.View.ReferenceDimensions"));
        }
        if (_sdhViewMode == "print")
        {
            notices.Add(new(PpNoticeKind.Info, CadTexts["SoapDish.View.PrintNote"],
                "Design.SoapDish.View.PrintNote"));
        }
        if (_sdhDiagnostic.HasValue)
        {
            notices.Add(new(PpNoticeKind.Warning, CadTexts["SoapDish.View.DiagnosticNote"],
                "Design.SoapDish.View.Diagnostic"));
        }
        observe.Notices = notices;
        // Caption and figure fields are cleared so content from an earlier build of the block does
        // not remain.
        observe.Caption = "";
        observe.Figure = null;
        observe.FigureAccent = null;
        observe.FigureCaption = "";
        _sdhPanel.SetBlock("observe", observe);
    }

    /// <summary>
    /// Returns matrices relative to the template, keyed by role. In clean mode with Two set, only
    /// "soapSupport" moves, by the clean pose offset converted to use space. In print mode the
    /// parts are placed in a row along X. Any other case yields an empty map.
    /// </summary>
    internal static Dictionary<string, Matrix4x4> SoapDishMemberMatrices(
        IReadOnlyList<CadPartSetTemplateOutput> outputs, SoapDishModel model,
        string mode, int cleanProgress)
    {
        var matrices = new Dictionary<string, Matrix4x4>(StringComparer.Ordinal);
        if (mode == "clean" && model.Two)
        {
            var pose = model.CleanPose(cleanProgress);
            var offset = model.ToUse(pose.Support);
            matrices["soapSupport"] = Matrix4x4.CreateTranslation(
                (float)offset.X, (float)offset.Y, (float)offset.Z);
        }
        else if (mode == "print")
        {
            // NaN means no part has been placed yet, so the first part keeps its print matrix
            // unshifted.
            double nextStart = double.NaN;
            foreach (var output in outputs)
            {
                var matrix = DeviceStandPrintMatrix(output, 0);
                // Empty meshes are skipped, get no matrix and take no space in the row.
                if (output.Mesh.Vertices.Length == 0)
                {
                    continue;
                }
                var minX = output.Mesh.Vertices
                    .Min(vertex => Vector3.Transform(new(
                        (float)vertex.Position.X, (float)vertex.Position.Y,
                        (float)vertex.Position.Z), matrix).X);
                var maxX = output.Mesh.Vertices
                    .Max(vertex => Vector3.Transform(new(
                        (float)vertex.Position.X, (float)vertex.Position.Y,
                        (float)vertex.Position.Z), matrix).X);
                // Example: the first part spans X 0..30, so nextStart becomes 30. A second part
                // spanning -5..15 is shifted by 30+10-(-5)=45 to 40..60, and nextStart becomes
                // 30+10+20=60, leaving a 10-unit gap each time.
                if (!double.IsNaN(nextStart))
                {
                    matrix *= Matrix4x4.CreateTranslation(
                        (float)(nextStart + 10 - minX), 0, 0);
                }
                matrices[output.Role] = matrix;
                nextStart = double.IsNaN(nextStart)
                    ? maxX : nextStart + 10 + (maxX - minX);
            }
        }
        return matrices;
    }

    /// <summary>
    /// Gives per-object transforms for clean and print modes only, and only when the observed
    /// instance is the soap dish template with a model that has geometry.
    /// </summary>
    internal Dictionary<Guid, Matrix4x4> SoapDishObservationTransforms(CadDocument document)
    {
        var transforms = new Dictionary<Guid, Matrix4x4>();
        if (_sdhEdit is null || document.Items is null
            || _sdhViewMode is not ("clean" or "print"))
        {
            return transforms;
        }
        var instance = SoapDishObservedInstance(document);
        if (instance is null || instance.TemplateId != "kitchen-bath.soap-dish")
        {
            return transforms;
        }
        var model = SoapDishDisplayedModel(instance);
        // Without a model yet, WarmSoapDish is called with the instance parameters and this pass
        // returns no transforms.
        if (model is null)
        {
            WarmSoapDish(instance.Parameters);
            return transforms;
        }
        else if (!model.HasGeometry)
        {
            return transforms;
        }
        var outputs = SoapDishDisplayedOutputs(instance);
        var memberTransforms = SoapDishMemberMatrices(
            outputs, model, _sdhViewMode, _sdhCleanProgress);
        // Item ids must be unique here, since ToDictionary throws on a duplicate key.
        var items = document.Items.ToDictionary(item => item.Id);
        foreach (var output in outputs)
        {
            if (!memberTransforms.TryGetValue(output.Role, out var relative))
            {
                continue;
            }
            // An output whose item is not in the document borrows the source pose of the draft
            // pose output's item, and its transform is keyed by the output ItemId itself.
            var outputMissing = !items.ContainsKey(output.ItemId);
            if (!items.TryGetValue(
                outputMissing ? TemplateDraftPoseOutput(document, instance).ItemId : output.ItemId,
                out var item))
            {
                continue;
            }
            // Maps from the item's source frame into its current edit pose.
            var source = PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse()));
            if (!Matrix4x4.Invert(source, out var inverse))
            {
                continue;
            }
            var pivot = instance.Origin;
            // With System.Numerics row vectors the factors apply left to right: leave the edit
            // pose, move the instance origin to zero, apply the member matrix, move back, then
            // reapply the edit pose.
            var transform = inverse
                * Matrix4x4.CreateTranslation(
                    (float)-pivot.X, (float)-pivot.Y, (float)-pivot.Z)
                * relative
                * Matrix4x4.CreateTranslation(
                    (float)pivot.X, (float)pivot.Y, (float)pivot.Z)
                * source;
            if (outputMissing)
            {
                transforms[output.ItemId] = transform;
                continue;
            }
            // Every object of the item receives the same transform.
            foreach (var instanceObject in document.Objects.Where(x => x.ItemId == output.ItemId))
            {
                transforms[instanceObject.Id] = transform;
            }
        }
        return transforms;
    }

    private ModelWorkspaceSnapshot ApplySoapDishObservation(
        CadDocument document, ModelWorkspaceSnapshot snapshot)
    {
        if (_sdhEdit is null)
        {
            return snapshot;
        }
        var instance = SoapDishObservedInstance(document);
        if (instance?.TemplateId != "kitchen-bath.soap-dish")
        {
            return snapshot;
        }
        // Maps each role to its object ids; a repeated role would make ToDictionary throw.
        var itemsByRole = instance.Outputs.ToDictionary(
            output => output.Role,
            output => document.Objects
                .Where(item => item.ItemId == output.ItemId)
                .Select(item => item.Id)
                .ToHashSet(),
            StringComparer.Ordinal);
        var diagnostic = _sdhDiagnostic;
        // When a draft replaces the members, the existing objects are swapped for the draft
        // members, using a section mesh where one exists. The map is then rekeyed by draft item id
        // so the fading below reaches the draft members.
        if (SoapDishDraftReplacesMembers(instance))
        {
            var members = SoapDishDisplayedOutputs(instance).Select(output => (
                    output.ItemId, output.Name,
                    _sdhViewMode == "section"
                        ? SoapDishSectionMesh(instance, output, diagnostic)
                            ?? output.Mesh
                        : output.Mesh))
                .ToArray();
            // FirstOrDefault yields Guid.Empty when the draft pose role has no objects.
            var missing = itemsByRole[TemplateDraftPoseOutput(document, instance).Role].FirstOrDefault();
            snapshot = ShowTemplateDraftMembers(
                snapshot, itemsByRole.Values.SelectMany(x => x).ToHashSet(),
                missing, members, instance.Origin);
            itemsByRole = members.ToDictionary(
                x => x.ItemId.ToString("N"), x => new HashSet<Guid> { x.ItemId },
                StringComparer.Ordinal);
        }
        else foreach (var output in instance.Outputs)
        {
            var visibleItems = itemsByRole[output.Role];
            if (visibleItems.Count == 0)
            {
                continue;
            }
            // In section mode the section mesh is used; otherwise the diagnostic draft mesh for
            // the role is used if there is one, and a role with neither keeps its mesh.
            CadMeshData? displayedMesh = _sdhViewMode == "section"
                ? SoapDishSectionMesh(instance, output, diagnostic)
                : diagnostic is { } draft && draft.Meshes.TryGetValue(output.Role, out var draftMesh)
                    ? draftMesh : null;
            if (displayedMesh is null)
            {
                continue;
            }
            snapshot = ReplaceCableOrganizerMesh(
                snapshot, visibleItems, output.Mesh, displayedMesh, instance.Origin);
        }
        var transforms = SoapDishObservationTransforms(document);
        // Transforms are applied after the mesh swaps, and the result is marked as not an
        // interaction preview.
        if (transforms.Count > 0)
        {
            snapshot = WorkspaceInteractionSnapshotTransformer.Apply(
                snapshot, transforms) with { IsInteractionPreview = false };
        }
        // Blocked means there is no diagnostic, the current result cannot be used, and there are
        // draft errors or the state is Invalid.
        var blocked = !diagnostic.HasValue && !_sdhEdit.CanUseCurrentResult
            && (_sdhEdit.DraftErrors.Count > 0
                || _sdhEdit.State == TemplateEditState.Invalid);
        if (!_sdhTranslucent && !blocked)
        {
            return snapshot;
        }
        var all = itemsByRole.Values.SelectMany(x => x).ToHashSet();
        // Preview triangles refer to objects by index, so member ids are turned into snapshot
        // indices.
        var indices = snapshot.Objects
            .Select((x, i) => (x.Id, i))
            .Where(pair => all.Contains(pair.Id)).Select(pair => pair.i).ToHashSet();
        return snapshot with
        {
            RenderMeshes = [.. snapshot.RenderMeshes.Select(m => all.Contains(m.ObjectId)
                ? m with { Opacity = 0.4, BaseColorHex = m.BaseColorHex ?? "#9AA6B4" } : m)],
            PreviewTriangles = [.. snapshot.PreviewTriangles.Select(t => indices.Contains(t.ObjectIndex)
                ? t with { Opacity = 0.4, BaseColorHex = t.BaseColorHex ?? "#9AA6B4" } : t)]
        };
    }

    private CadMeshData? SoapDishSectionMesh(
        CadPartSetTemplateInstance instance,
        CadPartSetTemplateOutput output,
        (SoapDishModel Model, IReadOnlyDictionary<string, CadMeshData> Meshes, IReadOnlyDictionary<string, CadRigidPose> Poses)? diagnostic)
    {
        SoapDishModel model;
        string token;
        // A diagnostic draft mesh for this role takes priority, and its hash starts the token;
        // otherwise the cached evaluation of the parameters and the output's mesh fingerprint are
        // used.
        if (diagnostic is { } draft
            && draft.Meshes.ContainsKey(output.Role))
        {
            model = draft.Model;
            token = $"draft:{CadTemplateInstance.Hash(draft.Meshes[output.Role])}";
        }
        else
        {
            model = SoapDishParameterResolver.EvaluateCached(
                instance.Parameters);
            token = output.MeshFingerprint;
        }
        // Section inputs are appended to the token, in invariant culture with a round-trip U, so
        // any change to them misses the cache.
        token += string.Create(CultureInfo.InvariantCulture, $"|{model.K}|{SoapDishGenerator.SectionU(model):R}"
            + $"|{SoapDishGenerator.SectionKeepsLow(model)}");
        if (_sdhSectionCache.TryGetValue(output.Role, out var cached)
            && cached.Item1 == token)
        {
            return cached.Item2;
        }
        try
        {
            var mesh = _sdhGenerator.BuildSection(model, output.Role);
            _sdhSectionCache[output.Role] = (token, mesh);
            return mesh;
        }
        catch (Exception ex) when (ex is InvalidOperationException
            or InvalidDataException or KeyNotFoundException)
        {
            _sdhSectionCache.Remove(output.Role);
            return null;
        }
    }
    /// <summary>
    /// True while the active command draft is "RetainInputs".
    /// </summary>
    public bool IsManualRetainInputs =>
        _session.CommandDraft?.Descriptor.Id == "RetainInputs";
    public string SourceImpactNames => _sourceImpactNames;
    public bool HasArchivedInputs => ArchivedInputs.Count > 0;
    public bool CanRestoreArchivedInput =>
        CanEditActiveDocument && SelectedArchivedInput is not null;

    [RelayCommand]
    private async Task RestoreArchivedInputAsync(CancellationToken cancellationToken)
    {
        // The guard is checked again because state can change between CanExecute and the call.
        if (!CanRestoreArchivedInput || SelectedArchivedInput is not { } item)
        {
            return;
        }
        // Restore comes first so that the item can be selected, then the tree and preview are
        // refreshed to show it.
        _session.RestoreArchivedInput(item.Id);
        _session.Select(item.Id);
        RefreshObjectTree();
        await RefreshPreviewAsync(
            cancellationToken);
    }
}
