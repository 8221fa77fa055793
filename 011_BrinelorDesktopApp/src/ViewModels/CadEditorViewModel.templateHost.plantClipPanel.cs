/*
 * Rebuilds the plant clip template panel from the current parameter values. RefreshPlantClipPanel
 * evaluates a live model, picks which model to display (the live one, the saved one for the shown
 * result, or none) and works out a state label. It then fills the header chips and calls the block
 * refreshers in a fixed order. RefreshPlantClipIssues fills the "issues" and "tips" blocks from
 * the model's errors, fixes and notes, and keeps the existing result blocks while evaluation is
 * still pending. PlantClipSourceNotice warns when the displayed source clashes with the current
 * model or falls back to the last valid result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PlantClip;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// When non-null, the state label reads AwaitMigration, and a source notice warns even if the
    /// current model is valid.
    /// </summary>
    private (TorviNia.Core.Templates.CadPartSetTemplateInstance Last, TorviNia.Core.Models.CadDocument File, TorviNia.Core.Templates.TemplateBuildTicket Ticket,
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> Params)? _pclAwait;
    /// <summary>
    /// Every later step reads the same snapshot of values, live model and shown result, so all
    /// blocks describe one consistent pass.
    /// </summary>
    private void RefreshPlantClipPanel()
    {
        var vm = _pclPanel;
        // Stops when there is no panel, when the panel is not the active TemplateSettings, or when
        // there is no edit session.
        if (vm is null || vm != TemplateSettings || _pclEdit is not { } edit) return;
        var values = PlantClipValues();
        var (liveModel, evaluating) = PlantClipModelFor(values);
        // A pending result in _pclResult takes priority over the committed instance.
        var shown = _pclResult ?? edit.Committed;
        // EN: S-07 read/compare/rollback: an evidence-drifted committed model renders the last valid instance or read-only candidate beside its recorded digest and unchanged current scan; current seed stays advisory and unwritten.
        // 中文：S-07 读/比/回退：证据漂移的已提交模型在记录摘要旁、当前未变扫描中渲染最后有效实例或只读候选；当前种子仅咨询、不写。
        var shownModel = shown is null ? null : PlantClipSavedModel(shown);
        var noDraftErrors = edit.DraftErrors.Count == 0;
        // The live model is used only when there are no draft errors, it is drawable, it is not
        // evaluating and it has no C-PCL-RANGE issue. Otherwise the saved model is used. If that
        // is missing too, a drawable live model is still accepted despite range issues. For
        // example, a drawable live model with a range issue and no shown result still becomes the
        // source.
        var source = noDraftErrors && liveModel is not null && liveModel.Drawable && !evaluating && liveModel.Issues.All(i => i.Code != "C-PCL-RANGE")
            ? liveModel : shownModel ?? (noDraftErrors && liveModel is { } drawable && drawable.Drawable && !evaluating ? drawable : null);
        // Draft errors rule out the live model, so a shown result that has no saved model yet is
        // passed to WarmPlantClip.
        if (!noDraftErrors && shown is not null && shownModel is null) WarmPlantClip(shown);
        var shownStyle = TorviNia.Core.Templates.PlantClipParameterResolver.E(values, "style");
        // The precedence is blocked, then evaluating, then awaiting migration, then the edit
        // session state. A Draft with errors reads Uncommitted rather than Pending.
        var state = CadTexts[_pclBlocked is not null ? "DeskPlate.State.Blocked"
            : evaluating ? "PlantClip.State.Evaluating"
            : _pclAwait is not null ? "PlantClip.State.AwaitMigration"
            : edit.State switch
            {
                TemplateEditState.Building => "DeskPlate.State.Building",
                TemplateEditState.Invalid => "Template.Host.State.Invalid",
                TemplateEditState.Draft => edit.DraftErrors.Count > 0 ? "DeskPlate.State.Uncommitted" : "DeskPlate.State.Pending",
                TemplateEditState.Stale => "DeskPlate.State.Pending",
                _ => edit.CanUseCurrentResult ? "DeskPlate.State.Valid" : "DeskPlate.State.Failed",
            }];
        _pclHeader.Phase = CadTexts[edit.IsApplied ? "Template.Host.Phase.Editing" : "Template.Host.Phase.Preview"];
        // The member count text key ends in "1" for style S03 and "2" for every other style.
        _pclHeader.SuiteLine = CadTexts.Format("PlantClip.Panel.SuiteLine", _pclName, PlantClipPresetOf(shownStyle),
            PlantClipChoiceName("style", shownStyle), CadTexts["PlantClip.Panel.MembersCount." + (shownStyle == "S03" ? "1" : "2")]);
        // Without a shown result, the summary shows only the state. Otherwise it shows the
        // env.x/y/z measurements, the close line (or an evidence-pending text when no saved model
        // exists), the result version and the state.
        if (shown is null) _pclHeader.SummaryLine = CadTexts.Format("DeskPlate.Header.NoResult", state);
        else _pclHeader.SummaryLine = CadTexts.Format("PlantClip.Panel.Header",
            PcT3([shown.Measurements.GetValueOrDefault("env.x"),
                shown.Measurements.GetValueOrDefault("env.y"), shown.Measurements.GetValueOrDefault("env.z")]),
            shownModel is not null ? PlantClipCloseLine(shownModel) : CadTexts["PlantClip.Output.EvidencePending"],
            shown.ResultVersion, state);
        _pclHeader.Members.Clear();
        // There is one chip per member role of the shown style. It shows "v" plus the output
        // revision, with a missing revision read as 1, or a "new" label when the role has no
        // output. A focus command is attached only when the style has more than one member.
        foreach (var role in PlantClipTemplateDefinition.Members(shownStyle))
            _pclHeader.Members.Add(new DeskPlateChip(PlantClipRoleName(role, shownStyle),
                shown?.Output(role) is { } output ? "v" + (output.Revision ?? 1).ToString(CultureInfo.InvariantCulture) : CadTexts["PlantClip.Panel.MemberNew"], "Design.PlantClip.Member." + role,
                PlantClipTemplateDefinition.Members(shownStyle).Count > 1 ? new CommunityToolkit.Mvvm.Input.RelayCommand(() => FocusPlantClipRole(role)) : null, _pclFocusRole == role));
        // Region chips are added after the role chips, and the current _pclRegion is marked
        // selected.
        foreach (var region in PlantClipRegions(values))
            _pclHeader.Members.Add(new DeskPlateChip(CadTexts["PlantClip.Region." + region], "", "Design.PlantClip.Region." + region,
                new CommunityToolkit.Mvvm.Input.RelayCommand(() => SelectPlantClipRegion(region)), _pclRegion == region));
        // The chips are cleared and re-added in place, so the header is notified once after the
        // whole list is rebuilt.
        _pclHeader.NotifyMembers();
        vm.HeaderContent = _pclHeader;
        RefreshPlantClipIdentityBlock(vm);
        RefreshPlantClipIssues(vm, values, liveModel, evaluating, edit);
        RefreshPlantClipShapeBlocks(vm, values, liveModel, evaluating, source, shown);
        RefreshPlantClipMountBlocks(vm, values, liveModel, evaluating, source, shown);
        RefreshPlantClipCheckBlocks(vm, values, liveModel, evaluating, source, shown);
        RefreshPlantClipSummary(vm, values, liveModel, evaluating, shown);
        RefreshPlantClipObservation();
    }
    /// <summary>
    /// Returns null when evaluation is pending or there is no source, so no warning competes with
    /// the Evaluating notice.
    /// </summary>
    private DeskPlateNotice? PlantClipSourceNotice(TorviNia.Geometry.Templates.PlantClip.PlantClipModel? current,
        bool pending, TorviNia.Geometry.Templates.PlantClip.PlantClipModel? source, CadPartSetTemplateInstance? shown, string id)
    {
        if (pending || source is null) return null;
        // EN: S-07 read/compare/rollback face: render the provenance-drifted evidence (Domain pre-read, current vs recorded; no trusting digest) or the last committed version.
        // 中文：S-07 读/比/回退面：呈现来源漂移的证据（Domain 预读、当前 vs 记录；不信任摘要）或上一已提交版本。
        if (ReferenceEquals(source, current) && (!current!.IsValid
            || _pclAwait is not null))
            return new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Warning, CadTexts["PlantClip.Panel.ReadCurrentConflict"], "Design.PlantClip.Read." + id);
        // A source that is not the current model means an older result is displayed. This warning
        // names its result version, but only when the current model is invalid or the draft has
        // errors.
        if (!ReferenceEquals(source, current) && shown is not null
            && (current is not null && !current.IsValid || _pclEdit is { DraftErrors.Count: > 0 }))
            return new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Warning,
                CadTexts.Format("PlantClip.Panel.ReadLastValid", shown.ResultVersion), "Design.PlantClip.Read." + id);
        return null;
    }
    private void RefreshPlantClipIssues(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PlantClipModel? model,
        bool pending,
        TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // Makes automation ids from fix actions by turning ':', '=' and ';' into '.', so "a:b=c"
        // becomes "a.b.c".
        string Id(string action) => action.Replace(':', '.').Replace('=', '.').Replace(';', '.');
        // EN: Blocks hold guids so labels can wait for the next entry; release them only after evaluation.
        // 中文：阻断块持有 guid，让标签可等到下一个条目；仅在评估后释放。
        if (pending && model is not null)
        {
            HoldTemplateResultBlocks(vm);
            return;
        }
        // Held blocks are released before any new content is placed.
        ReleaseTemplateResultBlocks(vm);
        var lines = new List<DeskPlateNotice>();
        var actions = new List<DeskPlateAction>();
        var errors = model is null ? [] : model.Errors.ToList();
        if (model is not null && !pending)
        {
            // At most three errors get their own line. With five errors, three lines are listed
            // and a "more" line reports 2.
            for (var i = 0; i < Math.Min(3, errors.Count); i++)
            {
                var error = errors[i];
                lines.Add(new DeskPlateNotice(PpNoticeKind.Danger,
                    CadTexts.Format("Template.Host.OutputBlock.FieldCause",
                        TemplateFieldPlace(vm, PlantClipTemplateDefinition.BaseOf(error.Field ?? "style")),
                        PlantClipIssueText(error.Code, error.Message)),
                    "Design.PlantClip.Issue." + error.Code));
            }
            if (errors.Count > 3)
                lines.Add(new DeskPlateNotice(PpNoticeKind.Danger, CadTexts.Format("PlantClip.Panel.MoreIssues", errors.Count - 3), "Design.PlantClip.Issue.More"));
            // Locate always targets the first error's field, or "style" when that field is null.
            if (errors.Count > 0)
                actions.Add(new DeskPlateAction(CadTexts["PenHolder.Panel.Locate"],
                    new RelayCommand(() => PlantClipLocate(errors[0].Field ?? "style")),
                    "Design.PlantClip.Issue.Locate", "ghost", ""));
            // At most four fixes become actions. The searching flag adds an info line while more
            // fixes may still arrive.
            var (fixes, searching) = PlantClipFixesFor(values, model);
            foreach (var fix in fixes.Take(4))
                actions.Add(new DeskPlateAction(PlantClipFixLabel(fix),
                    new RelayCommand(() => CorrectPlantClip(fix.Action)),
                    "Design.PlantClip.Fix." + fix.IssueCode + "." + Id(fix.Action), "soft", ""));
            if (searching)
                lines.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PlantClip.Panel.FixSearching"], "Design.PlantClip.Issue.FixSearching"));
        }
        else if (pending)
        {
            lines.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PlantClip.Panel.Evaluating"], "Design.PlantClip.Issue.Evaluating"));
        }
        // EN: S-05 geometry refusal failure face: the model is valid, the session refused the current geometry.
        // 中文：S-05 几何拒绝失败面：模型有效，会话拒绝了当前几何。
        if (model is not null && !pending && model.IsValid
            && edit.State == TemplateEditState.Invalid && _pclFailure is { } pf)
            lines.Add(new DeskPlateNotice(PpNoticeKind.Danger,
                CadTexts.Format("Template.Host.OutputBlock.FieldCause",
                    TemplateFieldPlace(vm, pf.Message), pf.Detail()), "Design.PlantClip.Issue.Geometry"));
        // EN: Tips are non-blocking and leave locating/fixes to their canonical rows; only the L-11 dormant exception renders.
        // 中文：提示非阻断，保留到其规范行的定位/修复；仅 L-11 休眠异常可渲染。
        var tips = model is not null && !pending
            ? [.. model.Notes
                .Where(n => n.Level == "warn")
                .Concat(model.Notes.Where(n => n.Level == "info" && n.Code != "N-PCL-DORMANT"))
                .DistinctBy(n => n.Code + "|" + n.Message)
                .Select(n => new DeskPlateNotice(n.Level == "warn" ? PpNoticeKind.Warning : PpNoticeKind.Info,
                    PlantClipTipText(n, model), "Design.PlantClip.Tip." + n.Code))]
            : Array.Empty<DeskPlateNotice>();
        // Tips list warn notes first, then info notes except N-PCL-DORMANT. Duplicates with the
        // same code and message are dropped. A pending pass or a missing model gives no tips, and
        // the block is removed.
        if (tips.Length == 0)
        {
            vm.SetBlock("tips", null);
        }
        else
        {
            var tipBlock = PclBlock("tips");
            tipBlock.Notices = tips;
            tipBlock.Actions = Array.Empty<DeskPlateAction>();
            tipBlock.Caption = "";
            vm.SetBlock("tips", tipBlock);
        }
        // The dormant note goes to the issues block as a warning instead of a tip. It can only
        // appear for a model that is not pending, because pending with a model has already
        // returned.
        var dormant = model?.Notes.FirstOrDefault(n => n.Code == "N-PCL-DORMANT");
        if (dormant is not null)
            lines.Add(new DeskPlateNotice(PpNoticeKind.Warning, PlantClipIssueText(dormant.Code, dormant.Message),
                "Design.PlantClip.Issue.Dormant"));
        // An empty issues block is removed rather than shown blank.
        if (lines.Count == 0 && actions.Count == 0)
        {
            vm.SetBlock("issues", null);
            return;
        }
        var issueBlock = PclBlock("issues");
        // Fix actions use the "soft" tone and Locate uses "ghost", so the tone tells whether any
        // fix was offered.
        var hasFixActions = actions.Any(a => a.Tone == "soft");
        // The caption is empty when there are no errors. It becomes the fix caption when fixes
        // exist, and the no-fix text otherwise.
        issueBlock.Caption = errors.Count == 0 ? ""
            : hasFixActions ? CadTexts["PlantClip.Panel.FixCaption"]
            : CadTexts["PenHolder.Panel.FixNone"];
        issueBlock.Notices = lines;
        issueBlock.Actions = actions;
        vm.SetBlock("issues", issueBlock);
    }
    /// <summary>
    /// Matches codes of the form "N-PCL-" + kind in upper case + "-STALE" or "-INCOMPLETE". For
    /// kind "abc" these are "N-PCL-ABC-STALE" and "N-PCL-ABC-INCOMPLETE". A match only counts when
    /// the model has a record for that kind; otherwise the generic issue text is used.
    /// </summary>
    private string PlantClipTipText(PlantClipIssue note, PlantClipModel model)
    {
        // EN: Evidence stale/incomplete notes carry evidence from context, not macro text; unchanged note texts remain elsewhere.
        // 中文：证据过时/不完整备忘携带来自上下文的证据，而非宏文本；未改变的备忘文本保留在别处。
        foreach (var kind in PlantClipTemplateDefinition.EvidenceKinds)
        {
            var upper = kind.ToUpperInvariant();
            if (note.Code == "N-PCL-" + upper + "-STALE" || note.Code == "N-PCL-" + upper + "-INCOMPLETE")
                if (model.Records.TryGetValue(kind, out var evidence))
                    return CadTexts.Format("PlantClip.Evidence.Tip", PlantClipEvidenceText(evidence, true));
        }
        return PlantClipIssueText(note.Code, note.Message);
    }
    private string PlantClipFixLabel(PlantClipFix fix)
    {
        // Strips a trailing ".digits" suffix so numbered fix codes share one text, turning "X.2"
        // into "X". fix.Label is passed as the fallback.
        var label = PlantClipIssueText(Regex.Replace(fix.Code, @"\.\d+$", ""), fix.Label);
        if (fix.NewWarnings.Count > 0)
            label += CadTexts.Format("PlantClip.Fix.NewWarnings", string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], fix.NewWarnings.Select(c => CadTexts["PlantClip.Code." + c])));
        // A fix that leaves problems reports how many remain. Otherwise it is marked verified.
        return label + (fix.RemainingCount > 0 ? CadTexts.Format("PenHolder.Panel.FixIncomplete", fix.RemainingCount) : CadTexts["PlantClip.Fix.Verified"]);
    }
    /// <summary>
    /// Reuses the block stored under the id, clears it, then copies the given lines and notices
    /// into new collections, so the caller's sequences are enumerated only once.
    /// </summary>
    private DeskPlateBlockViewModel PclReadout(string id, IEnumerable<DeskPlateLine> lines, IEnumerable<DeskPlateNotice> notices)
    {
        var b = PclBlock(id);
        PclClear(b);
        b.Lines = [.. lines];
        b.Notices = [.. notices];
        return b;
    }
}
