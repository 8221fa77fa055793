/*
 * Builds the pattern-coaster settings panel's readout blocks from the evaluated model, the
 * parameter values and shared panel state. RefreshPatternCoasterIssues turns model errors,
 * suggested fixes, a recorded geometry failure and model notes into the "issues" and "tips"
 * blocks. RefreshPatternCoasterShapeBlocks fills the "body-readout", "pattern-readout" and
 * "tech-readout" blocks from a source model, which may be older than the current one. In that case
 * PatternCoasterSourceNotice adds a warning to the body and pattern blocks. The code reads
 * _pcoAwait, _pcoEdit, _pcoFailure, _pcoSvgSources and the import fields. Any block left with
 * nothing to show is removed by setting it to null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using TorviNia.Core.Models;

using CommunityToolkit.Mvvm.ComponentModel;

using CommunityToolkit.Mvvm.Input;

using Brinelor.Desktop.App.Controls;

using TorviNia.Core.Templates;

using TorviNia.Geometry.Templates.PatternCoaster;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    private DeskPlateNotice? PatternCoasterSourceNotice(
        PatternCoasterModel? current, bool pending,
        PatternCoasterModel? source, CadPartSetTemplateInstance? shown, string id)
    {
        // While evaluation is pending, or when there is no model to read figures from, no source
        // warning is shown.
        if (pending || source is null) { return null; }
        // 当前值就是来源：仅当来源生成中（_pcoAwait 非空）或模型未采信时，才归属为读取提示。
        if (ReferenceEquals(source, current)
            && (!current.IsValid || _pcoAwait is not null))
        {
            return new DeskPlateNotice(PpNoticeKind.Warning,
                CadTexts["PatternCoaster.Panel.ReadCurrentConflict"], "Design.PatternCoaster.Read." + id);
        }
        // When the readout comes from a different model than the current one and a stored instance
        // is shown, the figures are labelled with that instance's result version. This happens
        // only if the current model is invalid or the edit still has draft errors.
        if (!ReferenceEquals(source, current) && shown is not null
            && ((current is not null && !current.IsValid)
                || _pcoEdit is { DraftErrors.Count: > 0 }))
        {
            return new DeskPlateNotice(PpNoticeKind.Warning, CadTexts.Format(
                "PatternCoaster.Panel.ReadLastValid", shown.ResultVersion), "Design.PatternCoaster.Read." + id);
        }
        return null;
    }

    /// <summary>
    /// Builds a "set:" command string that lists keys in ordinal order, so the same fix always
    /// gives the same string. For example, {b.D=12.5, a.K=true} becomes "set:a.K=true;b.D=12.5".
    /// Numbers use the round-trip "R" format in the invariant culture, and unknown value types
    /// write an empty value.
    /// </summary>
    internal static string PatternCoasterFixAction(PatternCoasterFix fix)
    {
        return "set:" + string.Join(";",
            fix.Set.OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => p.Key + "=" + p.Value switch
                {
                    TemplateNumberValue v => v.Value.ToString("R", CultureInfo.InvariantCulture),
                    TemplateIntegerValue v => v.Value.ToString(CultureInfo.InvariantCulture),
                    TemplateBooleanValue v => v.Value ? "true" : "false",
                    TemplateEnumValue v => v.Value,
                    TemplateTextValue v => v.Value,
                    _ => "",
                }));
    }

    // 评估建议/异常/模型提示的面板入口。
    private void RefreshPatternCoasterIssues(TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PatternCoasterModel? model, bool pending, TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // Turns an action string into automation-id text. For example, "set:a.K=true;b.D=12.5"
        // becomes "set.a.K.true.b.D.12.5".
        static string Id(string r) => r.Replace(':', '.').Replace('=', '.').Replace(';', '.');
        // Pending with no model does not return here. It falls through and shows the Evaluating
        // notice.
        if (pending && model is not null)
        {
            // 评估未决：保留上次结果块。
            HoldTemplateResultBlocks(vm);
            return;
        }
        // Held blocks are released before rebuilding, so the blocks set below replace them.
        ReleaseTemplateResultBlocks(vm);
        var notices = new List<DeskPlateNotice>();
        var fixes = new List<DeskPlateAction>();
        // With no model the error list is empty, which also makes the issues caption empty.
        var errors = model is null
            ? new List<PatternCoasterIssue>()
            : model.Errors.ToList();
        if (model is not null && !pending)
        {
            // 根因先行。
            for (var i = 0; i < Math.Min(3, errors.Count); i++)
            {
                var e = errors[i];
                notices.Add(new DeskPlateNotice(PpNoticeKind.Danger, CadTexts.Format(
                    "Template.Host.OutputBlock.FieldCause",
                    TemplateFieldPlace(vm, PatternCoasterFieldOf(e.Field)),
                    PatternCoasterIssueText(e.Code, e.Message)), "Design.PatternCoaster.Issue." + e.Code));
            }
            if (errors.Count > 3)
            {
                notices.Add(new DeskPlateNotice(PpNoticeKind.Danger, CadTexts.Format(
                    "PatternCoaster.Panel.MoreIssues", errors.Count - 3), "Design.PatternCoaster.Issue.More"));
            }
            if (errors.Count > 0)
            {
                // The single Locate action targets the first error's field. A missing field falls
                // back through PatternCoasterFieldOf.
                var root = errors[0];
                fixes.Add(new DeskPlateAction(CadTexts["PenHolder.Panel.Locate"],
                    new RelayCommand(() => PatternCoasterLocate(PatternCoasterFieldOf(root.Field))),
                    "Design.PatternCoaster.Issue.Locate", "ghost", ""));
            }
            // The resolver returns candidate fixes and a flag telling whether the search is still
            // running. At most four fixes become actions.
            var (recovery, recoverySearching) = PatternCoasterFixesFor(values, model);
            foreach (var fix in recovery.Take(4))
            {
                // The action string is computed outside the lambda, so each command captures its
                // own fix.
                var action = PatternCoasterFixAction(fix);
                fixes.Add(new DeskPlateAction(PatternCoasterFixLabel(fix),
                    new RelayCommand(() => CorrectPatternCoaster(action)),
                    "Design.PatternCoaster.Fix." + Id(action), "soft", ""));
            }
            if (recoverySearching)
            {
                notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                    CadTexts["PatternCoaster.Panel.FixSearching"], "Design.PatternCoaster.Issue.FixSearching"));
            }
        }
        else if (pending)
        {
            // This branch runs only when the model is null, because pending with a model has
            // already returned above.
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["PatternCoaster.Panel.Evaluating"], "Design.PatternCoaster.Issue.Evaluating"));
        }
        // 模型可读但未生成几何 → danger。
        if (model is not null && !pending && model.IsValid
            && edit.State == TemplateEditState.Invalid
            && _pcoFailure is { } fail)
        {
            // The geometry failure is added after the field errors, so the root-cause notices stay
            // first. It applies only when the model itself is valid but the edit is in the Invalid
            // state.
            notices.Add(new DeskPlateNotice(PpNoticeKind.Danger,
                CadTexts.Format("Template.Host.OutputBlock.FieldCause",
                    // The failure tuple holds (field, failure text, correction ids) as CadEditorViewModel.PatternCoasterRebuild.cs records it.
                    TemplateFieldPlace(vm, fail.Message), fail.Detail?.Invoke() ?? ""), "Design.PatternCoaster.Issue.Geometry"));
        }
        // 纯提示标签：去重后配文。
        var tips = model is not null && !pending
            ? model.Notes.Where(n => n.Level == "warn").Concat(model.Notes.Where(n =>
                  n.Level == "info" && n.Code != "N-CST-DORMANT"))
              .DistinctBy(n => n.Code + "|" + n.Message)
              .Select(n => new DeskPlateNotice(n.Level == "warn" ? PpNoticeKind.Warning : PpNoticeKind.Info,
                  PatternCoasterIssueText(n.Code, n.Message), "Design.PatternCoaster.Tip." + n.Code))
              .ToArray()
            : Array.Empty<DeskPlateNotice>();
        // Tips list warn notes before info notes and leave out the dormant note, which goes to the
        // issues block instead. Repeats of the same code and message are dropped. When there are
        // no tips, the tips block is removed.
        if (tips.Length == 0)
        {
            vm.SetBlock("tips", null!);
        }
        else
        {
            var tipsUi = PcoBlock("tips");
            tipsUi.Notices = tips;
            tipsUi.Actions = Array.Empty<DeskPlateAction>();
            tipsUi.Caption = "";
            vm.SetBlock("tips", tipsUi);
        }
        // 休眠时提示。
        var dormant = model?.Notes.FirstOrDefault(n => n.Code == "N-CST-DORMANT");
        // The dormant note is found only on a non-pending model, since pending with a model has
        // already returned. It becomes the last issue notice.
        if (dormant is not null)
        {
            notices.Add(new DeskPlateNotice(PpNoticeKind.Warning,
                PatternCoasterIssueText(dormant.Code, dormant.Message), "Design.PatternCoaster.Issue.Dormant"));
        }
        if (notices.Count == 0 && fixes.Count == 0)
        {
            vm.SetBlock("issues", null!);
        }
        else
        {
            var issues = PcoBlock("issues");
            // Recovery fixes are recognised by their "soft" tone, since Locate uses "ghost". The
            // caption is empty when there are no errors, FixCaption when any recovery exists, and
            // FixNone otherwise.
            var hasRecovery = fixes.Any(a => a.Tone == "soft");
            issues.Caption = errors.Count == 0 ? "" : hasRecovery
                ? CadTexts["PatternCoaster.Panel.FixCaption"]
                : CadTexts["PenHolder.Panel.FixNone"];
            issues.Notices = notices;
            issues.Actions = fixes;
            vm.SetBlock("issues", issues);
        }
    }

    /// <summary>
    /// A null or empty field falls back to "b.D" before being reduced to its base field.
    /// </summary>
    private static string PatternCoasterFieldOf(string? field)
        => PatternCoasterTemplateDefinition.BaseOf(field is { Length: > 0 } f ? f : "b.D");

    /// <summary>
    /// The label reads as the fix's label text, then the separator, then its verify text, each
    /// resolved through PatternCoasterArgumentText.
    /// </summary>
    private string PatternCoasterFixLabel(PatternCoasterFix fix)
        => PatternCoasterArgumentText(fix.Label) + CadTexts["PatternCoaster.Fix.Separator"]
            + PatternCoasterArgumentText(fix.Verify);

    // 读数块：清空后写入行与提示。
    private DeskPlateBlockViewModel PcoReadout(string id,
        IEnumerable<DeskPlateLine> lines, IEnumerable<DeskPlateNotice> notices)
    {
        // The block goes through PcoClear before its lines and notices are replaced with fresh
        // copies of the given sequences.
        var ui = PcoBlock(id);
        PcoClear(ui);
        ui.Lines = [.. lines];
        ui.Notices = [.. notices];
        return ui;
    }

    private string PatternCoasterInnerText(PatternCoasterBody body)
    {
        // Without an inner shape the row says so. A circle shows only Iw, while any other shape
        // shows Iw, Il and Ri.
        if (body.Is is null)
        {
            return CadTexts["PatternCoaster.Body.InnerNone"];
        }
        return body.Shape == "circle"
            ? CadTexts.Format("PatternCoaster.Body.InnerCircle", CstMm(body.Iw))
            : CadTexts.Format("PatternCoaster.Body.InnerRect", CstMm(body.Iw), CstMm(body.Il), CstMm(body.Ri));
    }

    private void RefreshPatternCoasterShapeBlocks(TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PatternCoasterModel? current, bool pending, PatternCoasterModel? source,
        CadPartSetTemplateInstance? shown)
    {
        // One read notice is shared by the body and pattern blocks. It is empty when
        // PatternCoasterSourceNotice returns null.
        var note = PatternCoasterSourceNotice(current, pending, source, shown, "shape");
        DeskPlateNotice[] readNotes = note is null ? Array.Empty<DeskPlateNotice>() : new[] { note };
        var coreLines = new List<DeskPlateLine>();
        // Body rows appear only when the source model is drawable and has a body. Otherwise the
        // body block still shows its rule notice and read notice.
        if (source is not null && source.Drawable && source.Body is { } body)
        {
            coreLines.Add(new DeskPlateLine(CadTexts["PatternCoaster.Body.Envelope"],
                CstT3(source.EnvelopeSize), "Design.PatternCoaster.Body.Envelope"));
            coreLines.Add(new DeskPlateLine(CadTexts["PatternCoaster.Body.Inner"],
                PatternCoasterInnerText(body), "Design.PatternCoaster.Body.Inner"));
            if (body.Section == "groove")
            {
                coreLines.Add(new DeskPlateLine(CadTexts["PatternCoaster.Body.Groove"], CadTexts.Format(
                    "PatternCoaster.Body.GrooveValue", CstMm(body.H), CstMm(body.T), CstMm(body.ZRim)), "Design.PatternCoaster.Body.Groove"));
            }
            coreLines.Add(new DeskPlateLine(CadTexts["PatternCoaster.Body.Full"],
                CstMm(source.ZMax), "Design.PatternCoaster.Body.Full"));
            if (source.Floor is { } floor)
            {
                coreLines.Add(new DeskPlateLine(CadTexts["PatternCoaster.Body.Floor"], CadTexts.Format(
                    "PatternCoaster.Body.FloorValue", CstMm(floor.Min), CstMm(floor.T)), "Design.PatternCoaster.Body.Floor"));
            }
            if (source.RimState is not null)
            {
                // For the rim row, a cut takes precedence over a lowered rim, which takes
                // precedence over the plain rim width.
                coreLines.Add(new DeskPlateLine(CadTexts["PatternCoaster.Body.Rim"], source.RimCut is { } cut
                    ? CadTexts.Format("PatternCoaster.Body.RimCut", CstMm(body.Bw), CstMm(cut.W))
                    : source.RimLow is { } low
                        ? CadTexts.Format("PatternCoaster.Body.RimLowered", CstMm(body.Bw), CstMm(low))
                        : CadTexts.Format("PatternCoaster.Body.RimValue", CstMm(body.Bw)), "Design.PatternCoaster.Body.Rim"));
            }
            coreLines.Add(new DeskPlateLine(CadTexts["PatternCoaster.Body.Components"], CadTexts.Format(
                "PatternCoaster.Body.ComponentsValue", source.Components.Count), "Design.PatternCoaster.Body.Components"));
            if (source.Status.Has("struct"))
            {
                coreLines.Add(new DeskPlateLine(UiTexts["PatternCoaster.Arg.lay.struct"],
                    PatternCoasterStatusDetail(source.Status, "struct"), "Design.PatternCoaster.Body.Status"));
            }
        }
        // The section rule notice always comes first, followed by the read notice if there is one.
        vm.SetBlock("body-readout", PcoReadout("body-readout", coreLines,
        [
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PatternCoaster.Body.Rule." + PatternCoasterParameterResolver.Section(values)], "Design.PatternCoaster.Body.Rule"),
            .. readNotes,
        ]));
        // 图案资源与匹配读数。
        var matextPages = PcoBlock("pattern-readout");
        PcoClear(matextPages);
        var matextLines = new List<DeskPlateLine>();
        var matextNotice = new List<DeskPlateNotice>();
        var source4 = PatternCoasterParameterResolver.PatternSource(values);
        matextLines.Add(new DeskPlateLine(CadTexts["PatternCoaster.Pattern.Current"],
            PatternCoasterPatternName(values), "Design.PatternCoaster.Pattern.Current"));
        // The resource row also appears when a resource is set under a non-SVG source. This lets a
        // stored SVG stay visible while unused.
        if (source4 == "svg" || PatternCoasterParameterResolver.SvgResource(values) is not null)
        {
            var resource = PatternCoasterParameterResolver.SvgResource(values);
            if (resource is not null)
            {
                // The row reads "missing" when the resource id has no loaded source in
                // _pcoSvgSources. An empty resource name falls back to its id.
                matextLines.Add(new DeskPlateLine(CadTexts["PatternCoaster.Pattern.Resource"], CadTexts.Format(
                    _pcoSvgSources.ContainsKey(resource.Id)
                        ? "PatternCoaster.Pattern.ResourceValue"
                        : "PatternCoaster.Pattern.ResourceMissing", resource.Name.Length > 0 ? resource.Name : resource.Id, resource.Id),
                    "Design.PatternCoaster.Pattern.ResourceRow"));
            }
            else
            {
                matextLines.Add(new DeskPlateLine(CadTexts["PatternCoaster.Pattern.Resource"],
                    CadTexts["PatternCoaster.Pattern.ResourceNone"], "Design.PatternCoaster.Pattern.ResourceRow"));
            }
            var svgInfo = source?.Svg;
            if (svgInfo?.Parsed is not null)
            {
                matextLines.Add(new DeskPlateLine(CadTexts["PatternCoaster.Pattern.Size"], CadTexts.Format(
                    svgInfo.Fit ? "PatternCoaster.Pattern.SizeFit" : "PatternCoaster.Pattern.SizeFile", 
                    CstMm(svgInfo.Size.W), CstMm(svgInfo.Size.H)), "Design.PatternCoaster.Pattern.Size"));
                matextLines.Add(new DeskPlateLine(CadTexts["PatternCoaster.Pattern.Items"], CadTexts.Format(
                    "PatternCoaster.Pattern.ItemsValue", svgInfo.Items), "Design.PatternCoaster.Pattern.Items"));
                var adoptState = svgInfo.Adopt;
                if (adoptState is not null)
                {
                    // For the adoption state, not needed means full, then ok means part, then
                    // stale, and otherwise pending.
                    matextLines.Add(new DeskPlateLine(CadTexts["PatternCoaster.Pattern.Adopt"], CadTexts[
                        !adoptState.Need ? "PatternCoaster.Pattern.AdoptFull" : adoptState.Ok ? "PatternCoaster.Pattern.AdoptPart" : adoptState.Stale ? "PatternCoaster.Pattern.AdoptStale" : "PatternCoaster.Pattern.AdoptPending"], "Design.PatternCoaster.Pattern.Adopt"));
                }
            }
        }
        if (source is not null && source.HostChecks.Count > 0)
        {
            // The worst host check is the one with the smallest finite M. Non-finite values count
            // as double.MaxValue, so they win only when every M is non-finite.
            var worstHost = source.HostChecks
                .MinBy(h => double.IsFinite(h.M) ? h.M : double.MaxValue)!;
            matextLines.Add(new DeskPlateLine(CadTexts["PatternCoaster.Pattern.Host"], CadTexts.Format(
                "PatternCoaster.Pattern.HostValue", source.Items.Count, CstMm4(worstHost.M), PatternCoasterArgumentText(worstHost.Name)), "Design.PatternCoaster.Pattern.Host"));
        }
        // 休眠或非 SVG 来源时提示资源缺失。
        var missing = PatternCoasterParameterResolver.SvgResource(values);
        // Under an active SVG source a missing resource already shows in the resource row. This
        // notice covers only the "none" mode or a non-SVG source.
        if (missing is not null && !_pcoSvgSources.ContainsKey(missing.Id)
            && (PatternCoasterParameterResolver.Mode(values) == "none" || source4 != "svg"))
        {
            matextNotice.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts.Format(
                "PatternCoaster.Pattern.DormantMissing", missing.Name.Length > 0 ? missing.Name : missing.Id), "Design.PatternCoaster.Pattern.DormantMissing"));
        }
        // A running import and its last result are both reported as notices of the pattern block.
        if (_pcoImport is { } import)
        {
            matextNotice.Add(new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts.Format("PatternCoaster.Import.Running", import.Name), "Design.PatternCoaster.Import.Running"));
        }
        if (_pcoImportNote is { } note2)
        {
            matextNotice.Add(new DeskPlateNotice(note2.Type, note2.Text(), "Design.PatternCoaster.Import.Result"));
        }
        matextPages.Lines = matextLines;
        matextPages.Actions = PatternCoasterImportActions(values);
        // Notices are ordered as the pattern rule, then the pattern-specific notices, then the
        // shared read notice.
        matextPages.Notices = new DeskPlateNotice[]
        {
            new(PpNoticeKind.Info, CadTexts["PatternCoaster.Pattern.Rule"], "Design.PatternCoaster.Pattern.Rule"),
            }.Concat(matextNotice).Concat(readNotes).ToArray();
        vm.SetBlock("pattern-readout", matextPages);
        var techLines = new List<DeskPlateLine>();
        var svg = source?.Svg;
        if (svg is not null)
        {
            if (svg.Resource is not null)
            {
                techLines.Add(new DeskPlateLine(CadTexts["PatternCoaster.Tech.Id"], svg.Resource.Id, "Design.PatternCoaster.Tech.Id"));
            }
            if (svg.Parsed is { } parsed)
            {
                techLines.Add(new DeskPlateLine(CadTexts["PatternCoaster.Tech.Unit"],
                    PatternCoasterArgumentText(parsed.Units.Note), "Design.PatternCoaster.Tech.Unit"));
                techLines.Add(new DeskPlateLine(CadTexts["PatternCoaster.Tech.Scale"], PatternCoasterParameterResolver.R(svg.K, 6), "Design.PatternCoaster.Tech.Scale"));
                // At most twelve SVG diagnostics are listed, each row taking its index as an
                // automation-id suffix.
                foreach ((TorviNia.Core.Templates.HolidayPendantSvgDiagnostic d, var i) in parsed.Diagnostics.Take(12).Select((d, i) => (d, i)))
                {
                    techLines.Add(new DeskPlateLine(d.Code, PatternCoasterArgumentText(d.Message), "Design.PatternCoaster.Tech.Diag." + i.ToString(CultureInfo.InvariantCulture)));
                }
            }
        }
        // The tech block is always set. With no SVG data it holds only its rule notice.
        vm.SetBlock("tech-readout", PcoReadout("tech-readout", techLines,
            new[] { new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PatternCoaster.Tech.Rule"], "Design.PatternCoaster.Tech.Rule") }));
    }
}
