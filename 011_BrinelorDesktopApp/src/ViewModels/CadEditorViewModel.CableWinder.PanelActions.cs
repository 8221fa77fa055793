/*
 * Runs the card actions for a cable winder part set (copy, copy as geometry, detach, delete) and
 * builds the text of its settings panel: the header, the issue and fix block, and the summary
 * lines. `RunCableWinderActionAsync` checks that the editor is ready, looks up the current
 * instance again, performs the action, then refreshes the tree, preview, card and dimensions.
 * `RefreshCableWinderPanel` chooses which model to show: the settled draft, or else the cached
 * model of the committed result. It then fills the header and passes the same values and model to
 * each block refresher. The panel state lives in the `_wind*` fields, which these methods share
 * with the rest of the class.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;
using CableWinderBend = TorviNia.Core.Templates.CableWinderBend;
using CableWinderModel = TorviNia.Core.Templates.CableWinderModel;
using CableWinderParameterResolver = TorviNia.Core.Templates.CableWinderParameterResolver;
using CableWinderFix = TorviNia.Core.Templates.CableWinderFix;
using CableWinderNote = TorviNia.Core.Templates.CableWinderNote;
using CadPartSetTemplateInstance = TorviNia.Core.Templates.CadPartSetTemplateInstance;
using CadPartSetTemplateOutput = TorviNia.Core.Templates.CadPartSetTemplateOutput;
using TemplateEditSession = TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance>;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>Panel, template actions and diagnostics for CableWinder.
/// </summary>
public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// When set, this takes the place of `_windEdit.Committed` as the committed result in
    /// `RefreshCableWinderPanel`.
    /// </summary>
    private CadPartSetTemplateInstance? _windResult;
    /// <summary>
    /// Any non-null value puts the header into the Blocked state, ahead of every other state.
    /// </summary>
    private string? _windBlocked;
    /// <summary>
    /// Read only when the draft model is valid and settled but the edit state is Invalid. `Issue`
    /// is treated as a field id for placement, and `Cause` is called only when the notice is built.
    /// </summary>
    private (string Issue, Func<string> Cause, IReadOnlyList<string> Run)? _windFailure;

    /// <summary>
    /// Only invalid-operation, invalid-data and argument exceptions become a status message; any
    /// other exception leaves the method. An unrecognised action matches no case, but it still
    /// reaches the refresh calls.
    /// </summary>
    private async Task RunCableWinderActionAsync(string action, CadPartSetTemplateInstance instance, Guid itemId)
    {
        try
        {
            // The readiness prompt is labelled by action: delete and detach get their own labels,
            // and everything else (copy and copy-geometry) uses the copy label. If the check
            // returns false, nothing is changed.
            if (!await EnsureCableWinderReadyAsync(instance.InstanceId,
                    CadTexts[action is "delete" ? "DoorSign.Card.Action.Delete"
                        : action is "detach" ? "Template.Card.DetachConfirm"
                        : "DeskPlate.Card.Action.Copy"]))
            {
                return;
            }
            // Looks the instance up again after the await, so later steps use the session's
            // current entry. If the instance is no longer listed, the argument passed in is kept.
            instance = _session.PartSets
                .FirstOrDefault(x => x.Instance.InstanceId == instance.InstanceId)?.Instance
                ?? instance;
            switch (action)
            {
                case "copy":
                {
                    // The copy gets the next free part set name built from the localized default
                    // name.
                    CadPartSetTemplateInstance copied = await _session.CopyPartSetAsync(instance.InstanceId,
                        _session.NextPartSetName(CadTexts["Template.DefaultName.CableWinder"]));
                    // Selects the copy's first output, which the panel code treats as the body.
                    SelectDesignItems([copied.Outputs[0].ItemId]);
                    SetCadDisplayStatus(
                        DesktopDisplayMessage.Resource(
                            "CableWinder.Host.Copied", copied.SuiteName));
                    break;
                }
                case "copy-geometry":
                {
                    // Works from the clicked item's id rather than from the instance, and selects
                    // the new geometry item.
                    Guid newItemId = await _session.CopyPartSetMemberAsGeometryAsync(itemId);
                    SelectDesignItems([newItemId]);
                    SetCadDisplayStatus(
                        DesktopDisplayMessage.Resource("Template.Card.CopiedGeometry"));
                    break;
                }
                case "detach":
                    // The dialog returns the chosen option id. Cancelling, or any answer other
                    // than "detach", returns before the session changes and also skips the
                    // refreshes below.
                    if (await DeskPlateDialog.AskAsync(CadTexts["DeskPlate.Card.DetachTitle"],
                        CadTexts.Format("CableWinder.Card.DetachBody", instance.SuiteName), "detach",
                        CadTexts["Template.Card.DetachConfirm"], []) != "detach")
                        return;
                    // Closes the open editor first if it is editing this instance, so it does not
                    // keep working on a part set that is being detached.
                    if (_windEdit?.InstanceId == instance.InstanceId) CloseCableWinder();
                    await _session.DetachPartSetAsync(instance.InstanceId);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("DeskPlate.Card.Detached"));
                    break;
                case "delete":
                    if (await DeskPlateDialog.AskAsync(CadTexts["CableWinder.Card.DeleteTitle"],
                        CadTexts.Format("CableWinder.Card.DeleteBody", instance.SuiteName), "delete",
                        CadTexts["CableWinder.Card.DeleteConfirm"], []) != "delete")
                        return;
                    // Same as for detach: the editor for this instance is closed before the part
                    // set is deleted.
                    if (_windEdit?.InstanceId == instance.InstanceId) CloseCableWinder();
                    await _session.DeletePartSetAsync(instance.InstanceId);
                    // The selection is cleared, because it may point at items of the deleted part
                    // set.
                    ClearDesignItemSelection();
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("CableWinder.Card.Deleted"));
                    break;
            }

            // These four refreshes run after every action that completes, and the preview refresh
            // is forced.
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
            RefreshDeskPlateItemCard();
            RefreshViewportDimensions();
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException
                                              or ArgumentException)
        {
            // The exception is turned into a readable status message instead of a dialog.
            SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                "Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(exception)));
        }
    }

    // ---- the panel -------------------------------------------------------

    private DeskPlateBlockViewModel WindBlock(string id) => _windBlocks.TryGetValue(id, out DeskPlateBlockViewModel? block)
            ? block
            : _windBlocks[id] = new DeskPlateBlockViewModel("wind." + id);

    /// <summary>
    /// Returns the cached block for this id with every field reset, so a reused block shows only
    /// this one notice.
    /// </summary>
    private DeskPlateBlockViewModel WindNote(string id, PpNoticeKind kind, string message)
    {
        DeskPlateBlockViewModel block = WindBlock(id);
        block.Lines = [];
        block.Chips = [];
        block.Actions = [];
        block.Figure = null;
        block.FigureAccent = null;
        block.FigureCaption = "";
        block.Caption = "";
        block.Statuses = [];
        block.Notices = [new DeskPlateNotice(kind, message, "Design.CableWinder.Note." + id)];
        return block;
    }

    /// <summary>
    /// Rounds to 3 decimals before the resolver's `F` formatting. For example, 12.34567 becomes
    /// 12.346.
    /// </summary>
    private static string WindMm(double value) => CableWinderParameterResolver.F(Math.Round(value, 3));

    private static string WindNumber(double value, int digits = 2)
    {
        // Adding 0 turns negative zero into positive zero, so Math.Round(-0.001, 2) is shown as
        // "0" and not "-0".
        var rounded = Math.Round(value, digits) + 0;
        // Uses the format "0.##" for digits 2, which shows 1.5 as "1.5" and 2.0 as "2". Unlike
        // WindMm, it formats with the current culture.
        return rounded.ToString(digits > 0 ? "0." + new string('#', digits) : "0", CultureInfo.CurrentCulture);
    }

    private static string WindT3(double x, double y, double z) =>
        $"{WindMm(x)} × {WindMm(y)} × {WindMm(z)} mm";

    /// <summary>
    /// Uses the static `UiTexts` instead of the instance `CadTexts`, so it can be called without a
    /// view model.
    /// </summary>
    internal static string CableWinderDetail(CadPartSetTemplateInstance instance)
    {
        var v = instance.Parameters;
        return UiTexts.Format("CableWinder.Card.Detail",
            CableWinderChoiceName("style", CableWinderParameterResolver.E(v, "style")),
            WindMm(CableWinderParameterResolver.N(v, "d")),
            CableWinderChoiceName("lexp", CableWinderParameterResolver.E(v, "lexp")),
            CableWinderEndKind(v, "A"), CableWinderEndKind(v, "B"),
            instance.ResultVersion);
    }

    /// <summary>
    /// An end whose `.on` flag is false shows the Off text. Otherwise it shows the display name of
    /// its `.type` choice.
    /// </summary>
    private static string CableWinderEndKind(IReadOnlyDictionary<string, TemplateParameterValue> v, string end)
    {
        return CableWinderParameterResolver.B(v, end + ".on")
            ? CableWinderChoiceName(end + ".type", CableWinderParameterResolver.E(v, end + ".type"))
            : UiTexts["CableWinder.End.Off"];
    }

    internal static string CableWinderRoleName(string role) => UiTexts["CableWinder.Role." + role];

    private string CableWinderPoseText(CadPartSetTemplateInstance instance, CadPartSetTemplateOutput output)
    {
        // A missing print pose counts as base-down. The overhang is looked up as
        // "role.overhang.pose", and a missing measurement reads as 0.
        var pose = output.PrintPose ?? "base-down";
        var head = CadTexts[pose == "side-down" ? "CableWinder.Pose.SideDown" : "CableWinder.Pose.BaseDown"];
        var overhang = instance.Measurements.GetValueOrDefault(output.Role + ".overhang." + pose);
        // An overhang under 5 is shown as minor. Otherwise it is shown as an area rounded to a
        // whole number, so 12.4 is shown as "12".
        return head + (overhang < 5 ? CadTexts["CableWinder.Pose.Minor"] : CadTexts.Format("CableWinder.Pose.Area", WindNumber(overhang, 0)));
    }

    internal IReadOnlyList<DeskPlateLine> CableWinderSummaryLines(CadPartSetTemplateInstance shown)
    {
        var values = shown.Parameters;
        // May be null. It is used only for the bend check further down.
        var model = CableWinderParameterResolver.TryCached(values);
        var measurements = shown.Measurements;
        var bare = shown.Outputs[0];
        var unit = CableWinderParameterResolver.E(values, "unit");
        // The wound line appears only when a "turns" measurement exists, and layers are truncated
        // to an int. The capacity line shows "—" when there is no capacity measurement.
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["CableWinder.Summary.Bare"],
                CadTexts.Format("CableWinder.Summary.BareValue", WindT3(measurements.GetValueOrDefault("env.x"), measurements.GetValueOrDefault("env.y"), measurements.GetValueOrDefault("env.z")),
                    bare.Revision ?? 1, shown.ResultVersion),
                "Design.CableWinder.Summary.Bare"),
            new(CadTexts["CableWinder.Summary.Wound"],
                measurements.ContainsKey("turns")
                    ? CadTexts.Format("CableWinder.Summary.WoundValue", WindT3(measurements.GetValueOrDefault("wound.x"), measurements.GetValueOrDefault("wound.y"), measurements.GetValueOrDefault("wound.z")),
                        WindNumber(measurements.GetValueOrDefault("turns"), 2), (int)measurements.GetValueOrDefault("layers"))
                    : CadTexts["CableWinder.Summary.NotWound"],
                "Design.CableWinder.Summary.Wound"),
            new(CadTexts["CableWinder.Summary.Pose"], CableWinderPoseText(shown, bare),
                "Design.CableWinder.Summary.Pose"),
            new(CadTexts["CableWinder.Summary.Capacity"],
                measurements.ContainsKey("capacity") ? CadTexts.Format("CableWinder.Summary.CapacityValue", CableWinderLength(measurements.GetValueOrDefault("capacity"), unit)) : "—",
                "Design.CableWinder.Summary.Capacity"),
            new(CadTexts["PenHolder.Panel.Judge.Model"], CadTexts["CableWinder.Summary.ModelYes"],
                "Design.CableWinder.Summary.Model"),
        };
        // Each envelope axis must be at most 90 mm, with a 1e-6 tolerance for rounding. A missing
        // axis reads as 0 and passes.
        var fits = new[] { "env.x", "env.y", "env.z" }.All(axis => measurements.GetValueOrDefault(axis) <= 90.000001);
        lines.Add(new(CadTexts["PenHolder.Panel.Judge.Default"],
            fits ? CadTexts.Format("PenHolder.Panel.Judge.DefaultYes", CableWinderParameterResolver.F(90))
                 : CadTexts.Format("PenHolder.Panel.Judge.DefaultOver", CableWinderParameterResolver.F(90)),
            "Design.CableWinder.Summary.Default"));
        lines.Add(new(CadTexts["PenHolder.Panel.Judge.Device"], CableWinderDeviceText(shown),
            "Design.CableWinder.Summary.Target"));
        var ends = shown.Parameters;
        lines.Add(new DeskPlateLine(CadTexts["CableWinder.Summary.Ends"],
            CadTexts.Format("CableWinder.Summary.EndsValue", CableWinderEndKind(ends, "A"), CableWinderEndKind(ends, "B")),
            "Design.CableWinder.Summary.Ends"));
        // A bend source of "none" means unverified. Otherwise the path's smallest bend radius is
        // compared with the `Rb` parameter, and a model with no path (or no min bend) gets the
        // NoPath text.
        var bsrc = CableWinderParameterResolver.E(ends, "bsrc");
        var bend = bsrc == "none"
            ? CadTexts["CableWinder.Summary.BendUnverified"]
            : model?.Path?.MinBend is { } groove
                ? CadTexts.Format("CableWinder.Summary.BendChecked",
                    WindMm(groove.R), WindMm(CableWinderParameterResolver.N(ends, "Rb")))
                : CadTexts["CableWinder.Summary.BendChecked.NoPath"];
        lines.Add(new DeskPlateLine(CadTexts["CableWinder.Summary.Bend"], bend,
            "Design.CableWinder.Summary.Bend"));
        lines.Add(new DeskPlateLine(CadTexts["CableWinder.Summary.Physical"],
            CadTexts["CableWinder.Summary.PhysicalValue"],
            "Design.CableWinder.Summary.Physical"));
        return lines;
    }

    /// <summary>
    /// Compares the print size with the preview printer's build volume: x with Width, y with Depth,
    /// z with Height. For example, print.x 260 against a Width of 256 gives an excess of 4 mm on
    /// the W axis.
    /// </summary>
    private string CableWinderDeviceText(CadPartSetTemplateInstance shown)
    {
        var build = _previewBuildVolume;
        var measure = shown.Measurements;
        double[] size = [measure.GetValueOrDefault("print.x"), measure.GetValueOrDefault("print.y"), measure.GetValueOrDefault("print.z")];
        double[] over = [size[0] - build.Width, size[1] - build.Depth, size[2] - build.Height];
        var body = CableWinderRoleName("body");
        string text;
        // Differences up to 1e-6 count as fitting, so rounding noise does not report a piece as
        // too big.
        if (over.All(v => v <= 1e-6))
        {
            text = CadTexts.Format("LiddedBox.Panel.Judge.PieceFits", body);
        }
        else
        {
            var axes = new[] { CadTexts["PenHolder.Panel.Axis.W"], CadTexts["PenHolder.Panel.Axis.D"], CadTexts["PenHolder.Panel.Axis.H"] };
            var described = string.Join(CadTexts["Template.Host.ListSeparator"], over.Select((v, i) => (v, i)).Where(p => p.v > 1e-6)
                .Select(p => CadTexts.Format("PenHolder.Panel.Judge.Excess", axes[p.i], WindMm(p.v))));
            text = CadTexts.Format("LiddedBox.Panel.Judge.PieceOver", body, described);
        }
        return CadTexts.Format("LiddedBox.Panel.Judge.DeviceValue", PreviewPrinterDisplayName, CableWinderParameterResolver.F(build.Width), CableWinderParameterResolver.F(build.Depth),
            CableWinderParameterResolver.F(build.Height), text);
    }

    private void RefreshCableWinderPanel()
    {
        // Refreshes only while this panel is the one shown in `TemplateSettings` and an edit
        // session exists.
        if (_windPanel is null || ReferenceEquals(_windPanel, TemplateSettings) is false || _windEdit is null) return;
        var values = CableWinderValues();
        // `pending` is true while the draft is still being evaluated, and `draft` may be null.
        var (draft, pending) = CableWinderModelFor(values);
        var committed = _windResult ?? _windEdit.Committed;
        var cached = committed is null ? null : CableWinderParameterResolver.TryCached(committed.Parameters);
        // Shows the draft only once it has finished evaluating and is valid with geometry.
        // Otherwise it falls back to the cached model of the committed parameters, and then to the
        // draft even if that is null.
        var shown = draft is { IsValid: true, HasGeometry: true } && !pending ? draft : cached ?? draft;

        // Order of precedence: Blocked, then Evaluating, then the edit session's state. A Draft
        // with errors reads as Uncommitted, and a finished build is Valid only if its result can
        // be used.
        var suite = _windBlocked is not null ? "DeskPlate.State.Blocked"
            : pending ? "CableWinder.State.Evaluating"
            : _windEdit.State == TemplateEditState.Building ? "DeskPlate.State.Building"
            : _windEdit.State == TemplateEditState.Invalid ? "Template.Host.State.Invalid"
            : _windEdit.State == TemplateEditState.Draft ? (_windEdit.DraftErrors.Count > 0 ? "DeskPlate.State.Uncommitted" : "DeskPlate.State.Pending")
            : _windEdit.State == TemplateEditState.Stale ? "DeskPlate.State.Pending"
            : _windEdit.CanUseCurrentResult ? "DeskPlate.State.Valid" : "DeskPlate.State.Failed";
        var suiteText = CadTexts[suite];
        // The phase depends on whether the edit has already been applied to the design.
        _windHeader.Phase = CadTexts[_windEdit.IsApplied ? "Template.Host.Phase.Editing" : "Template.Host.Phase.Preview"];
        _windHeader.SuiteLine = CadTexts.Format("CableWinder.Panel.SuiteLine", _windName,
            CableWinderChoiceName("style", CableWinderParameterResolver.E(values, "style")), WindMm(CableWinderParameterResolver.N(values, "d")),
            CableWinderChoiceName("lexp", CableWinderParameterResolver.E(values, "lexp")),
            CableWinderEndKind(values, "A"), CableWinderEndKind(values, "B"));
        // With no committed result, the summary shows only the state. Otherwise it shows the
        // envelope, turns (shown as "0" when missing), the wound size, the result version and the
        // state.
        if (committed is null)
            _windHeader.SummaryLine = CadTexts.Format("DeskPlate.Header.NoResult", suiteText);
        else
        {
            var measure = committed.Measurements;
            _windHeader.SummaryLine = CadTexts.Format("CableWinder.Panel.Header",
                WindT3(measure.GetValueOrDefault("env.x"), measure.GetValueOrDefault("env.y"), measure.GetValueOrDefault("env.z")),
                measure.ContainsKey("turns") ? WindNumber(measure["turns"], 2) : "0",
                WindT3(measure.GetValueOrDefault("wound.x"), measure.GetValueOrDefault("wound.y"), measure.GetValueOrDefault("wound.z")),
                committed.ResultVersion, suiteText);
        }

        // Rebuilds the member chips each time: a body chip showing its revision (v1 when there is
        // none), then one chip per end. The end chip matching `_windEnd` is marked, and clicking
        // an end chip selects that end.
        _windHeader.Members.Clear();
        var revision = committed?.Outputs[0].Revision;
        _windHeader.Members.Add(new DeskPlateChip(CadTexts.Format("CableWinder.Panel.BodyChip", CableWinderRoleName("body")),
            "v" + (revision ?? 1).ToString(CultureInfo.InvariantCulture), "Design.CableWinder.Member.body", null, true));
        foreach (var end in CableWinderTemplateDefinition.Ends)
            _windHeader.Members.Add(new DeskPlateChip(CadTexts.Format("CableWinder.Panel.EndChip", end),
                CableWinderParameterResolver.T(values, end + ".id"),
                "Design.CableWinder.Member." + ("end" + end), new RelayCommand(() => SelectCableWinderEnd(end, true)), end == _windEnd));
        // Called once the chip list is complete, before the header is assigned to the settings
        // view model.
        _windHeader.NotifyMembers();
        TemplateSettings.HeaderContent = _windHeader;

        // Every block refresher gets the same values, draft, pending flag and model chosen above.
        RefreshCableWinderIssues(TemplateSettings, values, draft, pending, _windEdit);
        RefreshCableWinderCableBlocks(TemplateSettings, values, draft, pending, shown);
        RefreshCableWinderStyleBlocks(TemplateSettings, values, shown);
        RefreshCableWinderEndsBlock(TemplateSettings, values, shown);
        RefreshCableWinderClipBlocks(TemplateSettings, values, draft, pending, shown);
        RefreshCableWinderSummary(TemplateSettings, values, draft, pending, committed);
        RefreshCableWinderObservation();
    }

    private void RefreshCableWinderIssues(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, CableWinderModel? model,
        bool pending, TemplateEditSession edit)
    {
        // Turns a fix action into a block id with only dots. For example, "set:d=2;Rb=10" becomes
        // "set.d.2.Rb.10".
        static string Id(string action) => action.Replace(':', '.').Replace('=', '.').Replace(';', '.');
        var notices = new List<DeskPlateNotice>();
        var actions = new List<DeskPlateAction>();
        void AddCableWinderFix(string label, string fixAction, string id) =>
            actions.Add(new DeskPlateAction(label, new RelayCommand(() => CorrectCableWinder(fixAction)), id, "soft", ""));
        // Issues and fixes are listed only for a settled model. While evaluation is pending, a
        // single Evaluating notice is shown instead.
        if (model is not null && !pending)
        {
            foreach (var issue in model.Issues.Take(3))
            {
                var tab = CableWinderSettingsPresentation.TabOf(issue.ParameterId);
                // When the issue's field is on a tab other than the selected one, the notice
                // starts with that tab's label (or its id if the tab is not visible).
                var prefix = vm.SelectedTab is { } selected && selected.Id != tab
                    ? CadTexts.Format("CableWinder.Panel.OtherTab", vm.VisibleTabs.FirstOrDefault(t => t.Id == tab)?.Label ?? tab)
                    : "";
                notices.Add(new(PpNoticeKind.Danger,
                    prefix + CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(vm, issue.ParameterId), TemplateIssueText(vm, issue.Code, issue.Message)),
                    "Design.CableWinder.Issue." + issue.Code));
            }
            // At most three issues are listed. For example, five issues give three notices plus
            // one saying "2 more", and Locate jumps to the first issue's field.
            if (model.Issues.Count > 3)
                notices.Add(new(PpNoticeKind.Danger, CadTexts.Format("CableWinder.Panel.MoreIssues", model.Issues.Count - 3), "Design.CableWinder.Issue.More"));
            if (model.Issues.Count > 0)
                actions.Add(new(CadTexts["PenHolder.Panel.Locate"], new RelayCommand(() => CableWinderLocate(model.Issues[0].ParameterId)), "Design.CableWinder.Issue.Locate"));

            // Shows at most three fixes. A fix that leaves some issues unsolved gets a suffix with
            // `RemainingCount`. `searching` adds an info notice while more fixes may still arrive.
            var (fixes, searching) = CableWinderFixesFor(values, model);
            foreach (var fix in fixes.Take(3))
                AddCableWinderFix(
                    CableWinderFixLabel(fix) + (fix.RemainingCount > 0 ? CadTexts.Format("PenHolder.Panel.FixIncomplete", fix.RemainingCount) : ""),
                    fix.Action, "Design.CableWinder.Fix." + fix.IssueCode + "." + Id(fix.Action));
            if (searching)
                notices.Add(new(PpNoticeKind.Info, CadTexts["CableWinder.Panel.FixSearching"], "Design.CableWinder.Issue.FixSearching"));
        }
        else if (pending)
            notices.Add(new(PpNoticeKind.Info, CadTexts["CableWinder.Panel.Evaluating"], "Design.CableWinder.Issue.Evaluating"));
        // Shows the stored geometry failure when the parameters are valid but the edit session is
        // still Invalid.
        if (model is not null && !pending && model.IsValid && edit.State == TemplateEditState.Invalid && _windFailure is { } failure)
            notices.Add(new(PpNoticeKind.Danger, CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(vm, failure.Issue), failure.Cause()), "Design.CableWinder.Issue.Geometry"));
        // Dormant-field notes are joined into one warning, and each field label appears only once.
        var dormant = model?.Notes.Where(n => n.Code == "N-WIND-DORMANT-FIELD").ToArray() ?? [];
        if (dormant.Length > 0)
            notices.Add(new(PpNoticeKind.Warning,
                CadTexts.Format("CableWinder.Panel.DormantInputs", string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], dormant.Select(n => CableWinderFieldLabel(n.Field)).Distinct())),
                "Design.CableWinder.Issue.Dormant"));

        // With no notices, the block is removed, and any actions collected are dropped with it.
        if (notices.Count == 0)
        {
            vm.SetBlock("issues", null);
            return;
        }
        var block = WindBlock("issues");
        // The caption offers fixes only when at least one "soft" fix action was added. The Locate
        // action alone does not count.
        block.Caption = CadTexts[actions.Any(a => a.Tone == "soft") ? "CableWinder.Panel.FixCaption" : "PenHolder.Panel.FixNone"];
        block.Notices = notices;
        block.Actions = actions;
        vm.SetBlock("issues", block);
    }

    /// <summary>
    /// Reads the text after the first ':' as "field=value" pairs separated by ';', with values in
    /// invariant culture. For example, "x:d=2.5;Rb=10" gives two pairs and uses the "Both" wording.
    /// </summary>
    private string CableWinderFixLabel(CableWinderFix fix)
    {
        var pairs = fix.Action[(fix.Action.IndexOf(':') + 1)..].Split(';', StringSplitOptions.RemoveEmptyEntries).Select(pair =>
        {
            var part = pair.Split('=', 2); var to = double.Parse(part[1], NumberStyles.Float, CultureInfo.InvariantCulture);
            // Shows the field's current value only when the panel is open and the value is a
            // number. Otherwise the fix is worded as "set to" instead of "change from … to".
            var from = _windPanel is null || CableWinderValues().GetValueOrDefault(part[0]) is not TemplateNumberValue n ? double.NaN : n.Value;
            return double.IsNaN(from) ? CadTexts.Format("PenHolder.Panel.FixSet", CableWinderFieldLabel(part[0]), WindNumber(to, 3))
                : CadTexts.Format("CableWinder.Fix.Change", CableWinderFieldLabel(part[0]), WindNumber(from, 3), WindNumber(to, 3));
        }).ToArray();
        return CadTexts.Format(pairs.Length > 1 ? "CableWinder.Fix.Both" : "CableWinder.Fix.One",
            string.Join(CadTexts["Template.Host.ListSeparator"], pairs));
    }
}
