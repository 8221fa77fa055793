using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Workspace;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Jobs;
using TorviNia.AiClient;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.EmbossTool;
using TorviNia.HostContracts;
using Microsoft.Extensions.DependencyInjection;
using Clipper2Lib;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>Идёт ли сейчас собственная запись полей (перевод черновика панели).</summary>
    private bool _emtUpdating;

    /// <summary>
    /// Группы пояснений к результату: ошибки с путями исправления — в блоке «issues», советы и
    /// несохранённый ввод — в блоке «tips». Блок без пояснений убирается.
    /// </summary>
    /// <param name="vm">Панель вкладки (несёт порядок вкладок и полей).</param>
    /// <param name="values">Значения параметров текущего вычисления.</param>
    /// <param name="model">Результат чистого вычисления (ошибки и прочие строки); <c>null</c> до первого появления модели.</param>
    /// <param name="pending">Идёт фоновое построение.</param>
    /// <param name="edit">Текущая сессия.</param>
    private void RefreshEmbossToolIssues(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        EmbossToolEvaluation? model,
        bool pending,
        TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // While a rebuild runs and a previous model exists, the shown blocks are held rather than
        // cleared, so the panel does not flicker to empty between evaluations; only the first
        // evaluation, with no model yet, falls through and shows the "evaluating" notice.
        if (pending && model is not null)
        {
            HoldTemplateResultBlocks(vm);
            return;
        }

        ReleaseTemplateResultBlocks(vm);

        // Ошибки (не больше трёх) и пути исправления идут одним блоком.
        var issueNotices = new List<DeskPlateNotice>();
        var fixActions = new List<DeskPlateAction>();
        var errors = model is null ? [] : model.Errors.ToList();
        if (model is not null && !pending)
        {
            // At most three errors are listed one by one; the rest are summed up in a single
            // "more" notice.
            for (var i = 0; i < Math.Min(3, errors.Count); i++)
            {
                var issue = errors[i];
                issueNotices.Add(new(PpNoticeKind.Danger, CadTexts.Format(
                        "Template.Host.OutputBlock.FieldCause",
                        TemplateFieldPlace(vm, EmbossToolIssueField(issue)), EmbossToolIssueText(issue)),
                    "Design.EmbossTool.Issue." + issue.Code));
            }

            if (errors.Count > 3)
            {
                issueNotices.Add(new(PpNoticeKind.Danger, EmtF(
                        "Design.EmbossTool.Panel.MoreIssues", errors.Count - 3),
                    "Design.EmbossTool.Issue.More"));
            }

            if (errors.Count > 0)
            {
                // The locate action always targets the first error, the same one shown first in
                // the list.
                fixActions.Add(new(EmtT("Design.EmbossTool.Panel.Locate"),
                    new AsyncRelayCommand(() => CorrectEmbossToolIssueAsync(errors[0])),
                    "Design.EmbossTool.Issue.Locate", "ghost"));
            }

            var (fixes, searching) = EmbossToolFixesFor(values, model);
            var fixIds = new HashSet<string>(StringComparer.Ordinal);
            // Only the first four suggested fixes become buttons.
            foreach (var fix in fixes.Take(4))
            {
                var fixControlId = "Design.EmbossTool.Fix." + EmbossToolFixId(fix);
                // Two fixes can share an id; the control id gets a numeric suffix starting at 2,
                // so duplicates become "X", "X.2", "X.3" and every action keeps a unique id.
                for (var suffix = 2; !fixIds.Add(fixControlId); suffix++)
                {
                    fixControlId = "Design.EmbossTool.Fix." + EmbossToolFixId(fix) + "." + suffix.ToString(CultureInfo.InvariantCulture);
                }

                fixActions.Add(new(
                    EmbossToolFixLabel(fix),
                    new AsyncRelayCommand(() => ApplyEmbossToolFixAsync(fix)),
                    fixControlId, "soft"));
            }

            if (searching)
            {
                issueNotices.Add(new(PpNoticeKind.Info, EmtT("Design.EmbossTool.Panel.FixSearching"), "Design.EmbossTool.Issue.FixSearching"));
            }
        }
        else if (pending)
        {
            issueNotices.Add(new(PpNoticeKind.Info, EmtT("Design.EmbossTool.Panel.Evaluating"), "Design.EmbossTool.Issue.Evaluating"));
        }

        // Модель без ошибок, но сессия в ошибке: геометрический провал — тем же блоком.
        if (model is not null && !pending && model.IsValid && edit.State == TemplateEditState.Invalid
            && _emtFailure is (var failField, var describe, _))
        {
            issueNotices.Add(
                new DeskPlateNotice(PpNoticeKind.Danger, CadTexts.Format(
                        "Template.Host.OutputBlock.FieldCause",
                        TemplateFieldPlace(vm, failField), describe()),
                    "Design.EmbossTool.Issue.Geometry"));
        }

        // Совет — соседом: это не ошибка панели, а предложение (и не дубль уже озвученного предупреждения).
        var noticeTips = model is not null && !pending
            ? model.Notes.Where(note => note.Level == "warn")
                .Concat(model.Notes.Where(note => note.Level == "info"))
                .DistinctBy(note => note.Code + "|" + note.Message)
                .Select(note => new DeskPlateNotice(note.Level == "warn" ? PpNoticeKind.Warning : PpNoticeKind.Info,
                    EmbossToolIssueText(note), "Design.EmbossTool.Tip." + note.Code))
                .ToArray()
            : [];
        // Hidden parameters with unsaved input would otherwise be silent; only their count is
        // reported.
        if (model is not null && !pending && EmbossToolParameterResolver.DormantErrors(values,
                EmbossToolRawInputs()) is { Count: > 0 } dormant)
        {
            // Несохранённый ввод в скрытом параметре — молчания нет: назвать его число.
            noticeTips = [.. noticeTips,
                new DeskPlateNotice(PpNoticeKind.Info, EmtF(
                        "Design.EmbossTool.Panel.Dormant", dormant.Count),
                    "Design.EmbossTool.Tip.Dormant")];
        }

        if (noticeTips.Length == 0)
        {
            vm.SetBlock("tips", null);
        }
        else
        {
            var cardTips = EmtBlock("tips");
            cardTips.Notices = noticeTips;
            cardTips.Actions = [];
            cardTips.Caption = "";
            vm.SetBlock("tips", cardTips);
        }

        // A block with no notices and no actions is removed instead of shown empty.
        if (issueNotices.Count == 0 && fixActions.Count == 0)
        {
            vm.SetBlock("issues", null);
            return;
        }

        var cardIssues = EmtBlock("issues");
        var realFix = fixActions.Any(a => a.Tone == "soft");
        // The caption stays empty without errors; with errors it says whether a real fix button
        // ("soft" tone) exists or only the locate action.
        cardIssues.Caption = errors.Count == 0 ? ""
            : realFix ? EmtT("Design.EmbossTool.Panel.FixCaption")
                : EmtT("Design.EmbossTool.Panel.FixNone");
        cardIssues.Notices = issueNotices;
        cardIssues.Actions = fixActions;
        vm.SetBlock("issues", cardIssues);
    }

    /// <summary>
    /// Исправление: показывает, что изменится, и после подтверждения записывает множество,
    /// если значения за время вопроса не изменились.
    /// </summary>
    private async Task ApplyEmbossToolFixAsync(EmbossToolFix fix)
    {
        if (_emtEdit is not { } edit || _emtPanel is not { } vm)
        {
            return;
        }

        var before = EmbossToolValues();
        var details = new List<DeskPlateLine>();
        // Only numeric values are listed as field changes, in ordinal key order so the list is
        // stable between openings.
        foreach (var (parameter, target) in fix.Set.Where(p => p.Value is TemplateNumberValue).OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            details.Add(new(EmbossToolFieldLabel(parameter),
                EmtF("Design.EmbossTool.FixAsk.Change",
                    before.TryGetValue(parameter, out var current) && current is TemplateNumberValue currentNumber ? EmtMm3(currentNumber.Value) : "—",
                    EmtMm3(((TemplateNumberValue)target).Value)),
                "Design.EmbossTool.FixAsk.Field." + parameter));
        }

        // Исправление с переразметкой предмета: предмет и смена ширины перечислены в вопросе.
        if (fix.Ask is { } asked)
        {
            details.Add(new(EmtT("Design.EmbossTool.FixAsk.Item"), asked.ItemId, "Design.EmbossTool.FixAsk.Item"));

            details.Add(new(EmtT("Design.EmbossTool.FixAsk.Width"),
                EmtF("Design.EmbossTool.FixAsk.Change", EmtMm3(asked.From), EmtMm3(asked.To ?? asked.Global ?? asked.From)),
                "Design.EmbossTool.FixAsk.Width"));
        }

        if (fix.EnvelopeBefore is { } envBefore && fix.EnvelopeAfter is { } envAfter)
            details.Add(new(
                EmtT("Design.EmbossTool.FixAsk.Envelope"), EmtF(
                    "Design.EmbossTool.FixAsk.Change", EmtT3(envBefore), EmtT3(envAfter)),
                "Design.EmbossTool.FixAsk.Envelope"));

        // Переход на срез: план переключения добавляется в вопрос, без записи.
        if (fix.Set.TryGetValue("ar.clip", out var clipValue) && clipValue is TemplateEnumValue { Value: "clip" })
        {
            details.AddRange(EmbossToolPlanDetails(
                await EmbossToolClipPlanAsync(before), "Design.EmbossTool.FixAsk.Clip."));
        }

        var confirm = await AskEmbossToolAsync(
            EmtT("Design.EmbossTool.FixAsk.Title"),
            EmtF("Design.EmbossTool.FixAsk.Body", EmbossToolArgumentText(fix.Label)),
            "confirm", EmtT("Design.EmbossTool.FixAsk.Confirm"),
            [], details, true, null);
        // The dialog is awaited, so the session or panel may have been replaced meanwhile; the fix
        // is dropped unless both are still the ones captured before asking.
        if (confirm != "confirm" || edit != _emtEdit || vm != _emtPanel)
        {
            return;
        }

        // Values captured before the question are compared in canonical form with the current
        // ones; any edit made while the dialog was open makes the fix stale, and nothing is
        // written.
        if (EmbossToolParameterResolver.Canonical(EmbossToolValues()) != EmbossToolParameterResolver.Canonical(before))
        {
            vm.SetLocalizedStatus(() => EmtT("Design.EmbossTool.Preset.Stale"));
            return;
        }

        ApplyEmbossToolSet(fix.Set);
    }

    /// <summary>Записать исправленное множество: пишутся только значения, которые меняются.</summary>
    /// <param name="set">Полное множество исправленных значений.</param>
    private void ApplyEmbossToolSet(IReadOnlyDictionary<string, TemplateParameterValue> set)
    {
        if (_emtPanel is not { } vm || _emtEdit is not { } edit)
        {
            return;
        }

        try
        {
            var clickBefore = EmbossToolValues();
            // Резолвер согласует целевое множество с текущими значениями.
            var corrected = EmbossToolParameterResolver.Apply(clickBefore, set);
            // Only keys whose resolved value differs from the current one are written, so a fix
            // that matches current values produces no writes.
            var corrections = corrected.Keys.Where(k => !Equals(clickBefore.GetValueOrDefault(k), corrected[k])).ToArray();
            // The flag marks the draft resets below as the view model's own writes; the finally
            // block clears it even if a reset throws.
            _emtUpdating = true;
            try
            {
                // Черновики с ошибками в затронутых параметрах сбрасываются до записи.
                foreach (var host in corrections.Select(TorviNia.Core.Templates.EmbossToolTemplateDefinition.BaseOf)
                             .Where(edit.DraftErrors.ContainsKey)
                             .Distinct())
                {
                    edit.ResolveDraft(host);
                    vm.DiscardDraft(host);
                }
            }
            finally
            {
                _emtUpdating = false;
            }

            // Values are written only after the affected drafts are discarded, and the step change
            // is reported with the pre-click values as the baseline.
            SetEmbossToolValues(corrections.ToDictionary(k => k, k => corrected[k], StringComparer.Ordinal));
            EmbossToolStepChanged("correction", clickBefore);
        }
        catch (Exception exception) when (exception is NotSupportedException or FormatException or InvalidOperationException or ArgumentException)
        {
            vm.SetFailureStatus(exception, false);
        }
    }

    /// <summary>Поле, к которому относится причина: названное в ней или ближайшее видимое поле её группы.</summary>
    /// <param name="issue">Причина модели.</param>
    internal string EmbossToolIssueField(EmbossToolIssue issue)
    {
        // The issue names its parameter: use its base id when the panel knows it.
        if (!string.IsNullOrEmpty(issue.Field)
            && (_emtPanel?.Fields.ContainsKey(TorviNia.Core.Templates.EmbossToolTemplateDefinition.BaseOf(issue.Field)) ?? true))
        {
            return TorviNia.Core.Templates.EmbossToolTemplateDefinition.BaseOf(issue.Field);
        }

        // Otherwise the first visible field of the issue's group, then of the groups before it (nearest first),
        // then of the groups after it; the fallback is a field that is always present.
        var (tabId, groupId) = issue.Place;
        var tab = EmbossToolSettingsPresentation.Definition.Tabs.FirstOrDefault(t => t.Id == tabId);
        var tabGroups = tab?.Groups.ToList() ?? [];
        var index = tabGroups.FindIndex(g => g.Id == groupId);
        // For groups [A,B,C,D] with the issue in C the search order is C, B, A, D; an unknown
        // group id keeps the tab's own order.
        var ordered = index < 0
            ? (IEnumerable<TemplateSettingsGroup>)tabGroups
            : tabGroups.Skip(index).Take(1).Concat(tabGroups.Take(index).Reverse()).Concat(tabGroups.Skip(index + 1));
        // Fallback when no visible field is found: "r.R0" for a roller shape if the panel has it,
        // otherwise "o.W".
        var wide = _emtPanel is { } p && EmbossToolParameterResolver.IsRoller(EmbossToolValues()) && p.Fields.ContainsKey("r.R0") ? "r.R0" : "o.W";
        return TorviNia.Core.Templates.EmbossToolTemplateDefinition.BaseOf(
            ordered.SelectMany(g => g.Fields).FirstOrDefault(f => !f.IsHidden && (_emtPanel is not { } vmF
                || !vmF.Fields.TryGetValue(f.ParameterId, out var fvm) || fvm.IsVisible))?.ParameterId ?? wide);
    }

    /// <summary>Ошибки модели как проблемы проверки шаблона, привязанные к полям.</summary>
    /// <param name="model">Чистое вычисление.</param>
    private IReadOnlyList<TorviNia.Core.Templates.TemplateValidationIssue> EmbossToolValidation(TorviNia.Geometry.Templates.EmbossTool.EmbossToolEvaluation model)
    {
        var issues = new List<TorviNia.Core.Templates.TemplateValidationIssue>();

        issues.AddRange(model.Errors.Select(i => new TorviNia.Core.Templates.TemplateValidationIssue(EmbossToolIssueField(i), i.NativeCode, i.Message)));

        return [.. issues];
    }

    /// <summary>Подпись исправления: что меняется и проверка результата.</summary>
    /// <param name="fix">Предложенное исправление.</param>
    /// <summary>Fixes are merged by this key: the sorted key=value set, in HandStampFixAction's form.</summary>
    internal static string EmbossToolFixAction(EmbossToolFix fix) =>
        "set:" + string.Join(";", fix.Set
            .OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => p.Key + "=" + (p.Value switch
            {
                TemplateNumberValue a => a.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                TemplateIntegerValue b => b.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
                TemplateBooleanValue c => c.Value ? "true" : "false",
                TemplateEnumValue d => d.Value,
                TemplateTextValue e => Uri.EscapeDataString(e.Value),
                _ => "",
            })));

    /// <summary>Keys plus number values only; the caller keeps ids unique.</summary>
    private static string EmbossToolFixId(EmbossToolFix fix) =>
        string.Join(".", fix.Set
            .OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => p.Key + (p.Value is TemplateNumberValue a ? "." + a.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : "")));

    private static string EmbossToolFixLabel(EmbossToolFix fix) => EmbossToolArgumentText(fix.Label) + EmtT("Design.EmbossTool.Fix.Separator") + EmbossToolArgumentText(fix.Verify);
}
