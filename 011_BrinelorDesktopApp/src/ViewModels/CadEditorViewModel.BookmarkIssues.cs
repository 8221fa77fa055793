/*
 * Builds the bookmark template's diagnostic, tip and summary blocks on the settings panel, turns
 * fix proposals into buttons, applies a chosen fix and pre-evaluates saved instances in the
 * background. RefreshBookmarkIssues reads an evaluation model: it lists errors against panel
 * fields and adds fix buttons. Each fix button runs ApplyBookmarkFixAsync, which hands the fix's
 * parameter set to ApplyBookmarkSet to write and record as one step. BookmarkIssueField maps
 * diagnostics to fields for both the panel and BookmarkValidation. WarmBookmark uses _bmkWarmKey
 * to skip a repeat request for the same warm-up, and WarmBookmarkAsync refreshes views only if the
 * project owner is unchanged after the await.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Input;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Update.Contracts;
using TorviNia.Geometry;
using TorviNia.Core.Templates;
using TorviNia.Importing;
using Brinelor.Desktop.App.Controls;
using TorviNia.Geometry.Templates.Bookmark;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// 負責 CAD 編輯器畫面的狀態與介面邏輯。
/// </summary>
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Key of the warm-up currently running; a second request with the same key is skipped, and the
    /// key is cleared on completion only if no newer warm-up has replaced it.
    /// </summary>
    private string? _bmkWarmKey;

    /// <summary>
    /// Keys are sorted ordinally, so the same set always gives the same string whatever the
    /// dictionary order; e.g. {flag=true, b.W=12.5} gives "set:b.W=12.5;flag=true". Text is
    /// percent-escaped so a ';' or '=' inside it cannot break the separators, and unknown value
    /// kinds leave an empty value after '='.
    /// </summary>
    internal static string BookmarkFixAction(BookmarkFix fix)
    {
        string line = string.Join(";", fix.Set.OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => p.Key + "=" + p.Value switch
            {
                TemplateNumberValue n => n.Value.ToString("R", CultureInfo.InvariantCulture),
                TemplateIntegerValue i => i.Value.ToString(CultureInfo.InvariantCulture),
                TemplateBooleanValue b => b.Value ? "true" : "false",
                TemplateEnumValue e => e.Value,
                TemplateTextValue t => Uri.EscapeDataString(t.Value),
                _ => ""
            }));
        return "set:" + line;
    }

    /// <summary>
    /// Only numeric values enter the id; other kinds contribute just their key, e.g. {b.L=90,
    /// mode=wide} gives "b.L.90.mode". Two fixes that differ only in non-numeric values therefore
    /// share an id, which the suffix loop in RefreshBookmarkIssues resolves.
    /// </summary>
    private static string BookmarkFixId(BookmarkFix fix)
    {
        return string.Join(".", fix.Set.OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => p.Key + (p.Value is TemplateNumberValue n
                ? "." + n.Value.ToString("R", CultureInfo.InvariantCulture) : "")));
    }

    /// <summary>
    /// 錯誤診斷與修正提議放在「issues」區塊，warning 與 info 訊息放在獨立的「tips」區塊。
    /// </summary>
    private void RefreshBookmarkIssues(TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values, BookmarkEvaluation? model,
        bool pending, TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // When pending with no model yet, this branch is skipped and the block instead shows the
        // "evaluating" notice further down.
        if (pending && model is not null)
        {
            // 評估仍在計算時保留舊區塊，避免先清再算造成診斷閃爍。
            HoldTemplateResultBlocks(vm);
            return;
        }
        ReleaseTemplateResultBlocks(vm);
        var notices = new List<DeskPlateNotice>();
        var actions = new List<DeskPlateAction>();
        var errors = model?.Errors.ToList() ?? [];
        if (model is not null && !pending)
        {
            // At most the first three errors get their own notice.
            for (int i = 0; i < Math.Min(3, errors.Count); i++)
            {
                BookmarkIssue e = errors[i];
                // 錯誤點名欄位 → 說明列帶上欄位名「欄位名：原因」，使用戶能確知哪一格有問題。
                notices.Add(new DeskPlateNotice(PpNoticeKind.Danger,
                    CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(vm, BookmarkIssueField(e)), BookmarkIssueText(e)), "Design.Bookmark.Issue." + e.Code));
            }
            // The rest are folded into one notice; e.g. 5 errors give 3 field notices plus a
            // "more" notice with count 2.
            if (errors.Count > 3)
            {
                notices.Add(new DeskPlateNotice(PpNoticeKind.Danger,
                    BmkF("Design.Bookmark.Panel.MoreIssues", errors.Count - 3), "Design.Bookmark.Issue.More"));
            }
            // 首個錯誤的定位按鈕，依診斷欄位跳轉設計區塊。
            if (errors.Count > 0)
            {
                // The locate button always targets the first error in the local list, using a
                // "ghost" tone so it is not counted as a fix below.
                actions.Add(new DeskPlateAction(BmkT("Design.Bookmark.Panel.Locate"),
                    new AsyncRelayCommand(() => CorrectBookmarkIssueAsync(errors[0])), "Design.Bookmark.Issue.Locate", "ghost"));
            }
            (IReadOnlyList<BookmarkFix> fixes, bool searching) = BookmarkFixesFor(values, model);
            // 同一區塊內的動作 id 必須唯一，重複時加上序號後綴。
            var usedIds = new HashSet<string>(StringComparer.Ordinal);
            // At most four fix proposals become buttons, in the order BookmarkFixesFor returns
            // them.
            foreach (BookmarkFix fix in fixes.Take(4))
            {
                string baseId = "Design.Bookmark.Fix." + BookmarkFixId(fix);
                string id = baseId;
                int n = 2;
                // HashSet.Add returns false for a taken id; e.g. three fixes all with id "b.L"
                // become "…Fix.b.L", "…Fix.b.L.2" and "…Fix.b.L.3".
                while (!usedIds.Add(id))
                {
                    id = baseId + "." + n.ToString(CultureInfo.InvariantCulture);
                    n++;
                }
                actions.Add(new DeskPlateAction(BookmarkFixLabel(fix),
                    new AsyncRelayCommand(() => ApplyBookmarkFixAsync(fix)), id, "soft"));
            }
            // 修正值搜尋尚未完成時，以一則說明告知操作者，不可宣稱沒有修正值。
            if (searching)
            {
                notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                    BmkT("Design.Bookmark.Panel.FixSearching"), "Design.Bookmark.Issue.FixSearching"));
            }
        }
        else if (pending)
        {
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                BmkT("Design.Bookmark.Panel.Evaluating"), "Design.Bookmark.Issue.Evaluating"));
        }
        // 值通過驗證但幾何建模失敗時，於診斷區塊顯示失敗原因。
        if (model is not null && !pending && model.IsValid
            && edit.State == TemplateEditState.Invalid)
        {
            // Item1 is the field to point at and Item2 produces the message text when called.
            if (_bmkFailure is { } fail)
            {
                notices.Add(new DeskPlateNotice(PpNoticeKind.Danger,
                    CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(vm, fail.Item1), fail.Item2()), "Design.Bookmark.Issue.Geometry"));
            }
        }
        // 提示：只含 warning 與 info 訊息（錯誤已在上方逐欄列出）。
        DeskPlateNotice[] tips = model is not null && !pending
            ? model.Warnings.Concat(model.Notes.Where(n => n.Level == "info"))
                .DistinctBy(n => n.Code + "|" + n.Message)
                .Select(n => new DeskPlateNotice(n.IsWarning ? PpNoticeKind.Warning : PpNoticeKind.Info,
                    BookmarkIssueText(n), "Design.Bookmark.Tip." + n.Code)).ToArray()
            : [];
        // 暫不生效的輸入另以一則說明提示。
        if (model is not null && !pending)
        {
            // Lists inputs that currently have no effect, judged from the current values and the
            // raw inputs; only the count is shown.
            IReadOnlyList<(string, string)>? dormant = BookmarkParameterResolver.DormantErrors(values, BookmarkRawInputs());
            if (dormant is { Count: > 0 })
            {
                tips = [.. tips, new DeskPlateNotice(PpNoticeKind.Info,
                    BmkF("Design.Bookmark.Panel.Dormant", dormant.Count), "Design.Bookmark.Tip.Dormant")];
            }
        }
        // Tips are warnings plus "info" notes, deduplicated by code and message; an empty result
        // removes the block so no stale tips remain.
        if (tips.Length == 0)
        {
            vm.SetBlock("tips", null);
        }
        else
        {
            DeskPlateBlockViewModel trips = BmkBlock("tips");
            trips.Notices = tips;
            trips.Actions = [];
            trips.Caption = "";
            vm.SetBlock("tips", trips);
        }
        // Nothing to report removes the issues block and skips the caption logic.
        if (notices.Count == 0 && actions.Count == 0)
        {
            vm.SetBlock("issues", null);
            return;
        }
        DeskPlateBlockViewModel block = BmkBlock("issues");
        // Fix buttons are the only "soft" actions, so this is true exactly when at least one fix
        // was offered.
        bool hasFix = actions.Any(a => a.Tone == "soft");
        // No errors gives no caption; errors with a fix give the fix caption; errors without any
        // fix give the "no fix" caption.
        block.Caption = errors.Count == 0 ? "" : hasFix
            ? BmkT("Design.Bookmark.Panel.FixCaption")
            : BmkT("Design.Bookmark.Panel.FixNone");
        block.Notices = notices;
        block.Actions = actions;
        vm.SetBlock("issues", block);
    }

    /// <summary>採用一個修正提議：以提議的參數包一次套用。</summary>
    private Task ApplyBookmarkFixAsync(BookmarkFix fix)
    {
        // Without an active edit session and panel there is nothing to apply to, so the click does
        // nothing.
        if (_bmkEdit is null || _bmkPanel is null)
        {
            return Task.CompletedTask;
        }

        // The label text is computed once here so the note closure shows the text of the adopted
        // fix.
        string label = BookmarkArgumentText(fix.Label);
        // 套用後顯示的說明文字。
        _bmkNote = () => BmkF("Design.Bookmark.Host.FixAdopted", label);
        ApplyBookmarkSet(fix.Set);
        return Task.CompletedTask;
    }

    /// <summary>套用一個參數包：只寫入實際變更的欄位，並記為一步修正。</summary>
    private void ApplyBookmarkSet(IReadOnlyDictionary<string, TemplateParameterValue> set)
    {
        if (_bmkPanel is not { } vm || _bmkEdit is not { } edit)
        {
            return;
        }
        try
        {
            // 點擊前的值。
            Dictionary<string, TemplateParameterValue> clickBefore = BookmarkValues();
            // 套用參數包後的全部欄位。
            Dictionary<string, TemplateParameterValue> corrected = BookmarkParameterResolver.Apply(clickBefore, set);
            // A field counts as changed only when its new value differs by Equals from the value
            // before the click; e.g. setting b.L to the 90 it already holds changes nothing.
            string[] changed = [.. corrected.Keys.Where(k => !Equals(clickBefore.GetValueOrDefault(k), corrected[k]))];
            // The flag is set only while drafts are resolved and discarded; finally resets it even
            // if that throws.
            _bmkUpdating = true;
            try
            {
                // 被修正的欄位若仍有未解決的草稿，先捨棄。
                foreach (string name in changed.Where(edit.DraftErrors.ContainsKey).Distinct())
                {
                    edit.ResolveDraft(name);
                    vm.DiscardDraft(name);
                }
            }
            finally
            {
                _bmkUpdating = false;
            }
            // Only changed fields are written, then the step is recorded against the pre-click
            // snapshot.
            SetBookmarkValues(changed.ToDictionary(k => k, k => corrected[k], StringComparer.Ordinal));
            BookmarkStepChanged("correction", clickBefore);
        }
        catch (Exception ex) when (ex is NotSupportedException or FormatException or InvalidOperationException or ArgumentException)
        {
            // These exception types are shown as a failure status; any other exception propagates.
            vm.SetFailureStatus(ex, false);
        }
    }

    /// <summary>解析診斷所屬的介面欄位：明示欄位（須為面板上的欄位）→ 所在分組、其前各分組（由近而遠）、其後各分組中第一個可見欄位；仍無則退到 "b.L"。</summary>
    internal string BookmarkIssueField(BookmarkIssue issue)
    {
        string? explicitField = issue.Field;
        // With no panel the explicit field is accepted as is; with a panel it must be one of the
        // panel's fields.
        if (!string.IsNullOrEmpty(explicitField) && (_bmkPanel?.Fields.ContainsKey(explicitField) ?? true))
        {
            return explicitField;
        }
        string tabId = issue.Place.Item1;
        string groupId = issue.Place.Item2;
        TemplateSettingsTab? tab = BookmarkSettingsPresentation.Definition.Tabs.FirstOrDefault(t => t.Id == tabId);
        // An unknown tab gives an empty group list, which falls through to the fallback below.
        List<TemplateSettingsGroup> districtsInTab = tab is null ? new List<TemplateSettingsGroup>() : tab.Groups.ToList() ?? [];
        int index = districtsInTab.FindIndex(g => g.Id == groupId);
        // Groups [A, B, C, D] with the issue in C (index 2) are searched in the order C, B, A, D;
        // an unknown group keeps the tab's natural order.
        IEnumerable<TemplateSettingsGroup> order = index < 0
            ? districtsInTab
            : districtsInTab.Skip(index).Take(1).Concat(districtsInTab.Take(index).Reverse()).Concat(districtsInTab.Skip(index + 1));
        // A field qualifies when it is not hidden in the definition and is either absent from the
        // panel or visible there; if none qualifies, the issue's own field is used even if the
        // panel lacks it, else "b.L".
        return order.SelectMany(g => g.Fields)
            .FirstOrDefault(f => !f.IsHidden && (_bmkPanel?.Fields.TryGetValue(f.ParameterId, out TemplateSettingsFieldViewModel? fv) != true || fv!.IsVisible))
            ?.ParameterId ?? (issue.Field ?? "b.L");
    }

    /// <summary>評估錯誤 → 範本驗證項目（欄位、原生代碼、訊息）。</summary>
    private IReadOnlyList<TemplateValidationIssue> BookmarkValidation(BookmarkEvaluation model)
    {
        // One entry per error, in the model's order, each mapped to a field by the same rule as
        // the panel notices.
        IReadOnlyList<TemplateValidationIssue> entries =
        [
            .. model.Errors.Select(i => new TemplateValidationIssue(BookmarkIssueField(i), i.NativeCode, i.Message)),
        ];
        return entries;
    }

    /// <summary>提議按鈕標籤：修正內容與驗證文字以分隔符串接。</summary>
    private static string BookmarkFixLabel(BookmarkFix fix)
    {
        return BookmarkArgumentText(fix.Label) + BmkT("Design.Bookmark.Fix.Separator") + BookmarkArgumentText(fix.Verify);
    }

    /// <summary>摘要區塊：已套用結果的數據、與目前輸入的差異提示及預設規則說明。</summary>
    private void RefreshBookmarkSummary(TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values, BookmarkEvaluation? model, bool pending,
        CadPartSetTemplateInstance? shown)
    {
        DeskPlateBlockViewModel block = BmkBlock("summary");
        // Without an applied instance the summary has no data lines, but the rule notices are
        // still added.
        block.Lines = shown is null ? [] : (IReadOnlyList<DeskPlateLine>)
        [
            .. BookmarkSummaryLines(shown),
            .. BookmarkSummaryChainLines(BookmarkSavedModel(shown)),
        ];
        var notices = new List<DeskPlateNotice>();
        // 目前輸入與已套用結果不同時，提示預期結果。
        if (shown is not null && !BookmarkSameInput(values, shown))
        {
            // Info when the new input is valid or still evaluating, Warning otherwise; the
            // conflict text appears only for an invalid, settled model, and the expected size only
            // for a valid, settled model with three envelope values.
            notices.Add(new DeskPlateNotice(
                (model is not null && model.IsValid) || pending ? PpNoticeKind.Info : PpNoticeKind.Warning,
                CadTexts[model is not null && !model.IsValid && !pending
                    ? "PenHolder.Panel.Expected.Conflict" : "PenHolder.Panel.Expected.Pending"]
                + (model is not null && model.IsValid && model.EnvelopeSize.Count == 3 && !pending
                    ? CadTexts.Format("PenHolder.Panel.Expected.Value", BmkT3(model.EnvelopeSize), shown.ResultVersion) : ""), "Design.Bookmark.Summary.Expected"));
        }
        // This default-rule notice and the reference note are added on every refresh, whatever the
        // input.
        notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
            CadTexts.Format("PenHolder.Panel.DefaultRule", BookmarkParameterResolver.R(90, 2)), "Design.Bookmark.Summary.DefaultRule"));
        notices.Add(new DeskPlateNotice(PpNoticeKind.Info, BmkT("Design.Bookmark.Panel.ReferenceNote"), "Design.Bookmark.Summary.Reference"));
        block.Notices = notices;
        block.Caption = "";
        vm.SetBlock("summary", block);
    }

    /// <summary>在背景預先評估已儲存的實例，讓評估快取備妥結果。</summary>
    private void WarmBookmark(CadPartSetTemplateInstance instance)
    {
        // Warms up against the currently selected device.
        WarmBookmark(instance, BookmarkCurrentDevice());
    }

    private void WarmBookmark(CadPartSetTemplateInstance instance, BookmarkDevice device)
    {
        // The key adds the result version and instance id (32 hex digits) to the evaluator's cache
        // key, so a new version or another instance starts a fresh warm-up.
        string key = BookmarkEvaluator.CacheKey(BookmarkSavedInputs(instance), device)
            + "|" + instance.ResultVersion + "|" + instance.InstanceId.ToString("N");
        if (key == _bmkWarmKey)
        {
            return;
        }
        _bmkWarmKey = key;
        // Started without awaiting; the listed evaluation exceptions are caught inside
        // WarmBookmarkAsync.
        _ = WarmBookmarkAsync(instance, device, key);
    }

    private async Task WarmBookmarkAsync(CadPartSetTemplateInstance instance, BookmarkDevice device, string key)
    {
        (Guid, long) owner = CadProjectOwner;
        // False when evaluation threw one of the caught exceptions; no refresh happens then.
        bool ok = true;
        try
        {
            await BookmarkEvaluator.EvaluateAsync(BookmarkSavedInputs(instance), device);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            ok = false;
        }
        // Clears the key only if it is still this run's, so a newer request's key is kept.
        if (_bmkWarmKey == key)
        {
            _bmkWarmKey = null;
        }
        // The owner is captured before the await; if another project became current meanwhile,
        // refreshing would draw data from the wrong project.
        if (!ok || (owner != CadProjectOwner))
        {
            return;
        }
        // 預先評估成功後，以快取結果更新畫面尺寸與項目卡片。
        RefreshViewportDimensions();
        RefreshDeskPlateItemCard();
        // 輸出預覽開啟且包含此實例的輸出時，更新選項標籤。
        if (IsCadOutputPreviewOpen
            && _cadOutputChoices.Any(c => instance.Outputs.Any(o => o.ItemId == c.Id)))
        {
            RefreshCadOutputChoiceLabels();
        }
        // Without an edit session the observation view is refreshed; with one the bookmark panel
        // is rebuilt after the preview refresh is scheduled.
        if (_bmkEdit is null)
        {
            RefreshBookmarkObservation();
            SchedulePreviewRefresh(true);
        }
        else
        {
            SchedulePreviewRefresh(true);
            RefreshBookmarkPanel();
        }
    }

}
