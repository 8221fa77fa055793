/*
 * Builds the plant-label template settings panel from the current edit session and its evaluated
 * model. RefreshPlantLabelPanel is the entry point: it reads the panel, the edit session and the
 * last result, and evaluates a fresh model from the current values. It then chooses which model to
 * read shapes from and derives a state chip. It rebuilds the shared header, then calls the
 * identity, issue, shape, text, fit and summary refreshers in a fixed order.
 * RefreshPlantLabelIssues fills the "issues" and "tips" blocks, using _pltFailure and the model's
 * issues, fixes and notes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PlantLabel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// When non-null, the state chip shows Blocked ahead of every other state; only its nullness is
    /// read here.
    /// </summary>
    private string? _pltBlocked;
    /// <summary>
    /// Parameter id, a deferred message and roles for a geometry failure; the message delegate is
    /// only invoked when the notice is built, in RefreshPlantLabelIssues.
    /// </summary>
    private (string Id, Func<string> Message, IReadOnlyList<string> Roles)? _pltFailure;

    /// <summary>
    /// Compares each output's print extents (role + ".print.x/y/z") against the preview build
    /// volume and returns one device line. Missing measurements default to 0 and so count as
    /// fitting. For example, with w=210 and bed.Width=200 the excess is 10, so only the W axis is
    /// listed and the part is reported as over; a part is reported as fitting only when all three
    /// excesses are at most 1e-6.
    /// </summary>
    private string PlantLabelDeviceText(CadPartSetTemplateInstance shown)
    {
        var bed = _previewBuildVolume;
        var geo = shown.Measurements;
        var style = PlantLabelStyleOf(shown);
        var parts = new List<string>();
        foreach (var o in shown.Outputs)
        {
            var w = geo.GetValueOrDefault(o.Role + ".print.x");
            var d = geo.GetValueOrDefault(o.Role + ".print.y");
            var h = geo.GetValueOrDefault(o.Role + ".print.z");
            // The order W, D, H must match the axes array below, because excesses are labelled by
            // index.
            double[] excess = [w - bed.Width, d - bed.Depth, h - bed.Height];
            var part = PlantLabelRoleName(o.Role, style);
            if (excess.All(v => v <= 1e-6))
            {
                parts.Add(CadTexts.Format("LiddedBox.Panel.Judge.PieceFits", part));
                continue;
            }

            string[] axes = [CadTexts["PenHolder.Panel.Axis.W"], CadTexts["PenHolder.Panel.Axis.D"], CadTexts["PenHolder.Panel.Axis.H"]];
            var beyond = string.Join(CadTexts["Template.Host.ListSeparator"],
                excess.Select((v, i) => (v, i)).Where(p => p.v > 1e-6)
                    .Select(p => CadTexts.Format("PenHolder.Panel.Judge.Excess", axes[p.i], PlMm(p.v))));
            parts.Add(CadTexts.Format("LiddedBox.Panel.Judge.PieceOver", part, beyond));
        }

        // Bed dimensions are rounded to 2 places, and the per-part verdicts are joined with the
        // list separator; PreviewPrinterDisplayName is assumed non-null here.
        return CadTexts.Format("LiddedBox.Panel.Judge.DeviceValue", PreviewPrinterDisplayName!, PlantLabelParameterResolver.R(bed.Width, 2), PlantLabelParameterResolver.R(bed.Depth, 2), PlantLabelParameterResolver.R(bed.Height, 2), string.Join(CadTexts["Template.Host.ListSeparator"], parts));
    }

    // 预设名只服务身份行的产品名，与受控 style 参数相互独立
    private static string PlantLabelPresetOf(string style) => style switch { "S02" => "F21-B", "S03" => "F21-C", _ => "F21-A" };

    // 按当前插接模式给出的区块集
    private static IReadOnlyList<string> PlantLabelRegions(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        PlantLabelParameterResolver.IsInsert(values) ? ["insert", "text", "stem", "fit", "env"]
                                                     : ["head", "text", "stem", "env"];

    /// <summary>
    /// Does nothing unless the panel exists, is the TemplateSettings currently shown, and an edit
    /// session is open.
    /// </summary>
    private void RefreshPlantLabelPanel()
    {
        var vm = _pltPanel;
        var edit = _pltEdit;
        if (vm is null || !ReferenceEquals(vm, TemplateSettings) || edit is null)
        {
            return;
        }

        var values = PlantLabelValues();
        var evaluated = PlantLabelModelFor(values);
        var fresh = evaluated.Model;
        var pending = evaluated.Propose;
        // A newer result in _pltResult takes precedence over the session's committed instance.
        var shown = _pltResult ?? edit.Committed;
        // The shape source below uses the fresh model only when there are no draft errors, it is
        // drawable with a body, evaluation is not pending and it has no C-PLT-RANGE issue.
        // Otherwise it falls back to the saved model, then to a fresh model with a body, else
        // null.
        var saved = shown is null ? null : PlantLabelSavedModel(shown);
        // 模型的轻量诊断：读这一份，与健康行、整改码、警示行同一个状态源
        var shape = !edit.DraftErrors.Any()
                    && fresh?.Drawable == true && fresh.Body is not null
                    && !pending
                    && fresh.Issues.All(i => i.Code != "C-PLT-RANGE")
            ? fresh
            : saved ?? (!edit.DraftErrors.Any() && fresh?.Body is not null && !pending ? fresh : null);
        // 含范围拒绝的整改：读当前有效结果，拒绝不清空、入口不消失
        if (edit.DraftErrors.Count > 0 && shown is not null && saved is null)
        {
            // When draft errors exist and a shown result has no saved model yet, WarmPlantLabel is
            // called on that result so later refreshes can read it.
            WarmPlantLabel(shown);
        }

        var style = PlantLabelParameterResolver.E(values, "style");
        // Precedence is: blocked, then evaluating, then awaiting migration, then the edit state. A
        // draft with errors reads as Uncommitted, while a clean draft and a stale session both
        // read as Pending. Any other state is Valid if the current result is usable, else Failed.
        var state = _pltBlocked is not null ? "DeskPlate.State.Blocked"
                    : pending ? "PlantLabel.State.Evaluating"
                    : _pltAwait is not null ? "PlantLabel.State.AwaitMigration"
                    : edit.State switch
                    {
                        TemplateEditState.Building => "DeskPlate.State.Building",
                        TemplateEditState.Invalid => "Template.Host.State.Invalid",
                        TemplateEditState.Draft => edit.DraftErrors.Count > 0 ? "DeskPlate.State.Uncommitted" : "DeskPlate.State.Pending",
                        TemplateEditState.Stale => "DeskPlate.State.Pending",
                        _ => edit.CanUseCurrentResult ? "DeskPlate.State.Valid" : "DeskPlate.State.Failed"
                    };
        var chipState = CadTexts[state];
        _pltHeader.Phase = CadTexts[edit.IsApplied ? "Template.Host.Phase.Editing" : "Template.Host.Phase.Preview"];
        // Style S02 shows its ar.dir choice; other styles show a member-count text, "2" for S03
        // and "1" otherwise. The preset maps S02 to F21-B, S03 to F21-C and anything else to
        // F21-A.
        _pltHeader.SuiteLine = CadTexts.Format("PlantLabel.Panel.SuiteLine", _pltName, PlantLabelPresetOf(style), PlantLabelChoiceName("style", style),
            style == "S02" ? PlantLabelChoiceName("ar.dir", PlantLabelParameterResolver.E(values, "ar.dir")) : CadTexts["PlantLabel.Panel.MembersCount." + (style == "S03" ? "2" : "1")]);
        if (shown is null)
        {
            _pltHeader.SummaryLine = CadTexts.Format("DeskPlate.Header.NoResult", chipState);
        }
        else
        {
            var geo = shown.Measurements;
            // Only an insert-mode saved model gets a seat line; everything else is described as a
            // single piece.
            var seat = saved is { IsInsert: true } ? PlantLabelSeatLine(saved) : CadTexts["PlantLabel.Panel.SinglePiece"];
            _pltHeader.SummaryLine = CadTexts.Format("PlantLabel.Panel.Header", PlT3([geo.GetValueOrDefault("env.x"), geo.GetValueOrDefault("env.y"), geo.GetValueOrDefault("env.z")]), seat, shown.ResultVersion, chipState);
        }
        // Chips are rebuilt from scratch on every refresh, role chips first and then region chips.
        // A role with an output shows "v" plus its revision, with a null revision shown as 1 in
        // invariant culture; a role without one shows the new-member text. A focus command exists
        // only when the style has more than one member.
        _pltHeader.Members.Clear();
        foreach (var role in PlantLabelTemplateDefinition.Members(style))
        {
            _pltHeader.Members.Add(new DeskPlateChip(PlantLabelRoleName(role, style), shown?.Output(role) is { } o ? "v" + (o.Revision ?? 1).ToString(System.Globalization.CultureInfo.InvariantCulture) : CadTexts["PlantLabel.Panel.MemberNew"], "Design.PlantLabel.Member." + role, PlantLabelTemplateDefinition.Members(style).Count > 1 ? new RelayCommand(() => FocusPlantLabelRole(role)) : null, _pltFocusRole == role));
        }
        foreach (var region in PlantLabelRegions(values))
        {
            _pltHeader.Members.Add(new DeskPlateChip(CadTexts["PlantLabel.Region." + region], "", "Design.PlantLabel.Region." + region, new RelayCommand(() => SelectPlantLabelRegion(region)), _pltRegion == region));
        }

        // Observers are notified once after the rebuild, and the header is assigned before the
        // block refreshers run.
        _pltHeader.NotifyMembers();
        vm.HeaderContent = _pltHeader;
        RefreshPlantLabelIdentityBlock(vm);
        RefreshPlantLabelIssues(vm, values, fresh, pending, edit);
        RefreshPlantLabelShapeBlocks(vm, values, fresh, pending, shape, shown);
        RefreshPlantLabelTextBlocks(vm, values, fresh, pending, shape, shown);
        RefreshPlantLabelFitBlocks(vm, values, fresh, pending, shape, shown);
        RefreshPlantLabelSummary(vm, values, fresh, pending, shown);
        RefreshPlantLabelObservation();
    }

    // 读态来源说明：不读正在评估的陈旧结果
    private DeskPlateNotice? PlantLabelSourceNotice(PlantLabelModel? current, bool pending, PlantLabelModel? source, CadPartSetTemplateInstance? shown, string id)
    {
        // Returns null while pending, when there is no source, or when the source is the current
        // model, valid and not awaiting migration. Reading the current model when it is invalid or
        // awaiting migration gives a conflict warning. Reading a different model, when a result is
        // shown and the current model is invalid or the draft has errors, gives a last-valid
        // notice with that result's version.
        if (pending || source is null || ReferenceEquals(source, current) && current!.IsValid && _pltAwait is null)
        {
            return null;
        }

        return ReferenceEquals(source, current)
            ? new DeskPlateNotice(PpNoticeKind.Warning, CadTexts["PlantLabel.Panel.ReadCurrentConflict"], "Design.PlantLabel.Read." + id)
            : source is not null && shown is not null && (current is { IsValid: false } || _pltEdit?.DraftErrors is { Count: > 0 })
                ? new DeskPlateNotice(PpNoticeKind.Warning, CadTexts.Format("PlantLabel.Panel.ReadLastValid", shown.ResultVersion), "Design.PlantLabel.Read." + id)
                : null;
    }

    // 诊断区：语义诊断、定位与整改动作、失败附着、形状提示。
    private void RefreshPlantLabelIssues(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values,
                                         PlantLabelModel? model, bool pending, TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // Turns ':', '=' and ';' into '.' so an action can form part of an automation id, for
        // example "a:b=c;d" becomes "a.b.c.d".
        string Id(string action) => action.Replace(':', '.').Replace('=', '.').Replace(';', '.');

        // Returns early with the result blocks held, leaving the existing issues and tips blocks
        // untouched.
        if (pending && model is not null)
        {
            // 改模型上一次评估未毕：派生态暂歇，语义诊断保留
            HoldTemplateResultBlocks(vm);
            return;
        }

        ReleaseTemplateResultBlocks(vm);
        var notices = new List<DeskPlateNotice>();
        var actions = new List<DeskPlateAction>();
        if (model is not null && !pending)
        {
            // At most three issues are listed; with 5 issues, three notices are added plus a
            // "more" notice carrying 2.
            for (var i = 0; i < Math.Min(3, model.Issues.Count); i++)
            {
                var issue = model.Issues[i];
                notices.Add(new DeskPlateNotice(PpNoticeKind.Danger, CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(vm, PlantLabelTemplateDefinition.BaseOf(issue.ParameterId)), PlantLabelIssueText(issue.Code, issue.Message)), "Design.PlantLabel.Issue." + issue.Code));
            }

            if (model.Issues.Count > 3)
            {
                notices.Add(new DeskPlateNotice(PpNoticeKind.Danger, CadTexts.Format("PlantLabel.Panel.MoreIssues", model.Issues.Count - 3), "Design.PlantLabel.Issue.More"));
            }

            if (model.Issues.Count > 0)
            {
                // Locate always targets the first issue's parameter.
                actions.Add(new DeskPlateAction(CadTexts["PenHolder.Panel.Locate"], new RelayCommand(() => PlantLabelLocate(model.Issues[0].ParameterId)), "Design.PlantLabel.Issue.Locate", "ghost"));
            }

            // Only the first four fixes become actions; a truncated search adds an info notice
            // instead of more actions.
            var (fixes, truncated) = PlantLabelFixesFor(values, model);
            foreach (var fix in fixes.Take(4))
            {
                actions.Add(new DeskPlateAction(PlantLabelFixLabel(fix), new RelayCommand(() => CorrectPlantLabel(fix.Action)),
                    "Design.PlantLabel.Fix." + fix.IssueCode + "." + Id(fix.Action), "soft"));
            }

            if (truncated)
            {
                notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PlantLabel.Panel.FixSearching"], "Design.PlantLabel.Issue.FixSearching"));
            }
        }
        else if (pending)
        {
            // Pending with no model: only the evaluating notice is shown.
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PlantLabel.Panel.Evaluating"], "Design.PlantLabel.Issue.Evaluating"));
        }

        // 胶着失败的语义附着
        if (model is not null && !pending && model.IsValid && edit.State == TemplateEditState.Invalid && _pltFailure is { } failure)
        {
            var field = TemplateFieldPlace(vm, failure.Id);
            notices.Add(new DeskPlateNotice(PpNoticeKind.Danger, CadTexts.Format("Template.Host.OutputBlock.FieldCause", field, failure.Message()), "Design.PlantLabel.Issue.Geometry"));
        }

        // 形状诊断区：来自评估结果 Notes
        var tips = model is not null && !pending
            ? model.Notes.Where(n => n.Level == "warn")
                .Concat(model.Notes.Where(n => n.Level == "info" && n.Code is not "N-PLT-DORMANT" and not "N-PLT-REAL-UNVERIFIED"))
                .DistinctBy(n => n.Code + "|" + n.Message)
                .Select(n => new DeskPlateNotice(n.Level == "warn" ? PpNoticeKind.Warning : PpNoticeKind.Info, PlantLabelTipText(n, model), "Design.PlantLabel.Tip." + n.Code))
                .ToArray()
            : [];
        // Tips list warn notes first, then info notes other than the dormant and real-unverified
        // codes, deduplicated by code plus message; an empty list removes the tips block.
        if (tips.Length == 0)
        {
            vm.SetBlock("tips", null);
        }
        else
        {
            var tipBlock = PltBlock("tips");
            tipBlock.Notices = tips;
            tipBlock.Actions = [];
            tipBlock.Caption = "";
            vm.SetBlock("tips", tipBlock);
        }
        // The dormant note is excluded from tips and shown here as a non-blocking warning in the
        // issues block.
        var dormant = model?.Notes.FirstOrDefault(n => n.Code == "N-PLT-DORMANT");
        if (dormant is not null)
        {
            // 隐性无效接入：非阻断警告
            notices.Add(new DeskPlateNotice(PpNoticeKind.Warning, PlantLabelIssueText(dormant.Code, dormant.Message), "Design.PlantLabel.Issue.Dormant"));
        }

        // With nothing to show, the issues block is removed rather than left empty.
        if (notices.Count == 0 && actions.Count == 0)
        {
            vm.SetBlock("issues", null);
            return;
        }

        var block = PltBlock("issues");
        // True when any action is soft, such as a fix, not only when all actions are soft. The
        // caption is empty when the model has zero issues, the fix caption when there is a soft
        // action, else the no-fix text.
        var onlySoft = actions.Any(a => a.Tone == "soft");     // 整改区语气随动作定
        block.Caption = model is { Issues.Count: 0 } ? "" : onlySoft ? CadTexts["PlantLabel.Panel.FixCaption"] : CadTexts["PenHolder.Panel.FixNone"];
        block.Notices = notices;
        block.Actions = actions;
        vm.SetBlock("issues", block);
    }

    /// <summary>
    /// Stale or incomplete evidence notes show the full evidence record text when the model carries
    /// that record; every other note uses the plain issue text.
    /// </summary>
    private string PlantLabelTipText(PlantLabelNote note, PlantLabelModel? model) =>
        note.Code switch
        {
            "N-PLT-EV-STALE" or "N-PLT-EV-INCOMPLETE" when model!.UseRecord is { } e => CadTexts.Format("PlantLabel.Evidence.Tip", PlantLabelEvidenceText(e, full: true)),
            "N-PLT-AS-STALE" or "N-PLT-AS-INCOMPLETE" when model!.AssemblyRecord is { } a => CadTexts.Format("PlantLabel.Evidence.Tip", PlantLabelEvidenceText(a, full: true)),
            _ => PlantLabelIssueText(note.Code, note.Message)
        };

    // 改正动作的摘要
    private string PlantLabelFixLabel(PlantLabelFix fix)
    {
        // Strips a trailing ".digits" suffix so numbered variants share one text, for example
        // "X.2" becomes "X".
        var code = System.Text.RegularExpressions.Regex.Replace(fix.Code, @"\.\d+$", "");
        string label = PlantLabelIssueText(code, fix.Label);
        if (fix.NewWarnings.Count > 0)
        {
            label += CadTexts.Format("PlantLabel.Fix.NewWarnings", string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], fix.NewWarnings.Select(c => CadTexts["PlantLabel.Code." + c])));
        }

        // Appends the count of remaining issues when the fix leaves some; otherwise it marks the
        // fix as verified.
        return label + (fix.RemainingCount > 0 ? CadTexts.Format("PenHolder.Panel.FixIncomplete", fix.RemainingCount) : CadTexts["PlantLabel.Fix.Verified"]);
    }
}
