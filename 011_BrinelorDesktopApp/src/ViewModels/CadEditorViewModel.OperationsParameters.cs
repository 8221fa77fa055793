/*
 * Turns the parameters of an AI-built CAD project into editable panel rows and applies the user's
 * edited values. Rows come from the `parameters` object of the feature plan when there is one,
 * otherwise from the operations graph, and a row is editable only when it drives geometry.
 * Applying rebuilds a candidate document through the bridge, then checks the account and document
 * revision captured at the start before the session takes the candidate. Native CadQuery
 * candidates also pass a goal check and a server accept step. Snapshot receipts are sent last and
 * only traced if they fail.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.AiServer.Contracts;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Panel built by CreateOperationsParametersPanel; NotifyOperationsParametersChanged forwards
    /// availability changes to it when one exists.
    /// </summary>
    private OperationsParametersPanelViewModel? _operationsPanel;
    private static CadQueryParameter[] OperationsParameterRows(CadOperationsSource source)
    {
        // The feature plan, when present, decides which parameters drive geometry; otherwise the
        // graph's own usage does.
        var controls = source.FeaturePlan is not null
            ? CadFeatureParameterUsage.GeometryParameters(source.FeaturePlan.Plan)
            : CadOperationsParameterUsage.GeometryParameters(source.Graph);
        // Rows are read from the same JSON source that produced the control set, so plan-backed
        // projects list the plan's parameters, not the graph's.
        var parameters = (source.FeaturePlan?.Plan ?? source.Graph)
            .GetProperty("parameters");
        // Each property needs label, unit, value, minimum and maximum, and GetProperty throws if
        // any is absent. Parameters outside the control set stay visible but read-only, with a
        // reason text attached.
        return parameters.EnumerateObject().Select(p => new CadQueryParameter(
            p.Name,
            p.Value.GetProperty("label").GetString()!,
            p.Value.GetProperty("unit").GetString()!,
            p.Value.GetProperty("value").GetDouble(),
            p.Value.GetProperty("minimum").GetDouble(),
            p.Value.GetProperty("maximum").GetDouble())
        {
            IsEditable = controls.Contains(p.Name),
            ReadOnlyReason = controls.Contains(p.Name) ? null : "说明值，尚未绑定实际构造；请先用自然语言建立联动。"
        }).ToArray();
    }
    /// <summary>
    /// Owner and project id are captured once, so the panel's validity check reports false after an
    /// account switch or a different project is loaded.
    /// </summary>
    private OperationsParametersPanelViewModel CreateOperationsParametersPanel(CadQueryParameter[] parameters)
    {
        var owner = _aiCad?.AccountScope ?? string.Empty;
        var projectId = _session.Document.ProjectId;
        var bridge = _aiCad;
        // The quota callback is null when no AI bridge exists, and the apply callback passes along
        // the owner captured here.
        return new OperationsParametersPanelViewModel(
            parameters, CanApplyOperationsParameters,
            (values, token) => ApplyOperationsParametersAsync(values, owner, token),
            bridge is null ? null : token => bridge.QuotaTextAsync(_session.Document, token),
            () => (_aiCad?.AccountScope ?? string.Empty) == owner && _session.Document.ProjectId == projectId,
            () => CanApplyOperationsParameters,
            LocalizeOperationsParameterText);
    }
    /// <summary>
    /// Fails before any work if there is no bridge or editing is not allowed. Later checks turn
    /// account switches into cancellations and revision changes into errors, so a stale candidate
    /// never reaches the session.
    /// </summary>
    private async Task ApplyOperationsParametersAsync(
        IReadOnlyDictionary<string, double> values, string owner, CancellationToken token)
    {
        var bridge = _aiCad ?? throw new InvalidOperationException("AI_CAD_UNAVAILABLE");
        if (!CanApplyOperationsParameters)
        {
            throw new InvalidOperationException("EDIT_SCOPE_UNAVAILABLE");
        }
        // The baseline is taken before any await; its project id and revision are what every later
        // staleness check compares against.
        var baseline = _session.Document;
        TorviNia.Core.Models.CadDocument candidate;
        // An operations source takes precedence over a native CadQuery source; a document with
        // neither cannot be edited here.
        if (baseline.OperationsSource is { } current)
        {
            candidate = await RebuildOperationsCandidateAsync(bridge, baseline, current, values, token);
        }
        else if (baseline.CadQuery is { IsNative: true } cadQuery)
        {
            candidate = await RebuildCadQueryCandidateAsync(bridge, baseline, cadQuery, values, token);
        }
        else
        {
            throw new InvalidOperationException("工程已改变。");
        }
        token.ThrowIfCancellationRequested();
        if (owner != bridge.AccountScope)
        {
            throw new OperationCanceledException("账号已切换，原工程保持不变。");
        }
        if (_session.Document.ProjectId != baseline.ProjectId || _session.Document.Revision != baseline.Revision)
        {
            throw new InvalidOperationException("工程已改变，重建结果没有覆盖当前内容。");
        }
        // The native path awaits a user dialog and then a server call, so the same account and
        // revision checks run again after each one.
        var native = candidate.CadQuery is { IsNative: true };
        if (native)
        {
            await ConfirmCadQueryCandidateAsync(candidate, token);
            if (owner != bridge.AccountScope || _session.Document.ProjectId != baseline.ProjectId
                || _session.Document.Revision != baseline.Revision)
            {
                throw new OperationCanceledException("工程或账号已改变，原稿保留。");
            }
            // The server's accepted version replaces the local candidate before it is recorded.
            candidate = await bridge.AcceptCadQueryCandidateAsync(baseline, candidate, token);
            if (owner != bridge.AccountScope || _session.Document.ProjectId != baseline.ProjectId
                || _session.Document.Revision != baseline.Revision)
            {
                throw new OperationCanceledException("工程或账号已改变，候选未覆盖当前编辑。");
            }
        }
        // Recording happens only after every check has passed, and the baseline is passed along
        // with the candidate.
        _session.RecordAiParametersApplied(baseline, candidate);
        NotifyAiCadState();
        if (native)
        {
            try
            {
                // Receipts use CancellationToken.None because the document has already changed;
                // the listed failures are only traced and do not undo the edit.
                await bridge.NotifyCadQueryAppliedAsync(
                    _session.CreateProjectSnapshot(), CancellationToken.None);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException
                or InvalidOperationException or System.Net.Http.HttpRequestException
                or OperationCanceledException)
            {
                Trace.TraceWarning("AI CAD native applied receipt pending: {0}",
                    ex.GetType().Name);
            }
        }
        // The applied snapshot is only reported when the project link belongs to the same account
        // that started the edit.
        var link = _session.GetAiProjectLink(_session.Document.ProjectId);
        if (link is not null && link.OwnerScope == owner)
        {
            try
            {
                await bridge.RecordAppliedSnapshotAsync(
                    link.LocalProjectId, _session.CreateProjectSnapshot(),
                    CancellationToken.None);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException
                or System.Net.Http.HttpRequestException or OperationCanceledException)
            {
                Trace.TraceWarning("AI CAD operations applied receipt pending: {0}", ex.GetType().Name);
            }
        }
    }
    /// <summary>
    /// Builds a new operations graph from the edited values, rejects no-op edits, and asks the
    /// bridge to rebuild the document from it.
    /// </summary>
    private static async Task<TorviNia.Core.Models.CadDocument> RebuildOperationsCandidateAsync(
        ICadEditorAiCadBridge bridge, TorviNia.Core.Models.CadDocument baseline,
        TorviNia.Core.Models.CadOperationsSource current, IReadOnlyDictionary<string, double> values,
        CancellationToken token)
    {
        var draft = JsonNode.Parse(current.Graph.GetRawText())!.AsObject();
        // With a feature plan, values go through the plan, and no per-parameter usage check is
        // done.
        var planChange = current.FeaturePlan?.ChangeValues(values);
        var usage = planChange is null
            ? CadOperationsParameterUsage.GeometryParameters(current.Graph)
            : null;
        foreach (var (id, value) in values)
        {
            if (usage is not null && !usage.Contains(id))
            {
                throw new InvalidOperationException("此说明值没有绑定实际构造，请先建立参数联动。");
            }
            if (planChange is null)
            {
                // Without a plan, each value is written straight into the draft graph's parameter
                // entry.
                draft["parameters"]![id]!["value"] = value;
            }
        }
        if (planChange is not null)
        {
            // On the plan path, the draft is discarded and replaced by the original graph rebound
            // from the changed plan source.
            draft = JsonNode.Parse(
                planChange.Source.BindGraph(current.Graph).GetRawText())!.AsObject();
        }
        // The rebound graph is validated and then hashed. If its hash equals the source's input
        // hash, the edit changed nothing and is reported as unchanged.
        var candidateGraph = CadDraftPolicy.Rebind(
            JsonSerializer.SerializeToElement(draft));
        CadOperationsGraphValidator.Validate(candidateGraph);
        if (CadOperationsCanonicalJson.Hash(candidateGraph) == current.InputHash)
        {
            throw new OperationsParametersUnchangedException();
        }
        try
        {
            // Only the graph path checks that a value actually changed; that check's
            // PARAMETERS_UNCHANGED error is mapped to the same unchanged exception.
            if (planChange is null)
            {
                CadOperationsParameterUsage.RequireValueEdit(
                    current.Graph, candidateGraph);
            }
        }
        catch (InvalidDataException ex) when (ex.Message == "PARAMETERS_UNCHANGED")
        {
            throw new OperationsParametersUnchangedException();
        }
        return await bridge.RebuildOperationsAsync(
            baseline, candidateGraph, planChange?.Source, token);
    }
    /// <summary>
    /// Checks a native candidate against its goals. Violated goals throw, unverified results need
    /// user confirmation, and any other state passes silently.
    /// </summary>
    private async Task ConfirmCadQueryCandidateAsync(
        TorviNia.Core.Models.CadDocument candidate, CancellationToken token)
    {
        var source = candidate.CadQuery;
        // Candidates that are not native or have no artifact manifest are accepted without
        // evaluation.
        if (source is not { IsNative: true, ArtifactManifest: { } artifacts }) return;
        var evidence = TorviNia.AiServer.Contracts.CadPythonGoals.Evaluate(
            source.ToNativeSource(), artifacts, null);
        if (evidence.State == "violated")
        {
            throw new InvalidDataException("CANDIDATE_GOAL_VIOLATED");
        }
        if (evidence.State != "unverified") return;
        // The candidate is previewed only while the dialog is open; finally clears the preview
        // even on cancellation or error.
        _session.ShowAiCandidatePreview(candidate);
        try
        {
            var answer = await DeskPlateDialog.AskAsync(
                    CadTexts["Design.AiCad.Parameters.Unverified.Title"],
                    CadTexts["Design.AiCad.Parameters.Unverified.Body"],
                    "use", CadTexts["Design.AiCad.Parameters.Unverified.Confirm"], []);
            token.ThrowIfCancellationRequested();
            // Any answer other than "use", including dismissing the dialog, cancels the edit.
            if (answer != "use") throw new OperationCanceledException("未采用候选，原稿保留。");
        }
        finally
        {
            _session.ShowAiCandidatePreview(null);
        }
    }
    /// <summary>
    /// Applies values to a native CadQuery parameter list and asks the bridge to rebuild.
    /// </summary>
    private static async Task<TorviNia.Core.Models.CadDocument> RebuildCadQueryCandidateAsync(
        ICadEditorAiCadBridge bridge, TorviNia.Core.Models.CadDocument baseline,
        TorviNia.Core.Models.CadQuerySource current, IReadOnlyDictionary<string, double> values,
        CancellationToken token)
    {
        // An id missing from the current parameters means the document changed since the panel was
        // built.
        if (values.Keys.Any(id => current.Parameters.All(p => p.Id != id)))
            throw new InvalidOperationException("工程已改变。");
        // Example: with parameters w=10 and h=5 and values {w:10}, the new list equals the old one
        // under record equality, so the edit is rejected as unchanged.
        var parameters = current.Parameters.Select(p =>
            values.TryGetValue(p.Id, out var value) ? p with { Value = value } : p).ToArray();
        if (parameters.SequenceEqual(current.Parameters)) throw new OperationsParametersUnchangedException();
        try
        {
            return await bridge.RebuildCadQueryAsync(baseline, parameters, token);
        }
        catch (InvalidDataException ex) when (ex.Message == "PARAMETERS_UNCHANGED")
        {
            throw new OperationsParametersUnchangedException();
        }
    }
    /// <summary>
    /// Refreshes the parameter bindings and tells an open panel to recheck availability.
    /// </summary>
    private void NotifyOperationsParametersChanged()
    {
        OnPropertyChanged(nameof(HasOperationsParameters));
        OnPropertyChanged(nameof(OperationsParameters));
        _operationsPanel?.NotifyAvailabilityChanged();
    }
    /// <summary>
    /// Preview and auto-drop flags derive from the current state values.
    /// </summary>
    public bool HasCadOutputPreviewMesh => CadOutputPreviewSnapshot is not null;
    public bool IsCadOutputStale => CadOutputPreviewState == CadOutputPreviewState.Stale;
    public bool IsCadOutputBlocking => CadOutputPreviewState == CadOutputPreviewState.Blocking;
    public bool IsCadOutputCompileFailed => CadOutputPreviewState == CadOutputPreviewState.CompileFailed;
    public bool IsCadOutputAutoDropRunning => CadOutputAutoDropState == CadOutputAutoDropState.Running;
    public bool IsCadOutputAutoDropFailed => CadOutputAutoDropState == CadOutputAutoDropState.Failed;
    public bool IsCadOutputAutoDropSuccess => CadOutputAutoDropState == CadOutputAutoDropState.Success;
    public CadOutputIntent CurrentCadOutputIntent { get; private set; }
}
