/*
 * Runs the feature editor's live rebuild. Each committed edit schedules a rebuild that waits 450
 * ms, waits for the earlier rebuild task to finish, then compares the built program's signature
 * with the last committed one. Only a changed program is applied through the session, and only if
 * the document revision and program id still match the baseline the inputs were loaded from.
 * Shared flags (pending, replacing inputs, manual preview, uncommitted text) decide whether
 * scheduling or reloading may proceed. Failures are shown on the failing feature and on the
 * features that depend on it.
 */
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Reset to null whenever feature text is invalidated, so a signature kept for manual input no
    /// longer counts after typing.
    /// </summary>
    private string? _manualInputSignature;
    /// <summary>
    /// Raised only while a rebuild applies its program and refreshes the preview, and lowered in
    /// that run's finally block.
    /// </summary>
    private bool _suppressSessionPreviewRefresh;

    /// <summary>
    /// Belongs to the most recently scheduled rebuild. Each schedule cancels the previous source
    /// and replaces it, and only the run that still owns this source clears it.
    /// </summary>
    private CancellationTokenSource? _featureRebuildCancellation;
    private bool _featureUsesManualPreview;
    private bool _featureReplacingInputs;
    /// <summary>
    /// True from scheduling until the owning run finishes, whatever the outcome.
    /// </summary>
    private bool _featureRebuildPending;
    private bool _featureRebuildInProgress;
    /// <summary>
    /// Signature of the inputs last loaded or applied. If a rebuild builds an equal signature,
    /// there is nothing to apply.
    /// </summary>
    private string? _featureCommittedSignature;
    private bool _featureHasUncommittedText;
    /// <summary>
    /// Document revision the current inputs belong to. If the session revision differs, the inputs
    /// describe a stale document.
    /// </summary>
    private long _featureBaselineRevision;
    private bool _refreshingFeatureFields;
    /// <summary>
    /// Cleared together with the other error state in ClearFeatureRebuildErrors.
    /// </summary>
    private (Guid NodeId, string Signature)? _featureBuildFailure;

    /// <summary>
    /// For each node that has stored advanced-field edits, folds those edits in order into the
    /// AdvancedGeometry of every code operation block. Nodes without stored edits, and blocks
    /// without advanced geometry, pass through unchanged.
    /// </summary>
    private CadProceduralProgram ApplyAdvancedFeatureFields(CadProceduralProgram program)
    {
        return program with
        {
            Nodes = program.Nodes.Select(node => _featureAdvancedFields.TryGetValue(node.Id, out var fields)
                ? node with
                {
                    Blocks = node.Blocks.Select(block => block is not CadCodeOperationBlock { Template.AdvancedGeometry: { } geometry } operation
                        ? block
                        : operation with
                        {
                            Template = operation.Template with
                            {
                                AdvancedGeometry = fields.Aggregate(geometry, (value, field) => WriteAdvancedField(value, field.Field.Id, field.Value))
                            }
                        }).ToArray()
                }
                : node).ToArray()
        };
    }

    /// <summary>
    /// Returns a copy of geometry with one field parsed from text. Parse errors escape as
    /// FormatException or ArgumentException, which the rebuild catches and shows as a feature
    /// error.
    /// </summary>
    private static CadAdvancedGeometryDefinition WriteAdvancedField(
        CadAdvancedGeometryDefinition geometry,
        string id,
        string text)
    {
        // Section ids carry a one-based digit at position 7 and the property name from position 9.
        // For "section2_origin" the index is 2, so ordinal 1 is changed, and the name is "origin".
        // Position 8 is not checked, index 0 matches no section, and a digit beyond the section
        // count leaves all sections as they were.
        if (id.StartsWith("section", StringComparison.Ordinal)
            && id.Length > 9
            && int.TryParse(id.AsSpan(7, 1), out var index))
        {
            return geometry with
            {
                Sections = geometry.Sections.Select((section, ordinal) => ordinal != index - 1
                    ? section
                    : id[9..] switch
                    {
                        "origin" => section with { Origin = ParseVector(text) },
                        "xAxis" => section with { XAxis = ParseVector(text) },
                        "yAxis" => section with { YAxis = ParseVector(text) },
                        "startFraction" => section with
                        {
                            StartFraction = ParseNumber(text)
                        },
                        _ => section
                    }).ToArray()
            };
        }

        // Non-section ids map to one property each. Path fields apply only when a Path exists, and
        // an unknown id returns geometry unchanged.
        return id switch
        {
            "capEnds" => geometry with { CapEnds = bool.Parse(text) },
            "orientation" => geometry with { Orientation = Enum.Parse<CadSweepOrientation>(text) },
            "extrudeDirection" => geometry with
            {
                ExtrudeDirection = Enum.Parse<CadExtrudeDirection>(text)
            },
            "edges" => geometry with { Edges = Enum.Parse<CadFeatureEdgeSelection>(text) },
            "opening" => geometry with { Opening = Enum.Parse<CadShellOpening>(text) },
            "outward" => geometry with { Outward = bool.Parse(text) },
            "preserveHardEdges" => geometry with { PreserveHardEdges = bool.Parse(text) },
            "hardEdgeAngle" => geometry with { HardEdgeAngleDegrees = ParseNumber(text) },
            "axisOrigin" => geometry with { AxisOrigin = ParseVector(text) },
            "axisDirection" => geometry with { AxisDirection = ParseVector(text) },
            "pathOrigin" when geometry.Path is { } path => geometry with
            {
                Path = path with { Origin = ParseVector(text) }
            },
            "pathReverse" when geometry.Path is { } path => geometry with
            {
                Path = path with { Reverse = bool.Parse(text) }
            },
            _ => geometry
        };
    }

    /// <summary>
    /// True while a rebuild is queued, typed text is uncommitted, or the last rebuild failed.
    /// SynchronizeFeatureEditor refuses to reload inputs then, so that pending work is not thrown
    /// away.
    /// </summary>
    public bool HasUnsettledFeatureInput => IsFeatureEditorOpen &&
        (_featureRebuildPending || _featureHasUncommittedText || HasFeatureRebuildError);

    private void SynchronizeFeatureEditor()
    {
        // Skips the reload during manual preview, during a reload already underway, while input is
        // unsettled, or when inputs already match this revision and program.
        if (!IsFeatureEditorOpen || _featureUsesManualPreview || _featureReplacingInputs ||
            HasUnsettledFeatureInput ||
            (_featureBaselineRevision == _session.Document.Revision &&
            _featureProgram?.Id == _session.Document.Procedural?.Program.Id))
        {
            return;
        }
        var procedural = _session.Document.Procedural;
        // A document without a procedural program has no features to edit, so the editor closes.
        if (procedural is null)
        {
            IsFeatureEditorOpen = false;
            return;
        }
        // While this flag is set, any ScheduleFeatureRebuild call made during the reload returns
        // early.
        _featureReplacingInputs = true;
        try
        {
            ReplaceFeatureInputs(procedural.Program);
            // Storing the signature of the freshly loaded inputs means an immediate rebuild with
            // no edits finds nothing to apply.
            _featureCommittedSignature = FeatureInputSignature(BuildFeatureInput());
            _featureBaselineRevision = _session.Document.Revision;
        }
        finally { _featureReplacingInputs = false; }
    }

    public bool UsesFeatureManualPreview => _featureUsesManualPreview;

    public bool IsFeatureRebuildPending => _featureRebuildPending;

    public bool HasFeatureRebuildError => !string.IsNullOrEmpty(_featureRebuildError);

    public string FeatureRebuildError => _featureRebuildError;

    public string FeatureRebuildStatus => CadTexts[_featureRebuildPending
        ? "Feature.Auto.Pending"
        : "Feature.Auto.Hint"];

    /// <summary>
    /// Returns the tail of the rebuild chain. Awaiting it waits for the most recently scheduled
    /// run, which itself waits for every earlier run.
    /// </summary>
    public Task WaitForFeatureRebuildAsync() => _featureRebuildTask;

    private void NotifyFeatureRebuildState()
    {
        OnPropertyChanged(nameof(UsesFeatureManualPreview));
        OnPropertyChanged(nameof(IsFeatureRebuildPending));
        OnPropertyChanged(nameof(HasFeatureRebuildError));
        OnPropertyChanged(nameof(FeatureRebuildError));
        OnPropertyChanged(nameof(CanReplaceFeatureSource));
        OnPropertyChanged(nameof(FeatureRebuildStatus));
        NotifyStateProperties();
    }

    /// <summary>
    /// Cancels the previous run but still chains behind its task, so two rebuilds never apply at
    /// the same time.
    /// </summary>
    private void ScheduleFeatureRebuild()
    {
        if (!IsFeatureEditorOpen || _featureUsesManualPreview || _featureReplacingInputs)
        {
            return;
        }
        _featureRebuildCancellation?.Cancel();
        var previous = _featureRebuildTask;
        var cancellation = new CancellationTokenSource();
        _featureRebuildCancellation = cancellation;
        _featureRebuildPending = true;
        _featureRebuildTask = RebuildFeatureInputAsync(previous, cancellation);
        NotifyFeatureRebuildState();
    }

    private async Task RebuildFeatureInputAsync(Task previous, CancellationTokenSource cancellation)
    {
        bool started = false;
        try
        {
            // Debounce: a new schedule within 450 ms cancels this delay, and the resulting
            // OperationCanceledException is ignored by the matching catch below.
            await Task.Delay(450, cancellation.Token);
            try
            {
                // A failure in the earlier run is only logged. The earlier run must still end
                // before this one reads and changes the session.
                await previous;
            }
            catch (Exception ex)
            {
                Trace.TraceError("{0}", ex);
            }
            cancellation.Token.ThrowIfCancellationRequested();
            // Conditions are checked again because the editor state may have changed during the
            // delay and the wait.
            if (!IsFeatureEditorOpen || _featureUsesManualPreview || _featureHasUncommittedText)
            {
                return;
            }

            var program = BuildFeatureInput();
            // A topology binding with an empty selection, for a feature that is still listed,
            // stops the rebuild with an error instead of applying.
            if (_featureTopologyBindings.Any(pair => pair.Value is { Count: 0 }
                && Features.Any(item => item.Node.Id == pair.Key)))
            {
                throw new InvalidDataException(CadTexts["Advanced.Topology.Required"]);
            }

            string signature = FeatureInputSignature(program);
            // Nothing differs from the committed program, so any stale errors are cleared and no
            // apply happens.
            if (signature == _featureCommittedSignature)
            {
                ClearFeatureRebuildErrors();
                RefreshObjectTree();
                return;
            }
            // If the document changed after the inputs were loaded, applying them could overwrite
            // that change, so the rebuild is refused.
            if (_session.Document.Revision != _featureBaselineRevision
                || _session.Document.Procedural?.Program.Id != program.Id)
            {
                throw new InvalidOperationException("特征编辑基线已改变，请关闭后重新选择特征。");
            }

            // Marks that busy state was raised, so the finally block lowers it only for runs that
            // reached this point.
            started = true;
            _featureRebuildInProgress = true;
            IsBusy = true;
            _suppressSessionPreviewRefresh = true;
            HideTopologySourcePreview();

            var result = await _session.ApplyFeatureProgramAsync(program, cancellation.Token);
            // The committed signature and baseline move to the applied result before the inputs
            // are reloaded from it.
            _featureCommittedSignature = signature;
            _featureBaselineRevision = _session.Document.Revision;
            ClearFeatureRebuildErrors();
            // The reload from the applied program raises the replacing flag, so its edits cannot
            // schedule another rebuild.
            _featureReplacingInputs = true;
            try
            {
                ReplaceFeatureInputs(result.Document.Procedural!.Program);
            }
            finally { _featureReplacingInputs = false; }
            RefreshObjectTree();

            try
            {
                // The preview refresh cannot be cancelled by this run's token. A display failure
                // only changes the status, and the applied edit stays.
                await RefreshPreviewAsync(CancellationToken.None, false, true, null);
            }
            catch (Exception ex) when (IsDirectEditDisplayFailure(ex))
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.PropertiesAppliedPreviewFailed",
                    GetCadFailureDetail(ex)), false);
            }

            // A parameter change that an override masks has no visible effect, so the user gets a
            // status warning.
            if (result.ParameterChanges.Any(change => change.EffectStatus == "masked_by_override"))
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Design.ParameterOperation.Masked"), false);
            }

            GpuRuntimeDiagnostics.Report(
                $"CAD_FEATURE_REBUILD|revision={_session.Document.Revision}|" +
                $"rebuilt={result.RebuiltNodeIds.Count}|reused={result.ReusedNodeIds.Count}");
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Only this run's own cancellation is swallowed. Any other cancellation escapes into
            // the task and is logged by the next chained run.
            return;
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException
            or ArgumentException or FormatException or IOException or TimeoutException)
        {
            Trace.TraceError("{0}", ex);
            // A run that was superseded, or that finishes after the editor closed, logs the
            // failure but does not mark any features.
            if (!cancellation.IsCancellationRequested && IsFeatureEditorOpen)
            {
                _featureRebuildError = CadTexts.Format("Cad.Status.OperationFailed",
                    GetCadFailureDetail(ex).Format(CadTexts));
                // The failing node id is read from the exception's Data. If no id is present, the
                // error text goes to every feature.
                string? failedNodeId = ex.Data["CadFeatureNodeId"] as string;
                var affected = new HashSet<string>(StringComparer.Ordinal);
                if (failedNodeId is not null)
                {
                    affected.Add(failedNodeId);
                }
                foreach (var item in Features)
                {
                    // Dependents are found in a single pass, so marking depends on the order of
                    // Features. With B failing, C depending on B and D depending on C, listed in
                    // that order, C and D both show Blocked.
                    if (item.Node.Dependencies.Any(affected.Contains)) { affected.Add(item.Node.Id); }
                    item.ErrorText = failedNodeId is null || item.Node.Id == failedNodeId
                        ? _featureRebuildError
                        : affected.Contains(item.Node.Id)
                            ? CadTexts["Feature.Auto.Blocked"]
                            : "";
                }
                RefreshObjectTree();
                GpuRuntimeDiagnostics.Report("CAD_FEATURE_REBUILD_FAILED|node=" + (failedNodeId ?? "parameters"));
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed",
                    GetCadFailureDetail(ex)), false);
            }
        }
        finally
        {
            if (started)
            {
                _featureRebuildInProgress = false;
                IsBusy = false;
                _suppressSessionPreviewRefresh = false;
            }
            // Only the run that still owns the current cancellation clears the pending state. A
            // superseded run leaves that state to its successor.
            if (ReferenceEquals(_featureRebuildCancellation, cancellation))
            {
                _featureRebuildCancellation = null;
                _featureRebuildPending = false;
                NotifyFeatureRebuildState();
            }
            cancellation.Dispose();
        }
    }

    private void ClearFeatureRebuildErrors()
    {
        // The ready status is restored only if an error was being shown, so other status messages
        // are left in place.
        if (HasFeatureRebuildError)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Display.Ready"), false);
        }
        _featureRebuildError = "";
        _featureBuildFailure = null;
        foreach (var item in Features)
        {
            item.ErrorText = "";
        }
    }

    /// <summary>
    /// Awaiting the current task guarantees no rebuild is applying when manual preview starts; a
    /// command draft is opened only if none exists, and a previewed one goes back to editing.
    /// </summary>
    private async Task PauseFeatureRebuildAsync(bool manualPreview = false)
    {
        // Cancelling makes the current run end quietly, so awaiting it just waits for it to
        // settle.
        _featureRebuildCancellation?.Cancel();
        await _featureRebuildTask;
        if (manualPreview)
        {
            _featureUsesManualPreview = true;
            if (_session.CommandDraft is null && IsFeatureEditorOpen)
            {
                _session.BeginCommand("EditProgram", []);
            }
            _session.CommandDraft?.ContinueEditing();
        }
        NotifyFeatureRebuildState();
    }

    /// <summary>
    /// Reschedules with the current inputs. After a failure the committed signature still differs,
    /// so the same program is attempted again.
    /// </summary>
    [RelayCommand]
    private void RetryFeatureRebuild() { ScheduleFeatureRebuild(); }

    public void InvalidateFeatureInputText()
    {
        // Marks typed text as uncommitted, which blocks reloads and makes rebuilds return early
        // until CommitFeatureInputText runs. Any queued run is cancelled.
        _featureHasUncommittedText = true;
        _featureRebuildCancellation?.Cancel();
        _manualInputSignature = null;
        NotifyManualCommandState();
    }

    public void CommitFeatureInputText()
    {
        _featureHasUncommittedText = false;
        ScheduleFeatureRebuild();
    }

    /// <summary>
    /// Only a node with exactly one code operation block that has a template exposes an operation.
    /// Any other node gives null.
    /// </summary>
    private CadOperation? FeatureOperation => SelectedFeature?.Node.Blocks is
        [CadCodeOperationBlock { Template: { } operation }] ? operation : null;

    public bool HasFeatureShape => FeatureOperation?.Kind is CadOperationKind.AddShape;

    public bool HasFeatureText => FeatureOperation?.Kind is CadOperationKind.SetText
        || FeatureOperation is { Kind: CadOperationKind.AddShape, ShapeKind: CadShapeKind.Text };

    public bool HasFeatureBoolean => FeatureOperation?.Kind is CadOperationKind.Boolean;

    /// <summary>
    /// Targets are shown only for nodes that have no SourceObjectIds.
    /// </summary>
    public bool HasFeatureTargets => FeatureOperation?.TargetRefs.Count > 0
        && SelectedFeature?.Node.SourceObjectIds is null;

    public string FeatureBooleanInputSummary => CadTexts.Format(
        "Design.Feature.Boolean.InputCount",
        FeatureOperation?.TargetRefs.Count ?? 0);

    private void RefreshFeatureOperationFields()
    {
        // Held for every write below and cleared in finally, even if a step throws.
        _refreshingFeatureFields = true;
        try
        {
            var operation = FeatureOperation;
            FeatureShape = ShapeOptions.FirstOrDefault(option => option.DefinitionId == operation?.ShapeDefinitionId);
            FeatureText = operation?.Text ?? "";
            FeatureFont = operation?.TextFontFamily ?? CadTextFontFamily.NotoSansMonoCjkScBold;
            // Primitive parameters are built from a temporary object with an empty id and name,
            // and only for AddShape operations that have both a shape kind and a transform.
            FeaturePrimitiveParameters = operation is { Kind: CadOperationKind.AddShape, ShapeKind: { } shapeKind, Transform: { } transform }
                ? CreatePrimitiveParameterItems(new CadObject
                    {
                        Id = Guid.Empty,
                        Name = "",
                        ShapeKind = shapeKind,
                        Transform = transform,
                        ShapeDefinitionId = operation.ShapeDefinitionId ?? "",
                        PrimitiveParameters = operation.PrimitiveParameters
                    })
                    .ToArray()
                : [];
            foreach (var field in FeaturePrimitiveParameters)
            {
                // Each new parameter item gets the change handler, so edits to it are routed to
                // OnFeaturePrimitiveParameterChanged.
                field.PropertyChanged += OnFeaturePrimitiveParameterChanged;
            }
            FeatureBooleanOperation = BooleanOperationOptions.FirstOrDefault(option => option.Operation == (operation?.BooleanOperation ?? BooleanOperationKind.Union));
            var targetOptions = new Dictionary<string, CadFeatureTargetOption>();
            var procedural = _session.Document.Procedural;
            if (procedural is not null)
            {
                var selected = SelectedFeature;
                if (selected is not null)
                {
                    // Starts from the base document's objects and their references, keyed by
                    // object id and by reference.
                    var objects = procedural.BaseDocument.Objects.ToDictionary(item => item.Id);
                    var references = procedural.BaseDocument.Objects.ToDictionary(
                        item => CadNativeDraft.ReferenceFor(item.Id), item => item.Id);
                    foreach (var item in procedural.BaseDocument.Objects)
                    {
                        targetOptions[CadNativeDraft.ReferenceFor(item.Id)] = new CadFeatureTargetOption(
                            CadNativeDraft.ReferenceFor(item.Id), item.Name);
                    }
                    // Replays the cached output of every node that comes before the selected one
                    // in graph order: removals, changed objects, and reference overrides. Nodes
                    // without a cache are skipped.
                    foreach (var node in CadProceduralGraph.Order(procedural.Program)
                        .TakeWhile(node => node.Id != selected.Node.Id))
                    {
                        var cache = procedural.Caches.FirstOrDefault(value => value.NodeId == node.Id);
                        if (cache is null)
                        {
                            continue;
                        }
                        foreach (var id in cache.RemovedObjectIds)
                        {
                            objects.Remove(id);
                        }
                        foreach (var changed in cache.ChangedObjects)
                        {
                            objects[changed.Id] = changed;
                        }
                        foreach (var reference in cache.References)
                        {
                            references[reference.Key] = reference.Value;
                        }
                    }

                    targetOptions.Clear();
                    // Keeps one reference per object that still exists, preferring the one the
                    // operation already targets. If object X is reached by both r1 and r2 and the
                    // operation targets r2, the option uses r2.
                    foreach (var item in references
                        .Where(value => objects.ContainsKey(value.Value))
                        .GroupBy(value => value.Value)
                        .Select(group => group.FirstOrDefault(
                            value => operation?.TargetRefs.Contains(value.Key) == true, group.First())))
                    {
                        targetOptions[item.Key] = new CadFeatureTargetOption(item.Key, objects[item.Value].Name);
                    }
                }
            }
            FeatureTargetOptions = targetOptions.Values.ToArray();
            OnPropertyChanged(nameof(FeatureTargetOptions));
            // Targets A and B come from the first two target references. Either one is null when
            // its reference is missing or not among the options.
            FeatureTargetA = FeatureTargetOptions.FirstOrDefault(option => option.Reference == operation?.TargetRefs.ElementAtOrDefault(0));
            FeatureTargetB = FeatureTargetOptions.FirstOrDefault(option => option.Reference == operation?.TargetRefs.ElementAtOrDefault(1));
            // Boolean inputs list only the options the operation already targets, and each item
            // calls ChangeFeatureBooleanInput.
            FeatureBooleanInputs = HasFeatureBoolean
                ? FeatureTargetOptions.Where(option => operation?.TargetRefs.Contains(option.Reference) == true)
                    .Select(option => new CadFeatureBooleanInputItem(option, true, ChangeFeatureBooleanInput))
                    .ToArray()
                : [];
            RefreshBooleanInputAvailability();
        }
        finally { _refreshingFeatureFields = false; }
        // Notifications are raised after the refreshing flag is cleared, so handlers see the
        // editor out of its loading state.
        OnPropertyChanged(nameof(HasFeatureShape));
        OnPropertyChanged(nameof(HasFeatureText));
        OnPropertyChanged(nameof(HasFeatureBoolean));
        OnPropertyChanged(nameof(HasFeatureTargets));
        OnPropertyChanged(nameof(CanReplaceFeatureSource));
        OnPropertyChanged(nameof(FeaturePrimitiveParameters));
        OnPropertyChanged(nameof(FeatureBooleanInputs));
        OnPropertyChanged(nameof(FeatureBooleanInputSummary));
    }
}
