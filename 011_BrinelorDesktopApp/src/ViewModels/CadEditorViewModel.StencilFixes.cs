/*
 * Builds the stencil panel's "issues" and "tips" blocks from a stencil evaluation, turns suggested
 * fixes into buttons, and applies a fix the user confirms. RefreshStencilIssues reads the
 * evaluation's errors, notes and the fixes from StencilFixesFor. Each fix button runs
 * ApplyStencilFixAsync, which asks for confirmation, checks that the values did not change during
 * the dialog, and then passes the set to ApplyStencilSet. StencilIssueField maps an issue to a
 * parameter id for notices and for StencilValidation. The methods share _stcEdit, _stcPanel,
 * _stcAwait, _stcFailure and _stcUpdating.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Localization;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Stencil;
using TorviNia.HostContracts;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Holds a build in flight: the candidate instance, its document, the build ticket and the
    /// parameter values sent. Here, a non-null value makes StencilSourceNotice warn even when the
    /// source being read is the current evaluation.
    /// </summary>
    private (TorviNia.Core.Templates.CadPartSetTemplateInstance Candidate, TorviNia.Core.Models.CadDocument Document, TorviNia.Core.Templates.TemplateBuildTicket Ticket, IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> Sent)? _stcAwait;

    /// <summary>
    /// Returns a warning only when the source the panel reads from needs explaining. It returns
    /// null while pending or with no source. When the source is the current evaluation, it warns if
    /// that evaluation is invalid or a build is awaited. When the source is an older evaluation, it
    /// warns only if a shown instance exists.
    /// </summary>
    private DeskPlateNotice? StencilSourceNotice(StencilEvaluation? current, bool pending, StencilEvaluation? source, TorviNia.Core.Templates.CadPartSetTemplateInstance? shown, string id)
    {
        if (pending || source is null)
        {
            return null;
        }
        if (ReferenceEquals(source, current))
        {
            // The null-forgiving operator holds here because source is non-null and is the same
            // object as current.
            if (!current!.IsValid || _stcAwait is not null)
            {
                return new DeskPlateNotice(PpNoticeKind.Warning, CadTexts["Design.Stencil.Panel.ReadCurrentConflict"], "Design.Stencil.Read." + id);
            }
            return null;
        }
        // A null current gives false for current?.IsValid == false, so a missing evaluation alone
        // raises no warning here. Only an invalid evaluation or draft errors do. The notice names
        // the version of the shown instance.
        if (!ReferenceEquals(source, current) && shown is not null && ((current?.IsValid == false) || _stcEdit?.DraftErrors?.Count > 0))
        {
            return new DeskPlateNotice(PpNoticeKind.Warning, CadTexts.Format("Design.Stencil.Panel.ReadLastValid", shown.ResultVersion), "Design.Stencil.Read." + id);
        }
        return null;
    }

    /// <summary>
    /// Keys are sorted ordinally and joined as key=value pairs. For example, a number a=1.5 and an
    /// integer b=2 give "set:a=1.5;b=2". Text is escaped with Uri.EscapeDataString, so ';' and '='
    /// inside it cannot split the pairs. An unknown value type gives "key=".
    /// </summary>
    internal static string StencilFixAction(StencilFix fix)
    {
        return "set:" + string.Join(";", fix.Set.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value switch
        {
            TorviNia.Core.Templates.TemplateNumberValue number => number.Value.ToString("R", CultureInfo.InvariantCulture),
            TorviNia.Core.Templates.TemplateIntegerValue integer => integer.Value.ToString(CultureInfo.InvariantCulture),
            TorviNia.Core.Templates.TemplateBooleanValue boolean => boolean.Value ? "true" : "false",
            TorviNia.Core.Templates.TemplateEnumValue enumeration => enumeration.Value,
            TorviNia.Core.Templates.TemplateTextValue text => Uri.EscapeDataString(text.Value),
            _ => "",
        }));
    }

    /// <summary>
    /// Only number values add their value. For example, a boolean on plus a number w=0.2 gives
    /// "on.w.0.2". Two fixes that differ only in boolean, enum or text values therefore share an
    /// id.
    /// </summary>
    private static string StencilFixId(StencilFix fix)
    {
        return string.Join(".", fix.Set.OrderBy(p => p.Key, StringComparer.Ordinal).Select(
            p => p.Key + (p.Value is TorviNia.Core.Templates.TemplateNumberValue number
                ? "." + number.Value.ToString("R", CultureInfo.InvariantCulture)
                : "")));
    }

    /// <summary>
    /// While an evaluation is pending and a model exists, the result blocks are held and the method
    /// returns early, so the previous blocks stay as they are. A pending call with no model falls
    /// through and shows the "evaluating" notice.
    /// </summary>
    private void RefreshStencilIssues(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values, StencilEvaluation? model, bool pending, TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance> edit)
    {
        if (pending && model is not null)
        {
            HoldTemplateResultBlocks(vm);
            return;
        }
        ReleaseTemplateResultBlocks(vm);
        var notices = new List<DeskPlateNotice>();
        var actions = new List<DeskPlateAction>();
        // A null model yields an empty error list, so the caption below becomes empty.
        var errors = model is null ? new List<StencilIssue>() : model.Errors.ToList();
        if (model is not null && !pending)
        {
            // At most three errors get their own notice. With 5 errors there are three notices
            // plus one "more" notice carrying 2.
            for (var i = 0; i < Math.Min(3, errors.Count); i++)
            {
                var issue = errors[i];
                notices.Add(new DeskPlateNotice(PpNoticeKind.Danger, CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(vm, StencilIssueField(issue)), StencilIssueText(issue)), "Design.Stencil.Issue." + issue.Code));
            }
            if (errors.Count > 3)
            {
                notices.Add(new DeskPlateNotice(PpNoticeKind.Danger, CadTexts.Format("Design.Stencil.Panel.MoreIssues", errors.Count - 3), "Design.Stencil.Issue.More"));
            }
            if (errors.Count > 0)
            {
                // Locate always targets the first error.
                actions.Add(new DeskPlateAction(CadTexts["Design.Stencil.Panel.Locate"], new AsyncRelayCommand(() => CorrectStencilIssueAsync(errors[0])), "Design.Stencil.Issue.Locate", "ghost"));
            }
            // Only the first four fixes become buttons. The truncated flag only adds an info
            // notice that the fix search goes on.
            var (fixes, truncated) = StencilFixesFor(values, model);
            var actionIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var fix in fixes.Take(4))
            {
                var actionId = "Design.Stencil.Fix." + StencilFixId(fix);
                // Repeated ids get a numeric suffix: two fixes with id "on" become
                // "Design.Stencil.Fix.on" and "Design.Stencil.Fix.on.2".
                for (var suffix = 2; !actionIds.Add(actionId); suffix++) { actionId = "Design.Stencil.Fix." + StencilFixId(fix) + "." + suffix.ToString(CultureInfo.InvariantCulture); }
                actions.Add(new DeskPlateAction(StencilFixLabel(fix), new AsyncRelayCommand(() => ApplyStencilFixAsync(fix)), actionId, "soft"));
            }
            if (truncated)
            {
                notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.Stencil.Panel.FixSearching"], "Design.Stencil.Issue.FixSearching"));
            }
        }
        else if (pending)
        {
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.Stencil.Panel.Evaluating"], "Design.Stencil.Issue.Evaluating"));
        }
        // A geometry failure is reported only when the evaluation itself is valid but the edit
        // session is Invalid. Item2 is called to get the message text.
        if (model is not null && !pending && model.IsValid && edit.State is TorviNia.Core.Templates.TemplateEditState.Invalid)
        {
            var failure = _stcFailure;
            if (failure is not null)
            {
                notices.Add(new DeskPlateNotice(PpNoticeKind.Danger, CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(vm, failure.Value.Item1), failure.Value.Item2()), "Design.Stencil.Issue.Geometry"));
            }
        }
        // Warn notes come before info notes, and notes at other levels are dropped. DistinctBy
        // keeps the first of each code and message, so a warn wins over an identical info.
        var tips = model is null || pending ? Array.Empty<DeskPlateNotice>() : model.Notes.Where(n => n.Level == "warn")
            .Concat(model.Notes.Where(n => n.Level == "info"))
            .DistinctBy(n => n.Code + "|" + n.Message)
            .Select(n => new DeskPlateNotice(n.Level == "warn" ? PpNoticeKind.Warning : PpNoticeKind.Info, StencilIssueText(n), "Design.Stencil.Tip." + n.Code))
            .ToArray();
        if (tips.Length == 0)
        {
            vm.SetBlock("tips", null);
        }
        else
        {
            var tipBlock = StcBlock("tips");
            tipBlock.Notices = tips;
            tipBlock.Actions = Array.Empty<DeskPlateAction>();
            tipBlock.Caption = "";
            vm.SetBlock("tips", tipBlock);
        }
        // With neither notices nor actions, the issues block is removed instead of being shown
        // empty.
        if (notices.Count == 0 && actions.Count == 0)
        {
            vm.SetBlock("issues", null);
            return;
        }
        var block = StcBlock("issues");
        var soft = actions.Any(a => a.Tone == "soft");
        // No errors gives no caption. Errors plus at least one fix button ("soft") give the fix
        // caption. The Locate button is "ghost", so errors without fixes give the "no fix"
        // caption.
        block.Caption = errors.Count == 0 ? "" : soft ? CadTexts["Design.Stencil.Panel.FixCaption"] : CadTexts["Design.Stencil.Panel.FixNone"];
        block.Notices = notices;
        block.Actions = actions;
        vm.SetBlock("issues", block);
    }

    /// <summary>
    /// Only numeric entries of the set appear as old-to-new lines. If the current value is missing
    /// or not a number, a dash is shown.
    /// </summary>
    private async Task ApplyStencilFixAsync(StencilFix fix)
    {
        if (_stcEdit is not { } edit || _stcPanel is not { } vm)
        {
            return;
        }
        var before = StencilValues();
        var details = new List<DeskPlateLine>();
        foreach (var (id, requested) in fix.Set.Where(p => p.Value is TorviNia.Core.Templates.TemplateNumberValue).OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            details.Add(new DeskPlateLine(StencilFieldLabel(id), CadTexts.Format("Design.Stencil.FixAsk.Change", before.TryGetValue(id, out var old) && old is TorviNia.Core.Templates.TemplateNumberValue oldNumber ? StcMm3(oldNumber.Value) : "—", StcMm3(((TorviNia.Core.Templates.TemplateNumberValue)requested).Value)), "Design.Stencil.FixAsk.Field." + id));
        }
        if (fix.Ask is { } ask)
        {
            details.Add(new DeskPlateLine(CadTexts["Design.Stencil.FixAsk.Item"], ask.ItemId, "Design.Stencil.FixAsk.Item"));
            // When To is null, the target width falls back to Global.
            details.Add(new DeskPlateLine(CadTexts["Design.Stencil.FixAsk.Width"], CadTexts.Format("Design.Stencil.FixAsk.WidthValue", poe(ask.From), poe(ask.To ?? ask.Global)), "Design.Stencil.FixAsk.Width"));
            if (ask.SourceWidth is { } width)
            {
                details.Add(new DeskPlateLine(CadTexts["Design.Stencil.FixAsk.Source"], StcMm3(width), "Design.Stencil.FixAsk.Source"));
            }
        }
        if (fix.Impact is { } impact)
        {
            details.Add(new DeskPlateLine(CadTexts["Design.Stencil.FixAsk.Area"], CadTexts.Format("Design.Stencil.FixAsk.Change", poe(impact.AreaBefore), poe(impact.AreaAfter)), "Design.Stencil.FixAsk.Area"));
            details.Add(new DeskPlateLine(CadTexts["Design.Stencil.FixAsk.Volume"], CadTexts.Format("Design.Stencil.FixAsk.Change", poe(impact.VolumeBefore), poe(impact.VolumeAfter)), "Design.Stencil.FixAsk.Volume"));
            details.Add(new DeskPlateLine(CadTexts["Design.Stencil.FixAsk.Bridges"], CadTexts.Format("Design.Stencil.FixAsk.Change", impact.BridgesBefore, impact.BridgesAfter), "Design.Stencil.FixAsk.Bridges"));
            details.Add(new DeskPlateLine(CadTexts["Design.Stencil.FixAsk.Gap"], CadTexts.Format("Design.Stencil.FixAsk.Change", StcMm3(impact.GapBefore), StcMm3(impact.GapAfter)), "Design.Stencil.FixAsk.Gap"));
            details.Add(new DeskPlateLine(CadTexts["Design.Stencil.FixAsk.Kind"], CadTexts[impact.Geometry ? "Design.Stencil.FixAsk.KindGeometry" : "Design.Stencil.FixAsk.KindReference"], "Design.Stencil.FixAsk.Kind"));
        }
        var answer = await AskStencilAsync(CadTexts["Design.Stencil.FixAsk.Title"], CadTexts.Format("Design.Stencil.FixAsk.Body", StencilArgumentText(fix.Label)), "confirm", CadTexts["Design.Stencil.FixAsk.Confirm"], [], details, true);
        // The dialog is awaited, so the edit session or panel may have been replaced in the
        // meantime. In that case nothing is applied.
        if (answer != "confirm" || !ReferenceEquals(edit, _stcEdit) || !ReferenceEquals(vm, _stcPanel))
        {
            return;
        }
        // The fix was computed against the values taken before the dialog. If the canonical form
        // now differs, the fix is treated as stale and only a status is shown.
        if (TorviNia.Core.Templates.StencilParameterResolver.Canonical(StencilValues()) != TorviNia.Core.Templates.StencilParameterResolver.Canonical(before))
        {
            vm.SetLocalizedStatus(() => CadTexts["Design.Stencil.Preset.Stale"]);
            return;
        }
        ApplyStencilSet(fix.Set);

        // A reading with three decimals; a missing value shows a dash.
        static string poe(double? value) => value is { } v ? StcMm3(v) : "—";
    }

    /// <summary>
    /// The resolver applies the set to the current values. Changed keys are those whose value
    /// differs under object.Equals, and a key missing before counts as null. Pending drafts are
    /// cleared for the base fields of changed keys. Only the changed values are then written and
    /// recorded as a "correction" step against the values before the click.
    /// </summary>
    private void ApplyStencilSet(IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> set)
    {
        if (_stcPanel is not { } vm || _stcEdit is not { } edit)
        {
            return;
        }
        try
        {
            var clickBefore = StencilValues();
            var corrected = TorviNia.Core.Templates.StencilParameterResolver.Apply(clickBefore, set);
            var changed = corrected.Keys.Where(k => !object.Equals(clickBefore.GetValueOrDefault(k), corrected[k])).ToArray();
            // The flag is raised only while drafts are resolved and discarded. The finally block
            // clears it even if a call throws.
            _stcUpdating = true;
            try
            {
                foreach (var field in changed.Select(TorviNia.Core.Templates.StencilTemplateDefinition.BaseOf).Distinct().Where(edit.DraftErrors.ContainsKey))
                {
                    edit.ResolveDraft(field);
                    vm.DiscardDraft(field);
                }
            }
            finally
            {
                _stcUpdating = false;
            }
            SetStencilValues(changed.ToDictionary(k => k, k => corrected[k], StringComparer.Ordinal));
            StencilStepChanged("correction", clickBefore);
        }
        catch (Exception ex) when (ex is NotSupportedException or FormatException or InvalidOperationException or ArgumentException)
        {
            vm.SetFailureStatus(ex, false);
        }
    }

    /// <summary>
    /// An element key maps to "br.w" for group "br" and to "hole.on" otherwise. Any other exact
    /// field maps to its base, if the panel has it or no panel exists. Otherwise the issue's place
    /// is searched for a visible field, with "o.W" as the last fallback.
    /// </summary>
    internal string StencilIssueField(StencilIssue issue)
    {
        if (issue.Field is { Length: > 0 } exact)
        {
            if (TorviNia.Core.Templates.StencilTemplateDefinition.ElementKey(exact) is { } element)
            {
                return element.Group == "br" ? "br.w" : "hole.on";
            }
            if (_stcPanel?.Fields.ContainsKey(TorviNia.Core.Templates.StencilTemplateDefinition.BaseOf(exact)) ?? true)
            {
                return TorviNia.Core.Templates.StencilTemplateDefinition.BaseOf(exact);
            }
        }
        var (tabId, groupId) = issue.Place;
        var tab = StencilSettingsPresentation.Definition.Tabs.FirstOrDefault(t => t.Id == tabId);
        var groups = tab?.Groups.ToList() ?? [];
        var index = groups.FindIndex(g => g.Id == groupId);
        // The issue's own group is searched first, then earlier groups nearest first, then later
        // ones. With groups A, B, C, D and the issue in C, the order is C, B, A, D. An unknown
        // group keeps the plain order.
        IEnumerable<TemplateSettingsGroup> nearby = index < 0
            ? groups
            : groups.Skip(index).Take(1).Concat(groups.Take(index).Reverse()).Concat(groups.Skip(index + 1));
        return TorviNia.Core.Templates.StencilTemplateDefinition.BaseOf(nearby
            .SelectMany(g => g.Fields)
            .FirstOrDefault(f => !f.IsHidden && (_stcPanel is not { } panel || !panel.Fields.TryGetValue(f.ParameterId, out var vm) || vm.IsVisible))?.ParameterId ?? "o.W");
    }

    /// <summary>
    /// Each evaluation error becomes one validation issue with its mapped field, native code and
    /// message. Notes are not included.
    /// </summary>
    private IReadOnlyList<TorviNia.Core.Templates.TemplateValidationIssue> StencilValidation(StencilEvaluation model)
    {
        var issues = new List<TorviNia.Core.Templates.TemplateValidationIssue>();
        issues.AddRange(model.Errors.Select(i => new TorviNia.Core.Templates.TemplateValidationIssue(StencilIssueField(i), i.NativeCode, i.Message)));

        return issues;
    }

}
