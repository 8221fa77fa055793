/*
 * Handles the stencil template's editing actions: shape switching, linking, relinking and
 * unlinking evidence records, routing field drafts, and debouncing rebuilds. Each public action
 * reads `_stcEdit` and `_stcPanel`, computes a new parameter set through
 * `StencilParameterResolver`, then applies it with `SetStencilValues`, refreshes the panel's
 * resolution, stores a note in `_stcNote` and reports the step with the prior values. Async paths
 * compare the session and panel by reference after every await and stop if either was replaced.
 * Raw draft text is either deferred, pushed into the session, or resolved, and a resolved draft
 * can schedule a 400 ms debounced build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Stencil;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Source for the pending debounced build; every scheduling cancels and replaces it, and raw
    /// draft input cancels it too.
    /// </summary>
    private CancellationTokenSource? _stcDelay;
    /// <summary>
    /// While set, `StencilDraftChanged` ignores incoming draft events.
    /// </summary>
    private bool _stcUpdating;
    /// <summary>
    /// While set, `RebaseStencilDraftAsync` abandons the rebase and returns null.
    /// </summary>
    private bool _stcConfirming;
    /// <summary>
    /// Set after shape and evidence steps as a delegate, so the localized text is built when the
    /// note is read.
    /// </summary>
    private Func<string>? _stcNote;
    // Last parameter set whose text layout was accepted; drafts are rebased against it.
    private IReadOnlyDictionary<string, TemplateParameterValue>? _stcRebaseBase;

    /// <summary>
    /// The method rejects unknown shape keys and defers to any pending input first. It then passes
    /// the 2D gate, plans the switch with the outer source forced to library, asks for
    /// confirmation, and re-validates before applying.
    /// </summary>
    public async Task ChangeStencilShapeAsync(string shapeKey)
    {
        var edit = _stcEdit;
        var vm = _stcPanel;
        if (edit is null || vm is null || StencilTemplateDefinition.ParamShape(shapeKey) is null)
        {
            return;
        }
        // A field with a draft error or a deferred draft is focused instead, so a shape switch
        // never starts over unresolved input.
        var pending = StencilPendingInput(edit);
        if (pending is not null)
        {
            StencilLocate(pending);
            return;
        }
        var gate = await PassStencil2DGateAsync(CadTexts["Design.Stencil.Target.Shape"]);
        // Stops when the gate refuses or the edit session was replaced during the await.
        if (!gate || !ReferenceEquals(edit, _stcEdit))
        {
            return;
        }
        var before = StencilValues();
        // The plan is computed as if the outer source were already "lib", so a non-library source
        // is switched together with the shape.
        var basis = new Dictionary<string, TemplateParameterValue>(before, StringComparer.Ordinal)
        {
            ["o.src"] = new TemplateEnumValue("lib"),
        };
        var plan = await StencilSwitchPlanAsync(basis, "o.lib", shapeKey);
        if (!ReferenceEquals(edit, _stcEdit) || !ReferenceEquals(vm, _stcPanel))
        {
            return;
        }
        // When the planned values equal the current ones canonically, only a status is shown and
        // no dialog opens.
        if (StencilParameterResolver.Canonical(plan.Draft) == StencilParameterResolver.Canonical(before))
        {
            vm.SetLocalizedStatus(() => CadTexts["Design.Stencil.Shape.Same"]);
            return;
        }
        var lines = plan.Lines.ToList();
        // The implicit source switch is listed first so the dialog shows both changes.
        if (StencilParameterResolver.OuterSource(before) != "lib")
        {
            lines.Insert(0, StencilParameterResolver.DimensionSwitch(before, "o.src", "lib").Title);
        }
        // The dialog returns the chosen button key, and only "confirm" continues.
        var confirm = await AskStencilAsync(
            StencilArgumentText(plan.Title),
            CadTexts.Format("Design.Stencil.Shape.Body", _stcName),
            "confirm",
            CadTexts.Format("Design.Stencil.Shape.Confirm", StencilShapeName(shapeKey)),
            [],
            lines
                .Select((line, i) => new DeskPlateLine(
                    CadTexts["Design.Stencil.Switch.Line"], StencilArgumentText(line), $"Design.Stencil.Shape.Line.{i}"))
                .ToArray());
        if (confirm != "confirm" || !ReferenceEquals(edit, _stcEdit) || !ReferenceEquals(vm, _stcPanel))
        {
            return;
        }
        // Values or pending input may have changed while the dialog was open; any difference from
        // `before` makes the plan stale.
        if (StencilPendingInput(edit) is not null
            || StencilParameterResolver.Canonical(StencilValues()) != StencilParameterResolver.Canonical(before))
        {
            vm.SetLocalizedStatus(() => CadTexts["Design.Stencil.Preset.Stale"]);
            return;
        }
        if (StencilParameterResolver.OuterSource(before) != "lib")
        {
            InvalidateStencilImport();
        }
        SetStencilValues(plan.Draft);
        vm.RefreshResolution();
        _stcNote = () => CadTexts.Format("Design.Stencil.Host.ShapeChanged", StencilShapeName(shapeKey));
        StencilStepChanged("shape", before);
    }

    /// <summary>
    /// Argument and invalid-operation failures become an empty evaluation, so the switch
    /// calculation can continue without a model.
    /// </summary>
    private StencilSwitchEvaluation StencilSwitchEvaluate(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        try
        {
            return StencilEvaluator.SwitchEvaluation(
                StencilInputsSync(values), StencilCurrentDevice());
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            return new StencilSwitchEvaluation(null, Array.Empty<string>());
        }
    }

    /// <summary>
    /// Text layouts for the prior set and the switched set are awaited before the synchronous
    /// `DimensionSwitch` runs on the thread pool. A boolean key takes true only for the string
    /// "true"; any other key gets an enum value.
    /// </summary>
    private async Task<StencilSwitchPlan> StencilSwitchPlanAsync(
        Dictionary<string, TemplateParameterValue> prior, string key, string to)
    {
        await StencilTextAsync(prior);
        var basis = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            [key] = prior[key] is TemplateBooleanValue ? new TemplateBooleanValue(to == "true") : new TemplateEnumValue(to),
        };
        var next = StencilParameterResolver.Apply(prior, basis);
        await StencilTextAsync(next);
        return await Task.Run(() => StencilParameterResolver.DimensionSwitch(
            prior, key, to, StencilSwitchEvaluate));
    }

    // Link / fingerprint identity

    private string StencilLinkInfo()
    {
        var fp = _stcEdit?.Committed?.Output("body")?.GeometryFingerprint;
        var fpShort = fp is not null && fp.Length >= 16 ? fp[..16] : "";
        var bodyShort = _stcItemIds.TryGetValue("body", out var id) ? id.ToString("N")[..8] : "";
        return $"inst={_stcEdit?.InstanceId.ToString("N")[..8]};body={bodyShort};bodyfp={fpShort};at={DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// Returns the first field with a draft error, then the first deferred draft, or null if
    /// neither exists.
    /// </summary>
    private string? StencilPendingInput(TemplateEditSession<CadPartSetTemplateInstance> edit)
        => edit.DraftErrors.Keys.FirstOrDefault() ?? _stcDeferredDrafts.Keys.FirstOrDefault();

    /// <summary>
    /// Yields the committed body fingerprint only when the committed identity still needs
    /// migration; otherwise it yields null.
    /// </summary>
    private string? StencilOfficialGeometry()
    {
        var committed = _stcEdit?.Committed;
        return committed is not null && StencilNeedsMigration(StencilIdentityOf(committed))
            ? committed.Output("body")?.GeometryFingerprint
            : null;
    }

    /// <summary>
    /// Uses only cached inputs and the cached evaluation, and returns null when no inputs are
    /// cached.
    /// </summary>
    private StencilEvaluation? StencilCurrentModel(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var sync = StencilInputsCached(values);
        return sync is null ? null : StencilEvaluator.TryCached(sync, StencilCurrentDevice());
    }

    private static string StencilCheckSummary(StencilEvaluation model)
        => model.Status.Line(StencilParameterResolver.CheckSummaryLayers);

    /// <summary>
    /// Draft errors block linking. A missing cached model and a null resolver result both report
    /// that no geometry is available.
    /// </summary>
    public void LinkStencilRecord(string kind)
    {
        var edit = _stcEdit;
        var vm = _stcPanel;
        if (edit is null || vm is null || !StencilTemplateDefinition.EvidenceKinds.Contains(kind))
        {
            return;
        }
        if (edit.DraftErrors.Count > 0)
        {
            vm.SetLocalizedStatus(() => CadTexts["Design.Stencil.Host.EvidenceDraft"]);
            return;
        }
        var values = StencilValues();
        var official = StencilOfficialGeometry();
        var model = StencilCurrentModel(values);
        var picked = model is null ? null : StencilParameterResolver.RecordLink(
            values, model.Facts, kind, StencilLinkInfo(), official: official, summary: StencilCheckSummary(model));
        if (picked is null)
        {
            vm.SetLocalizedStatus(() => CadTexts["Design.Stencil.Host.EvidenceNoGeometry"]);
            return;
        }
        SetStencilValues(picked);
        vm.RefreshResolution();
        _stcNote = () => CadTexts["Design.Stencil.Host.Linked"];
        StencilStepChanged("evidence", values);
    }

    /// <summary>
    /// Follows the same checks as linking, but delegates to `RecordRelink` and reports a distinct
    /// status when nothing can be relinked.
    /// </summary>
    public void RelinkStencilRecord(string kind)
    {
        var edit = _stcEdit;
        var vm = _stcPanel;
        if (edit is null || vm is null || !StencilTemplateDefinition.EvidenceKinds.Contains(kind))
        {
            return;
        }
        if (edit.DraftErrors.Count > 0)
        {
            vm.SetLocalizedStatus(() => CadTexts["Design.Stencil.Host.EvidenceDraft"]);
            return;
        }
        var values = StencilValues();
        var official = StencilOfficialGeometry();
        var model = StencilCurrentModel(values);
        var relinked = model is null ? null : StencilParameterResolver.RecordRelink(
            values, model.Facts, kind, StencilLinkInfo(), official: official, summary: StencilCheckSummary(model));
        if (relinked is null)
        {
            vm.SetLocalizedStatus(() => CadTexts["Design.Stencil.Host.EvidenceRelinkNone"]);
            return;
        }
        SetStencilValues(relinked);
        vm.RefreshResolution();
        _stcNote = () => CadTexts["Design.Stencil.Host.Relinked"];
        StencilStepChanged("evidence", values);
    }

    /// <summary>
    /// Has no draft-error check, and returns quietly when the kind's ".st" choice is "none" or
    /// empty. The values applied come from the kind alone.
    /// </summary>
    public void UnlinkStencilRecord(string kind)
    {
        if (_stcEdit is null || _stcPanel is null || !StencilTemplateDefinition.EvidenceKinds.Contains(kind))
        {
            return;
        }
        var values = StencilValues();
        var current = ChoiceText(values, kind + ".st");
        if (current == "none" || current == "")
        {
            return;
        }
        SetStencilValues(StencilParameterResolver.RecordUnlink(kind));
        _stcPanel.RefreshResolution();
        _stcNote = () => CadTexts["Design.Stencil.Host.Unlinked"];
        StencilStepChanged("evidence", values);
    }

    // Editing

    private void StencilDraftChanged(object? sender, (string Field, bool Raw, string Raw_) draft)
    {
        if (_stcUpdating || _stcEdit is not { } edit)
        {
            return;
        }
        if (draft.Raw)
        {
            if (_stcDeferredDrafts.ContainsKey(draft.Field))
            {
                _stcDeferredDrafts[draft.Field] = draft.Raw_;
            }
            else if (edit.IsApplied
                     && !edit.DraftErrors.ContainsKey(draft.Field)
                     && StencilStepPending(edit, StencilValues()))
            {
                _stcDeferredDrafts[draft.Field] = draft.Raw_;
                _ = DeferStencilDraftAsync(edit, draft.Field);
            }
            else
            {
                edit.ChangeDraft(draft.Field, draft.Raw_);
                // Raw text is not yet a value, so any pending build is cancelled and the building
                // flag is cleared.
                _stcDelay?.Cancel();
                if (_stcPanel is not null)
                {
                    _stcPanel.IsBuilding = false;
                }
                ShowStencilLastValidForRawInput(edit);
            }
        }
        else if (!_stcDeferredDrafts.Remove(draft.Field) && edit.DraftErrors.ContainsKey(draft.Field))
        {
            edit.ResolveDraft(draft.Field);
            // If the values match the committed parameters, the committed state is restored;
            // otherwise a debounced build is scheduled.
            if (!RestoreCommittedIfUnchanged(edit, StencilValues(), edit.Committed?.Parameters))
            {
                ScheduleStencilBuild();
            }
            RefreshViewportDimensions();
            SchedulePreviewRefresh(true);
        }
        UpdateStencilEligibility();
        RefreshStencilPanel();
        RefreshObjectTree();
    }

    /// <summary>
    /// Ignored for a replaced session. A shown diagnostic is cleared and the view normalized before
    /// the preview refresh.
    /// </summary>
    private void ShowStencilLastValidForRawInput(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        if (!ReferenceEquals(edit, _stcEdit))
        {
            return;
        }
        if (_stcDiagnostic is not null)
        {
            _stcDiagnostic = null;
            NormalizeStencilView();
        }
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    private void StencilEditEnded(object? sender, EventArgs args)
    {
        if (_stcEdit is not { } edit)
        {
            return;
        }
        // Rebuilds immediately rather than debounced when no draft errors remain and the state is
        // Draft or Stale. The rebuild is started but not awaited before `EndEdit`.
        if (edit.DraftErrors.Count == 0 &&
            edit.State is TemplateEditState.Draft or TemplateEditState.Stale)
        {
            _ = RebuildStencilAsync();
        }
        edit.EndEdit();
    }

    private void ScheduleStencilBuild()
    {
        // The previous source is cancelled and disposed before replacement, so only the latest
        // schedule can reach the rebuild.
        _stcDelay?.Cancel();
        _stcDelay?.Dispose();
        _stcDelay = new CancellationTokenSource();
        _stcPanel?.RefreshResolution();
        _stcPanel?.SetStatusResource(
            _stcPanel.Resolution.IsValid ? "Design.Stencil.Host.Waiting" : "Template.Host.ConflictKept");
        UpdateStencilEligibility();
        RefreshStencilPanel();
        _ = DelayedStencilBuildAsync(_stcDelay.Token);
    }

    /// <summary>
    /// A cancellation is swallowed only when it came from this build's own token.
    /// </summary>
    private async Task DelayedStencilBuildAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(400, token);
            await RebuildStencilAsync();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// A prior commit is needed when an applied, error-free session has committed input that
    /// differs from `prior`. A model missing from the cache does not block it; only a cached
    /// invalid model does.
    /// </summary>
    private bool NeedsStencilPriorCommit(
        TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> prior)
        => edit.IsApplied
           && edit.DraftErrors.Count == 0
           && edit.Committed is { } committed
           && !StencilSameInput(prior, committed)
           && StencilCurrentModel(prior) is not { IsValid: false };

    private static bool StencilSameInput(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CadPartSetTemplateInstance committed)
        => StencilParameterResolver.Canonical(values) == StencilParameterResolver.Canonical(committed.Parameters);

    private async Task<Dictionary<string, TemplateParameterValue>?> RebaseStencilDraftAsync(
        TemplateEditSession<CadPartSetTemplateInstance> edit, TemplateSettingsViewModel vm,
        Dictionary<string, TemplateParameterValue> values, bool panelInput)
    {
        var before = _stcRebaseBase;
        // With no base yet, or with every text line's on-state and text unchanged, the values are
        // adopted as the new base as they are.
        if (before is null || StencilTemplateDefinition.TextLines.All(n =>
                StencilParameterResolver.LineOn(before, n) == StencilParameterResolver.LineOn(values, n)
                && StencilParameterResolver.LineText(before, n) == StencilParameterResolver.LineText(values, n)))
        {
            _stcRebaseBase = values;
            return values;
        }
        var prior = await StencilTextAsync(before);
        var next = await StencilTextAsync(values);
        // The text awaits may outlive the session or panel, or overlap a confirmation; in those
        // cases the rebase is abandoned.
        if (!ReferenceEquals(edit, _stcEdit) || !ReferenceEquals(vm, _stcPanel) || edit.DraftErrors.Count != 0 || _stcConfirming)
        {
            return null;
        }
        // For panel input, any value change made during the awaits makes this rebase obsolete.
        if (panelInput
            && StencilParameterResolver.Canonical(StencilValues()) != StencilParameterResolver.Canonical(values))
        {
            return null;
        }
        // Frames are chosen by reference identity: the base set maps to the prior text, and any
        // other set maps to the new text.
        var frames = StencilBridges.FrameResolver(
            v => ReferenceEquals(v, before) ? ToStencilTextInputs(prior) : ToStencilTextInputs(next));
        var rebased = StencilBridgeRebase.Rebase(before, values, frames);
        // The same instance back means nothing moved, so the values simply become the new base.
        if (ReferenceEquals(rebased, values))
        {
            _stcRebaseBase = values;
            return values;
        }
        // Keys missing from `values` also count as changed, since `GetValueOrDefault` yields null
        // for them.
        var changed = rebased
            .Where(p => !Equals(values.GetValueOrDefault(p.Key), p.Value))
            .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        var result = new Dictionary<string, TemplateParameterValue>(rebased, StringComparer.Ordinal);
        // Only panel input pushes the changed entries back into the panel; the full rebased set
        // becomes the base either way.
        if (panelInput)
        {
            SetStencilValues(changed);
        }
        _stcRebaseBase = result;
        return result;
    }
}
