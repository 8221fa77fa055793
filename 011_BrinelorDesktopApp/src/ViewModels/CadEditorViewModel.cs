/*
 * Keeps two features of the CAD editor in step with the selection and the document. When any
 * selected object is a wedge, the mesh compiler measures the real sizes of the selected objects in
 * the background. The results are applied on the UI thread only if a generation counter, the
 * project id and the selection all still match the ones the measurement started with. Inspector
 * size edits are turned into transform scales from those measured sizes. The advanced geometry
 * command card builds its command list, hides fields that are bound or inactive, relabels itself
 * on a language change, and restarts a cancellable preflight whenever an input changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using System.IO;
using System.Text.Json;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Geometry;
using TorviNia.Importing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Project id the cached measurements belong to; with the stored source list it lets a refresh
    /// that changes neither skip the remeasure.
    /// </summary>
    private Guid _actualDimensionProject;
    private CancellationTokenSource? _actualDimensionCancellation;
    /// <summary>
    /// Raised on every refresh that restarts measuring, so a late result or error from an older
    /// load can recognise itself as stale and be dropped.
    /// </summary>
    private long _actualDimensionGeneration;
    /// <summary>
    /// Null while loading or after success; once set it replaces the loading text in
    /// ActualDimensionStatus.
    /// </summary>
    private string? _actualDimensionError;
    private long _actualNumericPreviewGeneration;
    private CancellationTokenSource? _actualNumericPreviewCancellation;
    private bool _refreshingAdvancedLanguage;
    private bool _usesTopologySelection;
    private CancellationTokenSource? _advancedPreflightCts;
    private readonly DesktopCadMeshCompiler _meshCompiler;

    /// <summary>
    /// Only wedges need a measured size before the inspector is usable; no selection or any other
    /// shape counts as ready at once.
    /// </summary>
    public bool IsActualSizeReady => SelectedObject is not { } selected
        || selected.ShapeKind != CadShapeKind.Wedge
        || CurrentDimensions(selected) is not null;

    public bool IsActualSizeUnavailable => !IsActualSizeReady;

    public string ActualDimensionStatus => _actualDimensionError ?? CadTexts["AiCad.Common.Loading"];

    internal Task ActualDimensionsCompletion => _actualDimensionTask;

    /// <summary>
    /// A cached entry counts only while its recorded source equals the object as it is now, so an
    /// edited object falls back to null until it is measured again.
    /// </summary>
    private DesktopCadObjectDimensions? CurrentDimensions(CadObject item)
        => _actualDimensions.TryGetValue(item.Id, out var dimensions) && dimensions.Source == item
            ? dimensions
            : null;

    private void RefreshActualDimensions()
    {
        var selected = SelectedObjects.ToArray();
        // Any wedge in the selection makes the whole selection the measuring set; with no wedge
        // the set is empty and nothing is measured.
        CadObject[] sources = selected.Any(item => item.ShapeKind == CadShapeKind.Wedge) ? selected : [];
        // Same project and same object sequence means the running or finished load is still valid,
        // so the cache is kept and no new load starts.
        if (_actualDimensionProject == _session.Document.ProjectId && _actualDimensionSources.SequenceEqual(sources)) return;
        _actualDimensionCancellation?.Cancel();
        _actualDimensionSources = sources;
        _actualDimensionProject = _session.Document.ProjectId;
        _actualDimensions.Clear();
        _actualDimensionError = null;
        // The new generation is captured before the load starts, so the load can later compare it
        // against the current counter.
        var generation = ++_actualDimensionGeneration;
        if (sources.Length == 0)
        {
            _actualDimensionTask = Task.CompletedTask;
        }
        else
        {
            var cancellation = new CancellationTokenSource();
            _actualDimensionCancellation = cancellation;
            // The task is kept so ActualDimensionsCompletion can be awaited; it runs with the
            // token from the source stored just above.
            _actualDimensionTask = LoadActualDimensionsAsync(sources, _actualDimensionProject, generation, cancellation);
        }
        NotifyActualDimensions();
    }

    private async Task LoadActualDimensionsAsync(CadObject[] sources, Guid project, long generation,
        CancellationTokenSource cancellation)
    {
        try
        {
            try
            {
                var measurements = new Dictionary<Guid, DesktopCadObjectDimensions>();
                // Objects are measured one after another with the same token, so a cancel stops
                // the loop at the next await.
                foreach (var source in sources)
                {
                    measurements[source.Id] = await _meshCompiler.MeasureObjectDimensionsAsync(
                        source, cancellation.Token).ConfigureAwait(false);
                }
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Dropped if this load was cancelled, a newer refresh ran, the project
                    // changed, or the selection no longer matches the measured objects in order.
                    if (cancellation.IsCancellationRequested || generation != _actualDimensionGeneration
                        || project != _session.Document.ProjectId || !sources.SequenceEqual(SelectedObjects)) return;
                    _actualDimensions = measurements;
                    if (SelectedObject is { ShapeKind: CadShapeKind.Wedge } selected
                        && CurrentDimensions(selected) is { } dimensions)
                    {
                        // The size fields are written between BeginInspectorSynchronization and
                        // EndInspectorSynchronization, and the end call sits in finally so it runs
                        // even if a setter throws.
                        BeginInspectorSynchronization();
                        try
                        {
                            SizeX = dimensions.LocalSize.X;
                            SizeY = dimensions.LocalSize.Y;
                            SizeZ = dimensions.LocalSize.Z;
                        }
                        finally { EndInspectorSynchronization(); }
                    }
                    NotifyActualDimensions();
                });
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
            catch (Exception error)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // This check has no selection or cancel test, so an error stays visible while
                    // the same refresh generation and project are current.
                    if (generation != _actualDimensionGeneration || project != _session.Document.ProjectId) return;
                    _actualDimensionError = CadTexts.Format("Cad.Status.InvalidProperties", GetCadFailureDetail(error));
                    NotifyActualDimensions();
                });
            }
        }
        finally
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Runs on the UI thread after success, error or cancel; the field is cleared only
                // if no newer refresh has replaced it, then this load's source is disposed.
                if (ReferenceEquals(_actualDimensionCancellation, cancellation)) _actualDimensionCancellation = null;
                cancellation.Dispose();
            });
        }
    }

    private void NotifyActualDimensions()
    {
        OnPropertyChanged(nameof(IsActualSizeReady));
        OnPropertyChanged(nameof(IsActualSizeUnavailable));
        OnPropertyChanged(nameof(ActualDimensionStatus));
        OnPropertyChanged(nameof(MeasurementText));
        OnPropertyChanged(nameof(CanEditInspector));
        ApplyCadInspectorCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Turns requested inspector sizes into a transform scale based on measured sizes, not nominal
    /// parameters.
    /// </summary>
    private async Task<CadVector3> ResolveActualInspectorScaleAsync(CadObject source, CadPrimitiveParameters parameters,
        CadVector3 requested, CancellationToken token)
    {
        var current = CurrentDimensions(source) ?? await _meshCompiler.MeasureObjectDimensionsAsync(source, token);
        var old = current.LocalSize;
        // If no axis was edited, the current transform size is returned unchanged.
        if (requested == old) return source.Transform.Size;
        // Reuses the current measurement when the parameters are unchanged; otherwise measures a
        // copy of the object with the new parameters.
        var measured = parameters == source.PrimitiveParameters
            ? current
            : await _meshCompiler.MeasureObjectDimensionsAsync(source with { PrimitiveParameters = parameters }, token);
        var actual = measured.LocalSize;
        // Axes the user left alone take the newly measured size, edited axes take the request: old
        // (2,4,1), request (2,6,1), new actual (2,4,1) gives target (2,6,1).
        var target = new CadVector3(
            requested.X == old.X ? actual.X : requested.X,
            requested.Y == old.Y ? actual.Y : requested.Y,
            requested.Z == old.Z ? actual.Z : requested.Z);
        if (!IsSizeAspectLocked) return measured.ScaleForLocalSize(target);
        double[] before = [actual.X, actual.Y, actual.Z];
        double[] after = [target.X, target.Y, target.Z];
        // With aspect locked, the axis with the largest relative change leads; in the example
        // above Y changes by 0.5, so factor 1.5 scales to (3,6,1.5). The sort is stable, so a tie
        // goes to the lower axis index.
        var axis = Enumerable.Range(0, 3)
            .OrderByDescending(index => Math.Abs(after[index] / before[index] - 1))
            .First();
        var factor = after[axis] / before[axis];
        return measured.ScaleForLocalSize(new CadVector3(actual.X * factor, actual.Y * factor, actual.Z * factor));
    }

    internal Task ActualNumericPreviewCompletion => _actualNumericPreviewTask;

    private void CancelActualNumericPreview()
    {
        // Raising the generation as well as cancelling marks any preview started before this call
        // as outdated.
        _actualNumericPreviewGeneration++;
        _actualNumericPreviewCancellation?.Cancel();
    }

    public bool CanChooseAdvancedCommand => IsAdvancedCommandOpen && !IsManualCommandActive && !IsBusy;

    public bool IsAppearanceMeshCommand => SelectedAdvancedCommand?.Value == CadAdvancedGeometryKind.AppearanceMesh;

    [RelayCommand]
    private async Task OpenAdvancedCommandAsync(CancellationToken cancellationToken)
    {
        if (!CanEditActiveDocument || IsAdvancedCommandOpen) return;
        var source = _session.Document;
        // Input assets come from a detached snapshot's procedural program; a document without
        // procedural data gives an empty list.
        var snapshot = source.CreateDetachedSnapshot();
        var assets = snapshot.Procedural?.Program.Inputs.ToList() ?? new List<CadProceduralInputAsset>();
        _advancedAvailableAssets = assets;
        AdvancedCommands.Clear();
        // Only the commands whose inputs the card can take: the named solids and re-runs the
        // operation validator knows have no input description.
        foreach (var kind in Enum.GetValues<CadAdvancedGeometryKind>().Where(kind => Brinelor.Desktop.Cad.CadAdvancedCommandInputs.Describe(kind).Count > 0))
        {
            AdvancedCommands.Add(new NativeChoice<CadAdvancedGeometryKind>(kind, CadTexts[$"Advanced.Command.{kind}"]));
        }
        // The first listed command is preselected, and a preflight starts at once so the card
        // opens with a current message.
        SelectedAdvancedCommand = AdvancedCommands[0];
        IsAdvancedCommandOpen = true;
        NotifyStateProperties();
        ScheduleAdvancedPreflight();
    }

    /// <summary>
    /// The order matters: visibility is refreshed from the new values, the manual input is
    /// invalidated, and then a new preflight replaces the old one.
    /// </summary>
    private void OnAdvancedInputChanged()
    {
        RefreshAdvancedFieldVisibility();
        InvalidateManualCommandInput();
        ScheduleAdvancedPreflight();
    }
    public bool HasAdvancedPreflightMessage => AdvancedPreflightMessage.Length > 0;

    /// <summary>
    /// For each target, only the first group that lists it is checked; the first target whose group
    /// id is also among the targets is returned, or null.
    /// </summary>
    private static CadObject? FindGroupMemberOutsideTargets(
        CadDocument document,
        IReadOnlyList<Guid> targetIds) => targetIds
        .Select(document.GetRequiredObject)
        .FirstOrDefault(candidate => document.Groups.FirstOrDefault(group => group.MemberObjectIds.Contains(candidate.Id))?.Id is { } parentId
            && targetIds.Contains(parentId));

    private void ScheduleAdvancedPreflight()
    {
        // A preflight still in flight is cancelled before a new one starts or the message is
        // cleared, so only the latest inputs can finish.
        _advancedPreflightCts?.Cancel();
        if (!IsAdvancedCommandOpen || SelectedAdvancedCommand is null)
        {
            AdvancedPreflightMessage = string.Empty;
            return;
        }
        var cts = _advancedPreflightCts = new CancellationTokenSource();
        // Fire-and-forget: the run gets only its own token, and the next schedule cancels it.
        _ = RunAdvancedPreflightAsync(cts.Token);
    }

    private void RefreshAdvancedFieldVisibility()
    {
        var values = AdvancedValues();
        foreach (var item in AdvancedParameters)
        {
            // In topology selection mode, the text fields "edges" and "opening" are hidden, since
            // picked topology supplies them.
            bool hideLegacyTextBindings =
                _usesTopologySelection
                    && item.Field.Id is "edges" or "opening";
            // A field shows only if it is not hidden for topology, not fed by an attached asset,
            // and active for the current value set.
            item.IsVisible = !hideLegacyTextBindings && !IsBoundGeometryField(item.Field.Id) &&
                Brinelor.Desktop.Cad.CadAdvancedCommandInputs.IsActive(item.Field.Id, values);
        }
    }

    /// <summary>
    /// A filled "path" slot binds every id that starts with "path" except "pathReverse"; any other
    /// filled slot, such as "profile", binds only its .shape, .contours, .width and .height fields.
    /// </summary>
    private bool IsBoundGeometryField(string id)
        => AdvancedAssetSlots.Any(slot => slot.Asset is not null && (slot.Slot == "path"
            ? id.StartsWith("path", StringComparison.Ordinal) && id != "pathReverse"
            : id == slot.Slot + ".shape" || id == slot.Slot + ".contours" || id == slot.Slot + ".width" || id == slot.Slot + ".height"));

    private void RefreshAdvancedLanguage()
    {
        var selected = SelectedAdvancedCommand?.Value;
        // The flag stays raised for the whole relabel and is lowered in finally, even if a step
        // throws.
        _refreshingAdvancedLanguage = true;
        try
        {
            for (var index = 0; index < AdvancedCommands.Count; index++)
            {
                // Choices are replaced with new objects carrying the new labels, so the selection
                // is looked up again by value; it becomes null if that value is gone.
                AdvancedCommands[index] = new NativeChoice<CadAdvancedGeometryKind>(
                    AdvancedCommands[index].Value, CadTexts[$"Advanced.Command.{AdvancedCommands[index].Value}"]);
            }
            SelectedAdvancedCommand = AdvancedCommands.FirstOrDefault(item => item.Value == selected);
            foreach (var item in AdvancedParameters) item.RefreshLanguage(CadTexts);
            foreach (var slot in AdvancedAssetSlots) slot.RefreshLanguage(CadTexts);
            RefreshTopologyLanguage();
            OnPropertyChanged(nameof(ManualCommandName));
            OnPropertyChanged(nameof(AppearanceMeshFeatureHelp));
        }
        finally { _refreshingAdvancedLanguage = false; }
    }

    /// <summary>
    /// ToDictionary throws if two parameters share a field id.
    /// </summary>
    private Dictionary<string, string> AdvancedValues()
        => AdvancedParameters.ToDictionary(item => item.Field.Id, item => item.Value);

    /// <summary>
    /// Only filled slots produce a reference, and each one records the asset revision as well as
    /// its id.
    /// </summary>
    private CadAdvancedAssetReference[] AdvancedReferences()
        => [.. AdvancedAssetSlots.Where(slot => slot.Asset is not null)
            .Select(slot => new CadAdvancedAssetReference(slot.Slot, slot.Asset!.Id, slot.Asset.Revision))];

    /// <summary>
    /// The signature changes whenever the command, any value, an asset revision, the topology mode
    /// or the set of selected bindings changes; equal strings mean equal inputs.
    /// </summary>
    private string AdvancedInputSignature()
        => JsonSerializer.Serialize(new
        {
            Command = SelectedAdvancedCommand?.Value,
            Values = AdvancedValues(),
            References = AdvancedReferences(),
            UsesTopologySelection = _usesTopologySelection,
            Topology = TopologySelections.Where(item => item.IsSelected)
                .Select(item => item.Candidate.Binding).ToArray(),
        });
}
