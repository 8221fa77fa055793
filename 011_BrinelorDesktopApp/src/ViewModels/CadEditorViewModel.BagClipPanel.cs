/*
 * Builds the text and panel blocks that the CAD editor shows for a bag-clip part set.
 * RefreshBagClipPanel is the entry point: it reads the form values, gets a draft model and a
 * pending flag, and finds the last committed result. It then picks which model the result blocks
 * should read, fills the shared header object, and passes the same inputs to the per-section
 * refresh methods. The summary helpers combine three sources: the committed instance's
 * measurements, the cached model's status, and the preview printer's build volume. Every visible
 * string comes from a localized key built from roles, status values or issue codes, so each new
 * value needs a matching key.
 */
using Brinelor.Desktop.App.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Templates;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core;
using TorviNia.HostContracts;
using TorviNia.Importing;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Geometry failure kept for the issues section, holding a field id, the reason codes and the
    /// message text. The text is a delegate, so it is resolved each time it is shown. It is read
    /// only when the draft model is valid but the edit session is Invalid.
    /// </summary>
    private (string Id, System.Func<string> Text, IReadOnlyList<string> Why)? _bgcFailure;

    /// <summary>
    /// Resets every list to empty and every text to "" so the block can be refilled without
    /// leftovers from an earlier fill.
    /// </summary>
    private static void BgcClear(DeskPlateBlockViewModel block)
    {
        block.Lines = Array.Empty<DeskPlateLine>();
        block.Chips = Array.Empty<DeskPlateChip>();
        block.Actions = Array.Empty<DeskPlateAction>();
        block.Figure = null;
        block.FigureAccent = null;
        block.FigureCaption = "";
        block.Caption = "";
        block.Statuses = Array.Empty<DeskPlateStatusRow>();
        block.Notices = Array.Empty<DeskPlateNotice>();
    }

    /// <summary>
    /// Card detail text made from the chosen style's display name, the number of outputs and the
    /// result version.
    /// </summary>
    internal static string BagClipDetail(CadPartSetTemplateInstance instance)
    {
        return UiTexts.Format("BagClip.Card.Detail",
            BagClipChoiceName("style", BagClipParameterResolver.E(instance.Parameters, "style")),
            instance.Outputs.Count,
            instance.ResultVersion);
    }

    /// <summary>
    /// Uses the output's own PrintPose and falls back to the first pose candidate for its role. For
    /// example, role "hook" with no pose and first candidate "flat" gives "BagClip.Pose.hook.flat".
    /// </summary>
    internal static string BagClipOutputPoseKey(CadPartSetTemplateOutput output)
    {
        var pose = output.PrintPose
            ?? BagClipTemplateDefinition.PoseCandidates(output.Role)[0];
        return "BagClip.Pose." + output.Role + "." + pose;
    }

    /// <summary>
    /// The pose is resolved the same way as in BagClipOutputPoseKey, so the overhang lookup and the
    /// label refer to the same pose.
    /// </summary>
    private string BagClipPoseText(CadPartSetTemplateInstance instance, CadPartSetTemplateOutput output)
    {
        var pose = output.PrintPose
            ?? BagClipTemplateDefinition.PoseCandidates(output.Role)[0];
        // A missing "<role>.overhang.<pose>" measurement leaves overhang at 0, so it is reported
        // as minor.
        instance.Measurements.TryGetValue(output.Role + ".overhang." + pose, out var overhang);
        // An overhang below 5.0 gets the "minor" suffix. Anything from 5.0 up shows the rounded
        // value instead, so 12.3 shows through R(12.3, 0).
        return CadTexts[BagClipOutputPoseKey(output)]
            + (overhang < 5.0
                ? CadTexts["BagClip.Pose.Minor"]
                : CadTexts.Format("BagClip.Pose.Area",
                    BagClipParameterResolver.R(overhang, 0)));
    }

    /// <summary>
    /// Base label for the kind and value, plus an optional clause listing the reasons. Duplicate
    /// reason codes appear once, and an empty list adds nothing.
    /// </summary>
    private string BagClipStatusText(string kind, string value, IReadOnlyList<string> why)
    {
        return CadTexts["BagClip.Status." + kind + "." + value]
            + (why.Count > 0
                ? CadTexts.Format(
                    "BagClip.Status.Why",
                    string.Join(
                        CadTexts["StorageLabel.Rules.NameSeparator"],
                        why.Distinct().Select(w => CadTexts["BagClip.Status." + kind + "Why." + w])))
                : "");
    }

    /// <summary>
    /// Emits the status lines in a fixed order. Fit and Material are left out when their value is
    /// "na". The Hold line comes from the model's style, not from the status.
    /// </summary>
    private IEnumerable<DeskPlateLine> BagClipStatusLines(BagClipStatus st, BagClipModel model)
    {
        yield return new DeskPlateLine(CadTexts["BagClip.Status.Structure"], CadTexts["BagClip.Status.Structure." + st.Structure], "Design.BagClip.Status.Structure");
        if (st.Fit != "na")
        {
            yield return new DeskPlateLine(CadTexts["BagClip.Status.Fit"], CadTexts["BagClip.Status.Fit." + st.Fit], "Design.BagClip.Status.Fit");
        }

        yield return new DeskPlateLine(CadTexts["BagClip.Status.Bag"], BagClipStatusText("Bag", st.Bag, st.BagWhy), "Design.BagClip.Status.Bag");
        yield return new DeskPlateLine(CadTexts["BagClip.Status.Cover"], CadTexts["BagClip.Status.Cover." + st.Cover], "Design.BagClip.Status.Cover");
        yield return new DeskPlateLine(CadTexts["BagClip.Status.Path"], BagClipStatusText("Path", st.Path, st.PathWhy), "Design.BagClip.Status.Path");
        yield return new DeskPlateLine(CadTexts["BagClip.Status.Hold"], CadTexts["BagClip.Status.Hold." + model.Style], "Design.BagClip.Status.Hold");
        if (st.Material != "na")
        {
            yield return new DeskPlateLine(CadTexts["BagClip.Status.Material"], CadTexts["BagClip.Status.Material." + st.Material], "Design.BagClip.Status.Material");
        }
    }

    /// <summary>
    /// Summary rows in this order: assembly envelope, length, one row per output, status lines,
    /// printer fit, the 90 mm default check, and the real-world note.
    /// </summary>
    internal IReadOnlyList<DeskPlateLine> BagClipSummaryLines(CadPartSetTemplateInstance shown)
    {
        // TryCached can return null when no model is cached for these parameters; the status lines
        // are then skipped.
        var model = BagClipParameterResolver.TryCached(shown.Parameters);
        var m = shown.Measurements;

        // Style "S03" changes both the first row's label and the final real-world note to the
        // elastic wording.
        var unloaded = BagClipParameterResolver.E(shown.Parameters, "style") == "S03";
        IReadOnlyList<DeskPlateLine> lines =
        [
            new DeskPlateLine(
                CadTexts[unloaded ? "BagClip.Summary.Unloaded" : "BagClip.Summary.Assembly"],
                CadTexts.Format(
                    "BagClip.Summary.PrintedValue",
                    BgcT3([m.GetValueOrDefault("env.x"), m.GetValueOrDefault("env.y"), m.GetValueOrDefault("env.z")]),
                    shown.Outputs.Count,
                    shown.ResultVersion),
                "Design.BagClip.Summary.Printed"),
            new DeskPlateLine(
                CadTexts["BagClip.Summary.Length"],
                CadTexts.Format(
                    "BagClip.Summary.LengthValue",
                    BgcMm(m.GetValueOrDefault("leff")),
                    BgcMm(m.GetValueOrDefault("length.total"))),
                "Design.BagClip.Summary.Length")
        ];
        // The collection literal is copied into a list so rows can be appended.
        var rows = new List<DeskPlateLine>(lines);
        // Each output row shows its x/y/z size, its revision (1 when none is set) and its pose
        // text with overhang.
        foreach (var output in shown.Outputs)
        {
            rows.Add(
                new DeskPlateLine(
                    CadTexts.Format("BagClip.Summary.Member", BagClipRoleName(output.Role)),
                    CadTexts.Format(
                        "BagClip.Summary.MemberValue",
                        BgcT3([
                            m.GetValueOrDefault(output.Role + ".x"),
                            m.GetValueOrDefault(output.Role + ".y"),
                            m.GetValueOrDefault(output.Role + ".z")]),
                        output.Revision ?? 1,
                        BagClipPoseText(shown, output)),
                    "Design.BagClip.Summary.Member." + output.Role));
        }

        var st = model?.Status;
        if (st is not null)
        {
            rows.AddRange(BagClipStatusLines(st, model!));
        }
        rows.Add(new DeskPlateLine(CadTexts["BagClip.Status.Print"], BagClipDeviceText(shown), "Design.BagClip.Status.Print"));

        // The default check passes only when every envelope axis is at most 90 with a 1e-6
        // tolerance. A missing measurement counts as 0 and passes. For example, 90.0000005 passes
        // and 90.01 fails.
        var defaultOk = new[] { "env.x", "env.y", "env.z" }.All(k => m.GetValueOrDefault(k) <= 90.000001);
        rows.Add(
            new DeskPlateLine(
                CadTexts["PenHolder.Panel.Judge.Default"],
                defaultOk
                    ? CadTexts.Format("PenHolder.Panel.Judge.DefaultYes", BagClipParameterResolver.R(90.0, 2))
                    : CadTexts.Format("PenHolder.Panel.Judge.DefaultOver", BagClipParameterResolver.R(90.0, 2)),
                "Design.BagClip.Summary.Default"));
        rows.Add(new DeskPlateLine(
            CadTexts["BagClip.Status.Real"],
            CadTexts[unloaded ? "BagClip.Status.Real.elastic" : "BagClip.Status.Real.unverified"],
            "Design.BagClip.Status.Real"));

        return rows;
    }

    /// <summary>
    /// For each output, compares its size with the preview build volume. Swapping x and y (turning
    /// the part on the bed) is used only when the turned part fits on every axis. Example with a
    /// 200×150×100 volume and a 120×190×50 part: straight gives [-80, 40, -50] and fails, while
    /// turned gives [-10, -30, -50], which fits.
    /// </summary>
    private string BagClipDeviceText(CadPartSetTemplateInstance shown)
    {
        var v = _previewBuildVolume;
        var m = shown.Measurements;
        var axes = new[] { CadTexts["PenHolder.Panel.Axis.W"], CadTexts["PenHolder.Panel.Axis.D"], CadTexts["PenHolder.Panel.Axis.H"] };
        var pieces = new List<string>();
        foreach (var out2 in shown.Outputs)
        {
            var sz = new[]
            {
                m.GetValueOrDefault(out2.Role + ".x"),
                m.GetValueOrDefault(out2.Role + ".y"),
                m.GetValueOrDefault(out2.Role + ".z")
            };
            var over = new[] { sz[0] - v.Width, sz[1] - v.Depth, sz[2] - v.Height };
            var orientedOver = new[] { sz[1] - v.Width, sz[0] - v.Depth, over[2] };
            // The 1e-6 tolerance keeps a part that exactly matches the volume from being reported
            // as over.
            if (orientedOver.All(x => x <= 1e-6))
            {
                over = orientedOver;
            }

            var role = BagClipRoleName(out2.Role);
            // If the turned layout did not fit, the straight excess is reported, so the message
            // names the original axes.
            if (over.All(x => x <= 1e-6))
            {
                pieces.Add(CadTexts.Format("LiddedBox.Panel.Judge.PieceFits", role));
            }
            else
            {
                // Lists only the axes that are over the limit, using the index to pick the width,
                // depth or height label.
                var excess = string.Join(
                    CadTexts["Template.Host.ListSeparator"],
                    over.Select((n, i) => new { n, i })
                        .Where(p => p.n > 1e-6)
                        .Select(p => CadTexts.Format("PenHolder.Panel.Judge.Excess", axes[p.i], BgcMm(p.n))));
                pieces.Add(CadTexts.Format("LiddedBox.Panel.Judge.PieceOver", role, excess));
            }
        }

        // Printer name and the rounded volume dimensions come first, then the verdict for each
        // piece.
        return CadTexts.Format(
            "LiddedBox.Panel.Judge.DeviceValue",
            PreviewPrinterDisplayName,
            BagClipParameterResolver.R(v.Width, 2),
            BagClipParameterResolver.R(v.Depth, 2),
            BagClipParameterResolver.R(v.Height, 2),
            string.Join(CadTexts["Template.Host.ListSeparator"], pieces));
    }

    /// <summary>
    /// Rebuilds the header and every result section from the current form values and the last
    /// committed result.
    /// </summary>
    private void RefreshBagClipPanel()
    {
        var vm = _bgcPanel;
        // Does nothing unless an edit session exists and this panel is the one currently bound to
        // TemplateSettings.
        if (vm is null || !ReferenceEquals(vm, TemplateSettings) || _bgcEdit is not { } edit)
        {
            return;
        }

        var values = BagClipValues();
        var (formStateModel, pending) = BagClipModelFor(values);
        // A result held in _bgcResult is used before the session's committed instance.
        var committed = _bgcResult ?? edit.Committed;
        // shown is the cached model of the committed parameters. It stays null until that model is
        // cached.
        var shown = committed is not null
            ? BagClipParameterResolver.TryCached(committed.Parameters)
            : null;

        // A draft with errors never supplies the current model.
        var draftFailed = edit.DraftErrors.Count > 0;
        // The draft model is used when it is error free, has drawable geometry, is not pending and
        // has no C-FIELD issue. Otherwise the committed cached model is used. If that is missing
        // too, the draft is the fallback only when it has geometry and nothing failed or is
        // pending; otherwise current is null.
        var current = !draftFailed && formStateModel is not null && formStateModel.HasGeometry && formStateModel.Drawable && !pending && formStateModel.Issues.All(i => i.Code != "C-FIELD")
            ? formStateModel
            : shown ?? (draftFailed || formStateModel is null || !formStateModel.HasGeometry || pending ? null : formStateModel);
        // When the draft has failed and the committed model is not cached, WarmBagClip is called
        // with the committed parameters so that a later refresh can show them.
        if (draftFailed && committed is not null && shown is null)
        {
            WarmBagClip(committed.Parameters);
        }

        var style = BagClipParameterResolver.E(values, "style");
        // State text priority: blocked, then evaluating, then the edit state. A Draft state is
        // shown as uncommitted when it has errors and as pending when it has none.
        var blockedText = _bgcBlocked is null ? null : "DeskPlate.State.Blocked";
        var stateText = CadTexts[blockedText ?? (pending
            ? "BagClip.State.Evaluating"
            : edit.State switch
            {
                TemplateEditState.Building => "DeskPlate.State.Building",
                TemplateEditState.Invalid => "Template.Host.State.Invalid",
                TemplateEditState.Draft => edit.DraftErrors.Count > 0 ? "DeskPlate.State.Uncommitted" : "DeskPlate.State.Pending",
                TemplateEditState.Stale => "DeskPlate.State.Pending",
                _ => edit.CanUseCurrentResult ? "DeskPlate.State.Valid" : "DeskPlate.State.Failed"
            })];
        var members = BagClipTemplateDefinition.Members(style);

        // Phase text depends on whether the edit is already applied.
        _bgcHeader.Phase = CadTexts[edit.IsApplied ? "Template.Host.Phase.Editing" : "Template.Host.Phase.Preview"];
        _bgcHeader.SuiteLine = CadTexts.Format("BagClip.Panel.SuiteLine", _bgcName, BagClipChoiceName("style", style), members.Count);
        // Without a committed result the summary line shows only the state.
        if (committed is null)
        {
            _bgcHeader.SummaryLine = CadTexts.Format("DeskPlate.Header.NoResult", stateText);
        }
        else
        {
            var sm = committed.Measurements;
            // A dash stays in place for any status part that has no cached committed model.
            var fit = "—";
            var bag = "—";
            var path = "—";
            if (shown?.Status is { } stx)
            {
                fit = stx.Fit == "na" ? CadTexts["BagClip.Status.Fit.na"] : CadTexts["BagClip.Status.Fit." + stx.Fit];
                bag = CadTexts["BagClip.Status.Bag." + stx.Bag];
                path = CadTexts["BagClip.Status.Path." + stx.Path];
            }

            _bgcHeader.SummaryLine = CadTexts.Format(
                "BagClip.Panel.Header",
                BgcT3([sm.GetValueOrDefault("env.x"), sm.GetValueOrDefault("env.y"), sm.GetValueOrDefault("env.z")]),
                fit,
                bag,
                path,
                committed.ResultVersion,
                stateText);
        }

        // Chips are rebuilt from scratch on each refresh, and NotifyMembers below tells the view
        // about the new list.
        _bgcHeader.Members.Clear();
        var chipped = BagClipShownRoles();
        foreach (var role in members)
        {
            var chipRole = role;
            // A member that exists in the committed result shows "v" plus its revision; otherwise
            // it shows the "new" text.
            var roleText = committed?.Output(role) is { } o
                ? "v" + (o.Revision ?? 1).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : CadTexts["BagClip.Panel.MemberNew"];
            // With several members, a chip can be clicked only if the role has an item id or is
            // currently shown, and the focused role is marked. A style with a single member gets
            // one fixed chip that is marked and cannot be clicked.
            _bgcHeader.Members.Add(members.Count > 1
                ? new DeskPlateChip(
                    BagClipRoleName(role),
                    roleText,
                    "Design.BagClip.Member." + role,
                    _bgcItemIds.ContainsKey(role) || chipped.Contains(role)
                        ? new RelayCommand(() => SelectBagClipMember(chipRole))
                        : null,
                    role == _bgcFocusRole)
                : new DeskPlateChip(CadTexts.Format("BagClip.Panel.MemberChip", BagClipRoleName(role)), roleText, "Design.BagClip.Member." + role, null, true));
        }

        if (committed is not null)
        {
            // Committed outputs whose role is not a member of the current style get a retired chip
            // that cannot be clicked.
            foreach (var other in committed.Outputs.Where(o => !members.Contains(o.Role)))
            {
                _bgcHeader.Members.Add(new DeskPlateChip(
                    BagClipRoleName(other.Role),
                    CadTexts["BagClip.Panel.MemberRetired"],
                    "Design.BagClip.Member.Retired." + other.Role,
                    null,
                    false));
            }
        }

        _bgcHeader.NotifyMembers();
        vm.HeaderContent = _bgcHeader;

        // Every section gets the same values and models so that the blocks agree with the header.
        RefreshBagClipIssues(vm, values, formStateModel, pending, edit);
        RefreshBagClipBagBlocks(vm, values, formStateModel, pending, current, committed);
        RefreshBagClipFitBlocks(vm, values, formStateModel, pending, current, committed);
        RefreshBagClipCheckBlocks(vm, values, formStateModel, pending, current, committed);
        RefreshBagClipSummary(vm, values, formStateModel, pending, committed);
        RefreshBagClipObservation();
    }

    /// <summary>
    /// 読み筋の注記。古い結論を表示しているとき、状態を誤認しないよう文言を出す。
    /// </summary>
    private DeskPlateNotice BagClipSourceNotice(
        BagClipModel current,
        bool pending,
        BagClipModel source,
        CadPartSetTemplateInstance shown,
        string id)
    {
        // While evaluation is pending, or when no model is being read, no notice is needed.
        if (pending || source is null)
        {
            return null;
        }

        // The block reads the current model while that model is invalid, so its conclusions are
        // flagged as conflicting.
        if (ReferenceEquals(source, current) && !current.IsValid)
        {
            return new(PpNoticeKind.Warning, CadTexts["BagClip.Panel.ReadCurrentConflict"], "Design.BagClip.Read." + id);
        }

        // The block reads some other model, the committed one, while the draft is invalid or has
        // errors. The notice names the committed result version.
        if (!ReferenceEquals(source, current) && shown is not null && (current is { IsValid: false } || _bgcEdit?.DraftErrors is { Count: > 0 }))
        {
            return new(PpNoticeKind.Warning, CadTexts.Format("BagClip.Panel.ReadLastValid", shown.ResultVersion), "Design.BagClip.Read." + id);
        }

        return null;
    }

    private void RefreshBagClipIssues(
        TemplateSettingsViewModel vm,
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values,
        BagClipModel model,
        bool pending,
        TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // Turns an action string into an id segment by replacing ':', '=' and ';' with '.'. For
        // example, "a:b=c" becomes "a.b.c".
        static string Id(string action) => action.Replace(':', '.').Replace('=', '.').Replace(';', '.');
        // While a model is being evaluated, the existing result blocks are held as they are
        // instead of being rebuilt.
        if (pending && model is not null)
        {
            HoldTemplateResultBlocks(vm);
        }
        else
        {
            ReleaseTemplateResultBlocks(vm);
            var notices = new List<DeskPlateNotice>();
            var actions = new List<DeskPlateAction>();
            if (model is not null && !pending)
            {
                // Lists at most three issues. The index is passed to FirstSeen so that each issue
                // gets its own argument text.
                foreach (var (issue, index) in model.Issues.Take(3).Select((issue, index) => (issue, index)))
                {
                    var text = BagClipIssueText(issue.Code, issue.Message);
                    var param = BagClipParameterResolver.FirstSeen(model, index);
                    if (param is not null)
                    {
                        text += CadTexts["BagClip.Arg.ClauseSeparator"] + BagClipArgumentText(param);
                    }

                    notices.Add(new(PpNoticeKind.Danger, CadTexts.Format("Template.Host.OutputBlock.FieldCause", BagClipFieldPlace(vm, issue.ParameterId), text), "Design.BagClip.Issue." + issue.Code));
                }

                // With five issues, three are listed and one notice reports the other 2.
                if (model.Issues.Count > 3)
                {
                    notices.Add(new(PpNoticeKind.Danger, CadTexts.Format("BagClip.Panel.MoreIssues", model.Issues.Count - 3), "Design.BagClip.Issue.More"));
                }

                if (model.Issues.Count > 0)
                {
                    // The locate action always jumps to the first issue's parameter.
                    actions.Add(new DeskPlateAction(CadTexts["PenHolder.Panel.Locate"], new RelayCommand(() => BagClipLocate(model.Issues[0].ParameterId)), "Design.BagClip.Issue.Locate", "ghost", ""));
                }

                // Up to three fixes are offered. active means the fix search is still running,
                // which adds an info notice.
                var (fixes, active) = BagClipFixesFor(values, model);
                foreach (var fix in fixes.Take(3))
                {
                    actions.Add(new DeskPlateAction(BagClipFixLabel(fix), new RelayCommand(() => CorrectBagClip(fix.Action)), "Design.BagClip.Fix." + fix.IssueCode + "." + Id(fix.Action), "soft", ""));
                }

                if (active)
                {
                    notices.Add(new(PpNoticeKind.Info, CadTexts["BagClip.Panel.FixSearching"], "Design.BagClip.Issue.FixSearching"));
                }
            }
            else if (pending)
            {
                notices.Add(new(PpNoticeKind.Info, CadTexts["BagClip.Panel.Evaluating"], "Design.BagClip.Issue.Evaluating"));
            }

            // The stored geometry failure is shown only when the inputs are valid but the build
            // left the session Invalid.
            if (model is not null && !pending && model.IsValid && edit.State == TemplateEditState.Invalid && _bgcFailure is { } failure)
            {
                notices.Add(new(PpNoticeKind.Danger, CadTexts.Format("Template.Host.OutputBlock.FieldCause", BagClipFieldPlace(vm, failure.Id), failure.Text()), "Design.BagClip.Issue.Geometry"));
            }

            // Tips come only from warn-level notes and are deduplicated by code and message. The
            // block is removed when none remain.
            var notes = model is null || pending
                ? Array.Empty<DeskPlateNotice>()
                : model.Notes
                    .Where(n => n.Level == "warn")
                    .DistinctBy(n => n.Code + "|" + n.Message)
                    .Select(n => new DeskPlateNotice(PpNoticeKind.Warning, BagClipIssueText(n.Code, n.Message), "Design.BagClip.Tip." + n.Code))
                    .ToArray();
            if (notes.Length == 0)
            {
                vm.SetBlock("tips", null);
            }
            else
            {
                var block = BgcBlock("tips");
                block.Notices = notes;
                vm.SetBlock("tips", block);
            }

            // style で効かない入力
            var dormant = model?.Dormant.ToArray() ?? [];
            if (dormant.Length != 0)
            {
                notices.Add(new(PpNoticeKind.Warning, CadTexts.Format("BagClip.Panel.DormantInputs", string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], dormant.Select(d => BagClipFieldPlace(null, d.ParameterId)).Distinct())), "Design.BagClip.Issue.Dormant"));
            }

            // The issues block is removed entirely when it would have no notices and no actions.
            if (notices.Count == 0 && actions.Count == 0)
            {
                vm.SetBlock("issues", null);
            }
            else
            {
                var block = BgcBlock("issues");
                // A model with no issues gets no caption. Otherwise the caption says whether any
                // fix action ("soft" tone) is offered. A null model also gets the no-fix caption.
                block.Caption = model is not null && model.Issues.Count == 0
                    ? ""
                    : CadTexts[actions.Any(a => a.Tone == "soft") ? "BagClip.Panel.FixCaption" : "PenHolder.Panel.FixNone"];
                block.Notices = notices;
                block.Actions = actions;
                vm.SetBlock("issues", block);
            }
        }
    }

    /// <summary>
    /// The warning code itself is passed as the fallback text for the key.
    /// </summary>
    private string BagClipWarnName(string code)
    {
        return TemplateUiText.Resolve("BagClip.Warn." + code, code);
    }

    private string BagClipFixLabel(BagClipFix fix)
    {
        // 複数変更・新規警告・削減不足を説明文に折り込む
        var s = BagClipIssueText(fix.Code, fix.Label);
        if (fix.ChangesSeveral)
        {
            s += CadTexts["BagClip.Fix.Several"];
        }

        if (fix.NewWarnings.Count > 0)
        {
            s += CadTexts.Format("BagClip.Fix.NewWarnings", string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], fix.NewWarnings.Select(BagClipWarnName)));
        }

        // Remaining issues add a count of how many are left; otherwise the fix is marked as
        // verified.
        return s + (fix.RemainingCount > 0
            ? CadTexts.Format("PenHolder.Panel.FixIncomplete", fix.RemainingCount)
            : CadTexts["BagClip.Fix.Verified"]);
    }
}
