/*
 * Drives the CAD editor's feature editing work: the plain feature preview, the baked preview,
 * replacing a feature's source, loading topology selections, and the state of the feature tree.
 * The preview commands pause the scheduled feature rebuild, build the feature input and ask the
 * session's command draft for a result. They then refresh the object tree and viewport and store
 * the input signature that marks the preview as current. Topology loading inspects the selected
 * feature's source and fills TopologySelections with candidates; any change to the geometry input,
 * or hiding the topology editor, cancels it through _topologyInspectionCancellation. Selections
 * are kept per node in _featureTopologyBindings, and ApplyFeatureTopologyBindings writes them into
 * a program.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Channels;
using System.Text.Encodings.Web;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Resources;
using System.Collections;
using Avalonia.Utilities;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Text.Json.Serialization;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Geometry;
using TorviNia.HostContracts;
using TorviNia.Importing;
using PriraFen.Modeling;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using Clipper2Lib;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    public string AppearanceMeshFeatureHelp
    {
        get
        {
            // The legacy help key is used only when the selected feature has exactly one block, a
            // code operation whose appearance mesh is version 1; no selection or any other block
            // shape gets the normal help.
            var key = SelectedFeature?.Node.Blocks is [CadCodeOperationBlock { Template.AdvancedGeometry.AppearanceMesh.Version: 1 }]
                ? "Advanced.AppearanceMesh.LegacyHelp"
                : "Advanced.AppearanceMesh.Help";
            return CadTexts[key];
        }
    }
    public bool IsSelectedAppearanceMesh
    {
        get
        {
            // Needs exactly one selected object and procedural data in the preview document;
            // otherwise the answer is false.
            if (!IsSingleSelection || SelectedObject is not { } root || _session.PreviewDocument.Procedural is not { } procedural)
            {
                return false;
            }
            // ToDictionary throws if two nodes share an id, so node ids are expected to be unique
            // here.
            var nodes = procedural.Program.Nodes.ToDictionary(node => node.Id);
            // Walks back from the selected object through every feature that changed it, then
            // through that feature's targets; the visited set stops a chain that loops or meets
            // the same object twice.
            var pending = new Stack<Guid>([root.Id]);
            var visited = new HashSet<Guid>();
            while (pending.TryPop(out var objectId))
            {
                if (!visited.Add(objectId))
                {
                    continue;
                }
                // Each cache whose changed objects include the current object names a feature that
                // produced it. Nodes that are missing, disabled or not exactly one code operation
                // block are passed over.
                foreach (var nodeCache in procedural.Caches.Where(cache => cache.ChangedObjects.Any(item => item.Id == objectId)))
                {
                    if (!nodes.TryGetValue(nodeCache.NodeId, out var node) || !node.Enabled ||
                        node.Blocks is not [CadCodeOperationBlock operation])
                    {
                        continue;
                    }
                    // Returns true as soon as any reachable feature is an appearance mesh, however
                    // far back it lies in the chain.
                    if (operation.Template.AdvancedGeometry?.Kind == CadAdvancedGeometryKind.AppearanceMesh)
                    {
                        return true;
                    }
                    foreach (var target in operation.Template.TargetRefs)
                    {
                        // A target of the form "object:" plus a Guid names its object directly,
                        // and 7 is the length of that prefix. For example, "object:" followed by a
                        // Guid parses straight to that Guid. Any other reference is looked up in
                        // every cache's References map, and each match is pushed.
                        if (target.StartsWith("object:", StringComparison.Ordinal) &&
                            Guid.TryParse(target[7..], out var legacy))
                        {
                            pending.Push(legacy); continue;
                        }
                        foreach (var output in procedural.Caches)
                        {
                            if (output.References.TryGetValue(target, out var candidate))
                            {
                                pending.Push(candidate);
                            }
                        }
                    }
                }
            }
            return false;
        }
    }
    /// <summary>
    /// Raises change notifications for every property that decides which feature actions and bake
    /// previews the UI offers.
    /// </summary>
    private void NotifyFeatureActions()
    {
        OnPropertyChanged(nameof(FeatureDeletionImpact));
        OnPropertyChanged(nameof(CanMoveFeatureUp));
        OnPropertyChanged(nameof(CanMoveFeatureDown));
        OnPropertyChanged(nameof(CanDeleteFeature));
        OnPropertyChanged(nameof(CanBakeFeaturePrefix));
        OnPropertyChanged(nameof(HasFeatureBakePreview));
    }
    /// <summary>
    /// Does nothing unless CanBakeFeaturePrefix holds; otherwise it bakes up to and including the
    /// selected feature's node.
    /// </summary>
    [RelayCommand]
    private Task PreviewFeatureBakeAsync(CancellationToken cancellationToken) =>
        CanBakeFeaturePrefix
            ? PreviewFeatureBakeCoreAsync(SelectedFeature!.Node.Id, cancellationToken)
            : Task.CompletedTask;
    /// <summary>
    /// A null node id asks for the whole program to be baked, not a prefix.
    /// </summary>
    [RelayCommand]
    private Task PreviewProgramBakeAsync(CancellationToken cancellationToken) =>
        PreviewFeatureBakeCoreAsync(null, cancellationToken);
    private async Task PreviewFeatureBakeCoreAsync(string? throughNodeId, CancellationToken cancellationToken)
    {
        // The pending rebuild is paused first, so that a scheduled rebuild cannot overwrite this
        // preview; the editor state is checked again afterwards because it may change during the
        // await.
        await PauseFeatureRebuildAsync(manualPreview: true);
        if (!IsFeatureEditorOpen || !CanPreviewManualCommand) return;
        HideTopologySourcePreview();
        // Stops session events from starting their own preview refresh while this method refreshes
        // the preview itself; the finally block always turns this back off.
        _suppressSessionPreviewRefresh = true;
        try
        {
            var input = BuildFeatureInput();
            // "*" marks a whole-program bake and a node id marks a prefix bake.
            _featureBakeTarget = throughNodeId ?? "*";
            var signature = FeatureInputSignature(input);
            // The signature is cleared before the work starts, so a failed or cancelled preview
            // never leaves the old signature marking the input as previewed.
            IsBusy = true; _manualInputSignature = null;
            FeatureChangeSummary = "";
            var receipt = await _session.CommandDraft.PreviewBakeAsync(
                input,
                throughNodeId,
                DesktopCadGeometryWorker.MaterializeDocumentAsync,
                cancellationToken);
            // A failed receipt is turned into an exception so that the filtered catch below
            // reports it.
            if (!receipt.Succeeded) throw receipt.ToException();
            RefreshObjectTree();
            await RefreshPreviewAsync(cancellationToken, requestCameraFit: true, cancelScheduledRefresh: true);
            // The signature is stored only after the viewport refresh has finished.
            _manualInputSignature = signature;
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Modeling.Status.PreviewReady"));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (
            ex is InvalidDataException or InvalidOperationException or IOException
                or ArgumentException or TimeoutException)
        {
            // Only the listed exception types become a status message; cancellation is ignored and
            // any other exception propagates after the finally block runs.
            SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                "Cad.Status.OperationFailed",
                GetCadFailureDetail(ex)));
        }
        finally
        {
            _suppressSessionPreviewRefresh = false;
            IsBusy = false; NotifyStateProperties();
        }
    }
    [RelayCommand]
    private async Task PreviewFeaturesAsync(CancellationToken cancellationToken)
    {
        await PauseFeatureRebuildAsync(manualPreview: true);
        if (!IsFeatureEditorOpen || !CanPreviewManualCommand) return;
        // Blocks the preview when a feature still in the list has a stored topology selection with
        // zero items; a node with no stored entry is not blocked.
        if (_featureTopologyBindings.Any(pair => pair.Value is { Count: 0 } && Features.Any(item => item.Node.Id == pair.Key)))
        {
            InvalidateManualCommandInput();
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Advanced.Topology.Required"));
            return;
        }
        HideTopologySourcePreview();
        _suppressSessionPreviewRefresh = true;
        try
        {
            var input = BuildFeatureInput();
            // A null bake target marks this as a normal preview, not a baked one.
            _featureBakeTarget = null;
            var signature = FeatureInputSignature(input);
            IsBusy = true; _manualInputSignature = null;
            var receipt = await _session.CommandDraft.PreviewProgramAsync(input, cancellationToken);
            if (!receipt.Succeeded) throw receipt.ToException();
            // A successful preview clears any earlier failure record so the tree no longer shows
            // it.
            _featureBuildFailure = null;
            RefreshObjectTree();
            await RefreshPreviewAsync(cancellationToken, requestCameraFit: true, cancelScheduledRefresh: true);
            _manualInputSignature = signature;
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Modeling.Status.PreviewReady"));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or IOException or ArgumentException)
        {
            if (_featureProgram is { } program)
            {
                // The failure is recorded against the current program id and the selected node, if
                // one exists, before the tree is refreshed to show it.
                _featureBuildFailure = (program.Id, SelectedFeature?.Node.Id);
            }
            RefreshObjectTree();
            SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                "Cad.Status.OperationFailed",
                GetCadFailureDetail(exception)));
        }
        finally
        {
            _suppressSessionPreviewRefresh = false;
            IsBusy = false; NotifyStateProperties();
        }
    }
    /// <summary>
    /// Also needs the selected feature to have exactly one source object.
    /// </summary>
    public bool CanReplaceFeatureSource =>
        IsFeatureEditorOpen && !HasUnsettledFeatureInput && !IsBusy &&
        SelectedFeature?.Node.SourceObjectIds is [_];
    public async Task ReplaceSelectedFeatureSourceAsync(
        string fileName,
        byte[] bytes,
        CancellationToken cancellationToken = default)
    {
        if (!CanReplaceFeatureSource || SelectedFeature is null)
        {
            throw new InvalidOperationException("当前特征不能替换来源。");
        }
        // While the import runs, this field holds the node id that
        // ReplaceImportedFeatureSourceAsync passes to the session; the finally block clears it so
        // later imports do not replace a source.
        _replacingFeatureSource = SelectedFeature.Node.Id;
        try
        {
            // Extensions are compared without regard to case. An SVG import receives the Z size of
            // the current source object, and any extension other than SVG or STL is rejected.
            if (Path.GetExtension(fileName).Equals(".svg", StringComparison.OrdinalIgnoreCase))
            {
                var current = _session.Document.Procedural.BaseDocument
                    .GetRequiredObject(SelectedFeature.Node.SourceObjectIds.Single());
                await ImportSvgAsync(fileName, bytes, current.Transform.Size.Z, cancellationToken);
                return;
            }
            if (Path.GetExtension(fileName).Equals(".stl", StringComparison.OrdinalIgnoreCase))
            {
                await ImportStlAsync(fileName, bytes, cancellationToken);
                return;
            }
            throw new InvalidDataException("请选择 STL 网格或 SVG 轮廓来源。");
        }
        finally
        {
            _replacingFeatureSource = null;
        }
    }
    private async Task ReplaceImportedFeatureSourceAsync(
        CadDocument fragment,
        IReadOnlyList<CadProceduralInputAsset> inputs,
        CancellationToken cancellationToken)
    {
        // A replacement fragment must hold exactly one object, since it stands in for the single
        // source object.
        if (fragment.Objects.Count != 1)
        {
            throw new InvalidDataException("替换来源必须包含一个对象。");
        }
        await _session.ReplaceFeatureSourceAsync(
            _replacingFeatureSource,
            fragment.Objects[0],
            cancellationToken,
            inputs);
        _featureBaselineRevision = -1L;
        RefreshObjectTree();
    }
    /// <summary>
    /// Gives a definition only when the selected feature is exactly one code operation block;
    /// otherwise null.
    /// </summary>
    private CadAdvancedGeometryDefinition? FeatureTopologyDefinition =>
        SelectedFeature?.Node.Blocks is [CadCodeOperationBlock operation]
            ? operation.Template.AdvancedGeometry
            : null;
    public bool IsTopologySourcePreview => _topologySourcePreview is not null;
    private async Task LoadFeatureTopologyAsync(CancellationToken cancellationToken)
    {
        await PauseFeatureRebuildAsync(manualPreview: false);
        if (SelectedFeature is not { } selected || FeatureTopologyDefinition is not { } definition) return;
        var input = _session.Document;
        var program = BuildFeatureInput();
        // A JSON snapshot of the feature input, compared after the awaits to find out whether the
        // user changed anything meanwhile.
        var signature = JsonSerializer.Serialize(program);
        // The linked source lets either the caller's token or a later
        // OnFeatureGeometryInputChanged call cancel the inspection; the using statement disposes
        // it when the method ends.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _topologyInspectionCancellation = cancellation;
        IsBusy = true;
        try
        {
            var inspection = await DesktopFeatureTopologyInspector.InspectAsync(
                input, program, selected.Node.Id, _meshCompiler, cancellation.Token);
            var preview = await _meshCompiler.CreatePreviewSnapshotAsync(
                inspection.Document, _previewBuildVolume, cancellation.Token,
                GetPreviewCoordinateOriginMode(), renderMesh: false);
            cancellation.Token.ThrowIfCancellationRequested();
            // The result is thrown away as stale if the editor closed, the session document was
            // replaced, another feature was selected, or the serialized input changed while the
            // inspection ran.
            if (!IsFeatureEditorOpen || input != _session.Document || SelectedFeature?.Node.Id != selected.Node.Id ||
                signature != JsonSerializer.Serialize(BuildFeatureInput()))
            {
                throw new InvalidOperationException("CAD_TOPOLOGY_INPUT_STALE");
            }
            // A chamfer picks edges; every other kind picks faces.
            var kind = definition.Kind == CadAdvancedGeometryKind.Chamfer
                ? CadTopologyElementKind.Edge : CadTopologyElementKind.Face;
            var candidates = inspection.Candidates.Where(item => item.Binding.Kind == kind).ToArray();
            // 023's inspection names the inspected object only through its candidates' bindings.
            var source = inspection.Document.Objects.FirstOrDefault(item => inspection.Candidates.Any(c => c.Binding.SourceObjectId == item.Id))
                ?? throw new InvalidOperationException("CAD_TOPOLOGY_INPUT_STALE");
            // Selections already held in memory for this node take precedence over the bindings
            // saved in the definition.
            var selectedValues = _featureTopologyBindings.TryGetValue(selected.Node.Id, out var previousBindings)
                ? previousBindings
                : definition.SelectionBindings;
            var selectedCandidates = new HashSet<CadTopologySelectionCandidate>();
            foreach (var value in selectedValues ?? Array.Empty<CadTopologySelectionBinding>())
            {
                // A saved binding that cannot be rebound, because its message says it needs
                // rebinding, is dropped and left unselected; other rebind failures go to the outer
                // catch.
                try { selectedCandidates.Add(CadAdvancedMeshModifier.RebindSelection(value, candidates, cancellation.Token)); }
                catch (InvalidDataException exception) when (CadTopologySelectionBinding.RequiresRebinding(exception.Message)) { }
            }
            // Set while the list is rebuilt from scratch and cleared in the finally block even if
            // adding an item throws.
            _loadingFeatureTopology = true;
            try
            {
                TopologySelections.Clear();
                var number = 0;
                foreach (var candidate in candidates)
                {
                    // Numbers start at 1, so the first candidate gets number 1, and the same
                    // number is used for its label.
                    TopologySelections.Add(new CadTopologySelectionItem(candidate, source.Transform, ++number,
                        TopologyLabel(kind, number), OnTopologySelectionChanged) { IsSelected = selectedCandidates.Contains(candidate) });
                }
                _usesTopologySelection = true;
                _topologySourceId = source.Id;
            }
            finally { _loadingFeatureTopology = false; }
            // The preview is stored only after the list is built, then the selection callback runs
            // once to sync state with the restored selections.
            _topologySourcePreview = preview;
            OnTopologySelectionChanged();
            OnPropertyChanged(nameof(TopologyViewportSnapshot));
            OnPropertyChanged(nameof(IsTopologySourcePreview));
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Advanced.Topology.SourcePreview"));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (
            exception is InvalidDataException or InvalidOperationException or ArgumentException or IOException)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                "Cad.Status.OperationFailed",
                GetCadFailureDetail(exception)));
        }
        finally
        {
            // The field is cleared only if it still holds this call's source, since a newer load
            // may already have replaced it.
            if (ReferenceEquals(_topologyInspectionCancellation, cancellation)) _topologyInspectionCancellation = null;
            IsBusy = false;
            NotifyTopologyState();
        }
    }
    /// <summary>
    /// For each node with a stored selection, every code operation block with an advanced geometry
    /// definition gets those bindings. Other nodes and blocks are kept as they are, and a new
    /// program is returned.
    /// </summary>
    private CadProceduralProgram ApplyFeatureTopologyBindings(CadProceduralProgram program) =>
        program with
        {
            Nodes = program.Nodes.Select(node => _featureTopologyBindings.TryGetValue(node.Id, out var bindings)
                ? node with
                {
                    Blocks = node.Blocks.Select(block => block is CadCodeOperationBlock operation &&
                            operation.Template.AdvancedGeometry is { } definition
                        ? operation with
                        {
                            Template = operation.Template with
                            {
                                AdvancedGeometry = definition with { SelectionBindings = bindings }
                            }
                        }
                        : block).ToArray()
                }
                : node).ToArray()
        };
    private void HideTopologySourcePreview()
    {
        _topologySourcePreview = null;
        OnPropertyChanged(nameof(TopologyViewportSnapshot));
        OnPropertyChanged(nameof(IsTopologySourcePreview));
        OnPropertyChanged(nameof(IsTopologyPicking));
    }
    private void OnFeatureGeometryInputChanged()
    {
        // Any change to the geometry input cancels a running inspection, drops the topology
        // selection and the recorded preview signature, then schedules a rebuild.
        _topologyInspectionCancellation?.Cancel();
        ResetTopologySelection();
        InvalidateManualCommandInput();
        ScheduleFeatureRebuild();
    }
    private void OnFeatureTopologyEditorVisibilityChanged(bool value)
    {
        if (!value)
        {
            _topologyInspectionCancellation?.Cancel();
            // Hiding the topology editor discards the stored selections for all nodes, not only
            // the selected one.
            _featureTopologyBindings.Clear();
            ResetTopologySelection();
        }
        NotifyTopologyState();
    }
    [RelayCommand]
    private void SelectFeatureInput(Guid objectId)
    {
        // Selects the object only when selection is allowed and the id exists in the current
        // document.
        if (CanSelectActiveDocument && _session.Document.Objects.Any(item => item.Id == objectId))
        {
            SelectObjects([objectId]);
        }
    }
    /// <summary>
    /// An object counts as input B if it is in _booleanInputs or any feature tree entry lists it as
    /// a cutter input.
    /// </summary>
    public bool IsSelectedBooleanInputB =>
        IsSingleSelection && SelectedObject is { } item &&
        (_booleanInputs.ContainsKey(item.Id) || _featureTree.ByObject.Values.SelectMany(entries => entries)
            .SelectMany(entry => entry.Inputs).Any(input => input.ObjectId == item.Id && input.IsCutter));
    public bool CanOpenTreeFeatureEditor =>
        CanEditActiveDocument && _session.Document.Procedural?.ReadOnlyReason is null;
    public IReadOnlyList<CadFeatureTreeEntry> UnboundTreeFeatures => _featureTree.Unbound;
    public bool HasUnboundTreeFeatures => _featureTree.Unbound.Count > 0;
    /// <summary>
    /// DistinctBy keeps one copy of a feature that appears under more than one selected object.
    /// </summary>
    public IReadOnlyList<CadFeatureTreeEntry> SelectedTreeFeatures => SelectedObjectIds
        .Where(_featureTree.ByObject.ContainsKey)
        .SelectMany(id => _featureTree.ByObject[id])
        .DistinctBy(entry => entry.Id)
        .ToArray();
    public bool HasSelectedTreeFeatures => SelectedTreeFeatures.Count > 0;
    private void RefreshFeatureTreeEditingState()
    {
        // Entries show as being edited only while the feature editor is open.
        var selected = IsFeatureEditorOpen ? SelectedFeature?.Node.Id : null;
        foreach (var entry in _featureTree.ByObject.Values.SelectMany(items => items)
            .Concat(_featureTree.Unbound))
        {
            entry.SetEditing(selected);
            entry.SetInputsExpanded(_expandedTreeInputs.Contains(entry.AutomationId));
        }
    }
    private void RefreshFeatureTreeLabels()
    {
        foreach (var entry in _featureTree.ByObject.Values.SelectMany(items => items).Concat(_featureTree.Unbound))
        {
            entry.SetInputsExpanded(_expandedTreeInputs.Contains(entry.AutomationId));
            entry.SetStateText(CadTexts[entry.Enabled ? "Feature.Tree.Enabled" : "Feature.Tree.Disabled"]);
            entry.RefreshLabels(LocalizeFeatureName,
                cutter => CadTexts[cutter ? "Design.Feature.InputB" : "Design.Feature.InputA"]);
        }
        ApplyFeatureBuildFailureState();
    }
    /// <summary>
    /// For example, "Advanced.Chamfer" becomes the text for "Advanced.Command.Chamfer". IsDefined
    /// rejects numeric names that parse but name no member, and such names are returned unchanged.
    /// </summary>
    private string LocalizeFeatureName(string name) =>
        name.StartsWith("Advanced.", StringComparison.Ordinal) && Enum.TryParse<CadAdvancedGeometryKind>(
            name["Advanced.".Length..], out var kind) && Enum.IsDefined(kind)
            ? CadTexts[$"Advanced.Command.{kind}"]
            : name;
    [RelayCommand]
    private void ToggleFeatureTreeObject(Guid objectId)
    {
        if (!_featureTree.ByObject.ContainsKey(objectId)) return;
        // Add returns false when the object is already collapsed, so the same call expands it
        // again.
        if (!_collapsedFeatureObjects.Add(objectId)) _collapsedFeatureObjects.Remove(objectId);
        RefreshObjectTree();
    }
}
