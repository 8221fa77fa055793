/*
 * Runs copy, detach and delete actions on storage box part sets, and rebuilds the storage box
 * settings panel from the current edit. Before an action, EnsureStorageBoxReadyAsync checks
 * whether the open edit of that instance can produce output, and may revert or close it.
 * RefreshStorageBoxPanel evaluates the draft parameter values and picks the result to show
 * (_boxResult, else the committed instance). It then derives a state label, fills the shared
 * header and calls the issue, size, grid and detail refreshers in turn. The refresh state lives in
 * _boxEdit, _boxPanel, _boxResult, _boxBlocked, _boxFailure and the _boxBlocks cache.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core;
using TorviNia.Core.Templates;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Result shown in the panel in preference to the edit's committed instance when non-null.
    /// </summary>
    private CadPartSetTemplateInstance? _boxResult;

    /// <summary>
    /// When non-null, the panel state is Blocked no matter what state the edit is in.
    /// </summary>
    private string? _boxBlocked;

    /// <summary>
    /// Field and lazily built message of a geometry failure; it is reported only when the parameter
    /// model itself is valid but the edit state is Invalid.
    /// </summary>
    private (string? Field, Func<string> Message)? _boxFailure;

    /// <summary>
    /// Returns true when nothing blocks the action: no open edit, an edit of another instance, or
    /// an edit that can output. Otherwise it asks the user, and any answer except "revert" cancels
    /// with false. With no committed result the revert option discards the preview and closes the
    /// panel, which still cancels. With a committed result it reverts and then proceeds only if the
    /// reverted edit can output, or the edit is gone.
    /// </summary>
    private async Task<bool> EnsureStorageBoxReadyAsync(Guid instanceId, string action)
    {
        var edit = _boxEdit;
        if (edit is not { } current || current.InstanceId != instanceId || current.CanOutput)
        {
            return true;
        }

        var choice = await DeskPlateDialog.AskAsync(
            CadTexts["StorageBox.Card.NotReadyTitle"],
            CadTexts.Format("StorageBox.Card.NotReadyBody", action),
            "continue",
            CadTexts["Nameplate.Ui.HistoryDraft.Continue"],
            [("revert", current.Committed is null ? CadTexts["Template.Host.DiscardPreview"] : CadTexts.Format("DoorSign.Card.RevertAndContinue", current.Committed.ResultVersion), "danger")]);
        // The dialog's default answer "continue" also lands here, so continuing means abandoning
        // the action, not running it on a non-outputting edit.
        if (choice != "revert")
        {
            return false;
        }

        if (current.Committed is null)
        {
            CloseStorageBox();
            return false;
        }

        RevertStorageBoxToCommitted();
        // A null edit after the revert counts as ready.
        return _boxEdit?.CanOutput ?? true;
    }

    /// <summary>
    /// Unknown and "copy-geometry" actions take the Copy label in the readiness prompt through the
    /// default switch arm. Every path that reaches the end of the switch refreshes the tree,
    /// preview, item card and viewport dimensions. A cancelled prompt returns early and skips them.
    /// Only the three listed exception types become a status message; others propagate to the
    /// caller.
    /// </summary>
    private async Task RunStorageBoxActionAsync(string action, CadPartSetTemplateInstance instance, Guid itemId)
    {
        try
        {
            if (!await EnsureStorageBoxReadyAsync(
                    instance.InstanceId,
                    CadTexts[action switch { "delete" => "DoorSign.Card.Action.Delete", "detach" => "Template.Card.DetachConfirm", _ => "DeskPlate.Card.Action.Copy" }]))
            {
                return;
            }
            switch (action)
            {
                case "copy":
                    var copy = await _session.CopyPartSetAsync(
                        instance.InstanceId,
                        _session.NextPartSetName(CadTexts["Template.DefaultName.StorageBox"]));
                    // Selects the first output item of the new copy.
                    SelectDesignItems([copy.Outputs[0].ItemId]);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("StorageBox.Card.Copied", copy.SuiteName));
                    break;
                case "copy-geometry":
                    var geometry = await _session.CopyPartSetMemberAsGeometryAsync(itemId);
                    SelectDesignItems([geometry]);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("Template.Card.CopiedGeometry"));
                    break;
                case "detach":
                    if (await DeskPlateDialog.AskAsync(
                            CadTexts["DoorSign.Card.DetachTitle"],
                            CadTexts.Format("StorageBox.Card.DetachBody", instance.SuiteName),
                            "detach",
                            CadTexts["Template.Card.DetachConfirm"], []) != "detach")
                    {
                        return;
                    }
                    // The open editor is closed before the session detaches this instance, so the
                    // panel stops editing it before the instance changes.
                    if (_boxEdit?.InstanceId == instance.InstanceId)
                    {
                        CloseStorageBox();
                    }
                    await _session.DetachPartSetAsync(instance.InstanceId);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("StorageBox.Card.Detached"));
                    break;
                case "delete":
                    if (await DeskPlateDialog.AskAsync(
                            CadTexts["StorageBox.Card.DeleteTitle"],
                            CadTexts.Format("StorageBox.Card.DeleteBody", instance.SuiteName),
                            "delete",
                            CadTexts["StorageBox.Card.DeleteTitle"], []) != "delete")
                    {
                        return;
                    }
                    // Same ordering as detach: the editor of this instance is closed before the
                    // delete.
                    if (_boxEdit?.InstanceId == instance.InstanceId)
                    {
                        CloseStorageBox();
                    }
                    await _session.DeletePartSetAsync(instance.InstanceId);
                    // Selection is cleared because the deleted items may have been selected.
                    ClearDesignItemSelection();
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("StorageBox.Card.Deleted"));
                    break;
            }

            RefreshObjectTree();
            SchedulePreviewRefresh(true);
            RefreshDeskPlateItemCard();
            RefreshViewportDimensions();
        }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(error)));
        }
    }

    /// <summary>
    /// Caches one block view model per id, created once with the key "box." + id, so later
    /// refreshes update the same object instead of replacing it.
    /// </summary>
    private DeskPlateBlockViewModel BoxBlock(string id) =>
        _boxBlocks.TryGetValue(id, out var block) ? block : _boxBlocks[id] = new("box." + id);

    private DeskPlateBlockViewModel BoxNote(string id, PpNoticeKind kind, string message)
    {
        var block = BoxBlock(id);
        // Replaces any earlier notices with this single one.
        block.Notices = [new DeskPlateNotice(kind, message, "Design.StorageBox.Note." + id)];
        return block;
    }

    /// <summary>
    /// Prefers label.maxV − label.minV when both exist, otherwise label.v1 − label.v0; e.g. maxV 30
    /// and minV 5 give 25. If neither pair is present, the indexer throws KeyNotFoundException.
    /// </summary>
    private static double StorageBoxArtHeight(IReadOnlyDictionary<string, double> m) =>
        m.TryGetValue("label.maxV", out var maxV) && m.TryGetValue("label.minV", out var minV) ? maxV - minV : m["label.v1"] - m["label.v0"];

    /// <summary>
    /// Rounds to two decimals before formatting, so 12.3456 is shown as 12.35.
    /// </summary>
    private static string BoxMm(double value) =>
        StorageBoxParameterResolver.F(Math.Round(value, 2));

    /// <summary>
    /// Formats a size as "x × y × z mm" with the resolver's number formatting.
    /// </summary>
    private static string B3(double x, double y, double z) =>
        $"{StorageBoxParameterResolver.F(x)} × {StorageBoxParameterResolver.F(y)} × {StorageBoxParameterResolver.F(z)} mm";

    private static string StorageBoxCellSummary(StorageBoxModel model) =>
        UiTexts.Format("StorageBox.Panel.CellSummary", model.Layout.Regions.Count, model.Layout.Dividers.Count);


    /// <summary>
    /// Produces "layout · basis · vN" from the instance's stored layout and basis parameters and
    /// its result version.
    /// </summary>
    internal static string StorageBoxDetail(CadPartSetTemplateInstance instance) =>
        $"{StorageBoxLayoutName(StorageBoxParameterResolver.E(instance.Parameters, "layout"))} · " +
        $"{StorageBoxBasisName(StorageBoxParameterResolver.E(instance.Parameters, "basis"))} · v{instance.ResultVersion}";

    /// <summary>
    /// Builds the summary rows from a fresh evaluation of the instance's stored parameters plus its
    /// measurements. A missing measurement key reads as 0, so an absent envelope shows as 0 × 0 × 0
    /// mm.
    /// </summary>
    internal static IReadOnlyList<DeskPlateLine> StorageBoxSummaryLines(CadPartSetTemplateInstance shown)
    {
        var model = StorageBoxParameterResolver.Evaluate(shown.Parameters);
        var measurements = shown.Measurements;
        var body = model.Body;
        List<DeskPlateLine> list =
        [
            new(UiTexts[model.LowFront ? "StorageBox.Panel.BodyLow" : "StorageBox.Panel.Body"],
                B3(model.W, model.D, model.Hb),
                "Design.StorageBox.Summary.Body"),
            new(UiTexts["StorageBox.Panel.Inner"],
                B3(model.Wi, model.Di, model.Hi) + (model.Ri > 0 ? UiTexts.Format("StorageBox.Panel.InnerCorner", StorageBoxParameterResolver.F(model.Ri)) : UiTexts["StorageBox.Panel.InnerSquare"]),
                "Design.StorageBox.Summary.Inner"),
            new(UiTexts["StorageBox.Panel.Envelope"],
                UiTexts.Format("StorageBox.Panel.EnvelopeValue", B3(
                            measurements.GetValueOrDefault("env.x"),
                            measurements.GetValueOrDefault("env.y"),
                            measurements.GetValueOrDefault("env.z")),
                        shown.ResultVersion),
                "Design.StorageBox.Summary.Envelope"),
            new(UiTexts["StorageBox.Panel.Protrusion"],
                body.Xp + body.Yf + body.Yb == 0
                    ? UiTexts["StorageBox.Panel.NoProtrusion"]
                    : UiTexts.Format("StorageBox.Panel.ProtrusionValue", StorageBoxParameterResolver.F(body.Xp), StorageBoxParameterResolver.F(body.Yf),
                            body.RimE > 0 && body.Relief > 0 ? UiTexts.Format("StorageBox.Panel.ProtrusionMax", StorageBoxParameterResolver.F(body.RimE), StorageBoxParameterResolver.F(body.Relief)) : "",
                            StorageBoxParameterResolver.F(body.Yb)),
                "Design.StorageBox.Summary.Protrusion")];
        // The low front row appears only for low-front bodies and shows front and back usable
        // heights rounded to two decimals.
        if (model.LowFront)
        {
            list.Add(new DeskPlateLine(UiTexts["StorageBox.Panel.LowFront"],
                UiTexts.Format("StorageBox.Panel.LowFrontValue", StorageBoxParameterResolver.F(model.Hf), StorageBoxParameterResolver.F(model.Hb),
                        StorageBoxParameterResolver.F(measurements.GetValueOrDefault("mesh.maxZ")), BoxMm(model.FrontUsableHeight),
                        BoxMm(model.BackUsableHeight)),
                "Design.StorageBox.Summary.LowFront"));
        }
        list.Add(new DeskPlateLine(UiTexts["StorageBox.Panel.Cells"],
            StorageBoxLayoutName(model.LayoutId) + " · " + StorageBoxCellSummary(model),
            "Design.StorageBox.Summary.Cells"));
        list.Add(new DeskPlateLine(UiTexts["DeskPlate.Summary.Count"],
            UiTexts["StorageBox.Summary.CountValue"],
            "Design.StorageBox.Summary.Count"));
        return list;
    }

    private void RefreshStorageBoxPanel()
    {
        // Refreshing is skipped unless this panel is the one currently bound to TemplateSettings
        // and an edit is open.
        if (_boxPanel is null || !ReferenceEquals(_boxPanel, TemplateSettings) || _boxEdit is null)
        {
            return;
        }

        var vm = _boxPanel;
        var edit = _boxEdit;
        var values = StorageBoxValues();
        // The draft is evaluated from the current field values, so header text and blocks can
        // reflect inputs that have not been built yet.
        var draft = StorageBoxParameterResolver.Evaluate(values);
        var shown = _boxResult ?? edit.Committed;
        var shownModel = shown is null ? null : StorageBoxParameterResolver.Evaluate(shown.Parameters);
        // Blocked overrides every edit state. A Draft with errors reads Uncommitted, otherwise
        // Pending. Any state not listed reads Valid or Failed depending on whether the current
        // result can be used.
        var state = _boxBlocked is not null ? "DeskPlate.State.Blocked" : edit.State switch
        {
            TemplateEditState.Building => "DeskPlate.State.Building",
            TemplateEditState.Invalid => "Template.Host.State.Invalid",
            TemplateEditState.Draft => edit.DraftErrors.Count > 0 ? "DeskPlate.State.Uncommitted" : "DeskPlate.State.Pending",
            TemplateEditState.Stale => "DeskPlate.State.Pending",
            _ => edit.CanUseCurrentResult ? "DeskPlate.State.Valid" : "DeskPlate.State.Failed"
        };
        var localizedState = CadTexts[state];
        // Header.
        _boxHeader.Phase = CadTexts[edit.IsApplied ? "Template.Host.Phase.Editing" : "Template.Host.Phase.Preview"];
        // Layout and basis come from the draft, while the summary line below describes the shown
        // result, so the two can differ during editing.
        _boxHeader.SuiteLine = CadTexts.Format("DoorSign.Panel.SuiteLine", _boxName, StorageBoxLayoutName(draft.LayoutId), StorageBoxBasisName(draft.Basis));
        // shownModel is non-null in this branch because it is null only when shown is.
        _boxHeader.SummaryLine = shown is null
            ? CadTexts.Format("DeskPlate.Header.NoResult", localizedState)
            : CadTexts.Format(
                "StorageBox.Panel.HeaderSummary",
                StorageBoxParameterResolver.F(shownModel!.W), StorageBoxParameterResolver.F(shownModel.D), StorageBoxParameterResolver.F(shownModel.Hb),
                StorageBoxParameterResolver.F(shown.Measurements.GetValueOrDefault("env.x")), StorageBoxParameterResolver.F(shown.Measurements.GetValueOrDefault("env.y")),
                StorageBoxParameterResolver.F(shown.Measurements.GetValueOrDefault("env.z")), shown.ResultVersion, localizedState);
        // Member chips are rebuilt on every refresh: the body chip always, the region chip only
        // while a region is set.
        _boxHeader.Members.Clear();
        _boxHeader.Members.Add(new DeskPlateChip(CadTexts["StorageBox.Member.Body"], "", "Design.StorageBox.Member.body",
            new RelayCommand(() =>
            {
                if (_boxPanel is { } panel)
                {
                    // First throws if no tab has the id "size".
                    panel.SelectedTab = panel.Tabs.First(t => t.Id == "size");
                }
            }), true));
        if (_boxRegion is { } region)
        {
            _boxHeader.Members.Add(new DeskPlateChip(
                CadTexts.Format("StorageBox.Panel.RegionChip", region), "", "Design.StorageBox.Member.region",
                new RelayCommand(() =>
                {
                    if (_boxPanel is { } panel)
                    {
                        panel.SelectedTab = panel.Tabs.First(t => t.Id == "grid");
                    }
                }), false));
        }
        // Notifies after the list is fully rebuilt.
        _boxHeader.NotifyMembers();
        vm.HeaderContent = _boxHeader;
        RefreshStorageBoxIssues(vm, values, draft);
        RefreshStorageBoxSizeBlocks(vm, values, draft, shown);
        RefreshStorageBoxGridBlocks(vm, values, draft, shownModel);
        // Issues are refreshed before the size, grid and detail blocks, all from the same values
        // and draft evaluation.
        RefreshStorageBoxDetailBlocks(vm, values, draft, shown);
    }

    private void RefreshStorageBoxIssues(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, StorageBoxModel model)
    {
        var issues = new List<DeskPlateNotice>();
        var actions = new List<DeskPlateAction>();
        // At most four parameter issues are listed.
        foreach (var issue in model.Issues.Take(4))
        {
            issues.Add(new DeskPlateNotice(
                PpNoticeKind.Danger,
                CadTexts.Format("Template.Host.OutputBlock.FieldCause", StorageBoxFieldPlace(issue.ParameterId), TemplateIssueText(vm, issue.Code, issue.Message)),
                $"Design.StorageBox.Issue.{issue.Code}"));
        }
        // The stored geometry message is evaluated at this point by calling the delegate.
        if (model.IsValid && _boxEdit?.State == TemplateEditState.Invalid && _boxFailure is var (field, message))
        {
            issues.Add(new DeskPlateNotice(
                PpNoticeKind.Danger,
                CadTexts.Format("Template.Host.OutputBlock.FieldCause", StorageBoxFieldPlace(field), message()),
                "Design.StorageBox.Issue.Geometry"));
            // A correction button is added only when the failure names a panel field that offers a
            // correction action.
            if (field is not null && vm.Fields.TryGetValue(field, out var target) && target.CorrectionAction is { } correction)
            {
                actions.Add(new DeskPlateAction(
                    StorageBoxFixLabel(correction),
                    new RelayCommand(() => CorrectStorageBox(correction)),
                    "Design.StorageBox.Fix.Geometry." + correction.Replace(':', '.').Replace('=', '.').Replace(';', '.'),
                    "soft"));
            }
        }
        // Resolver fixes are collected even without notices, but they are only displayed when at
        // least one notice exists. An incomplete fix gets a suffix, and any remaining work becomes
        // its localized hint.
        foreach (var fix in StorageBoxParameterResolver.Fixes(values, model))
        {
            actions.Add(new DeskPlateAction(
                TemplateIssueText(vm, "Fix." + fix.IssueCode, fix.Label) + (fix.Complete ? "" : CadTexts["StorageBox.Panel.FixIncomplete"]),
                new RelayCommand(() => CorrectStorageBox(fix.Action)),
                "Design.StorageBox.Fix." + fix.IssueCode + "." + fix.Action.Replace(':', '.').Replace('=', '.').Replace(';', '.'),
                "soft",
                fix.Remaining is { } remaining ? vm.LocalizeAny(remaining) : ""));
        }
        // With no notices the issues block is removed from the panel, even if fix actions were
        // found.
        if (issues.Count == 0)
        {
            vm.SetBlock("issues", null);
            return;
        }
        var block = BoxBlock("issues");
        // The caption depends only on whether any fix action exists.
        block.Caption = CadTexts[actions.Count > 0 ? "StorageBox.Panel.FixCaption" : "StorageBox.Panel.FixNone"];
        block.Notices = issues;
        block.Actions = actions;
        vm.SetBlock("issues", block);
    }

    /// <summary>
    /// The font cover correction gets its own label. Any other action is read as "set:" followed by
    /// "id=value" pairs joined by ';'. Each pair becomes one phrase, and the phrases are joined
    /// with the localized list separator. For example, "set:lbHm=auto;w=120" yields the auto-height
    /// label and then a "set" phrase with the label of w and "120".
    /// </summary>
    private string StorageBoxFixLabel(string action)
    {
        if (action == FontCoverCorrection)
        {
            return CadTexts["Template.Font.UseCoveringFont"];
        }

        return string.Join(CadTexts["Template.Host.ListSeparator"],
            action.Replace("set:", "").Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(pair =>
                {
                    var parts = pair.Split('=', 2);
                    var id = parts[0];
                    // A pair without '=' gets an empty value.
                    var value = parts.Length > 1 ? parts[1] : "";
                    return id switch
                    {
                        "lbHm" when value == "auto" => CadTexts["StorageBox.Panel.FixAutoHeight"],
                        "lbPos" when value == "center" => CadTexts["StorageBox.Panel.FixCenter"],
                        _ => CadTexts.Format("StorageBox.Panel.FixSet", _boxPanel?.Fields.TryGetValue(id, out var field) == true ? field.Label : StorageBoxParameterResolver.Label(id), value)
                    };
                }));
    }
}
