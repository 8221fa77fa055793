/*
 * Builds the cookie-cutter editor's outer-source and size readout blocks and maps evaluation
 * errors onto editable fields. RefreshCookieCutterShapeBlocks reads the current parameter values
 * and the source evaluation, assembles lines, notices and actions, and stores each result through
 * CcsReadout under its block id. Action commands are created only when the edit state has an empty
 * DraftErrors list. The import and 2D actions also require that no import is pending.
 * CookieCutterValidation uses CookieCutterIssueField so that each error is attached to a field the
 * panel can show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    // The dimension to correct is named by the issue itself.
    string CookieCutterIssueField(CookieCutterIssue issue)
    {
        // The issue's own field is used only when it names something: with no panel (`?.` yields
        // null, which is not false) or when the panel holds the field's base id.
        if (!string.IsNullOrEmpty(issue.Field)
            && _ccsPanel?.Fields.ContainsKey(CookieCutterTemplateDefinition.BaseOf(issue.Field)) != false)
        {
            return CookieCutterTemplateDefinition.BaseOf(issue.Field);
        }
        // Otherwise the field comes from the issue's tab, searched starting at the issue's group;
        // an unknown tab gives an empty group list.
        var tab = CookieCutterSettingsPresentation.Definition.Tabs.FirstOrDefault(t => t.Id == issue.Tab);
        var groups = tab?.Groups.ToList() ?? [];
        var near = groups.FindIndex(g => g.Id == issue.Group);
        // The named group comes first, then earlier groups from nearest to farthest, then later
        // groups: for groups A,B,C,D with the issue in C the order is C,B,A,D. If the group is not
        // found, the tab order is used as is.
        var ordered = near >= 0
            ? groups.Skip(near).Take(1).Concat(groups.Take(near).Reverse()).Concat(groups.Skip(near + 1))
            : (IEnumerable<TemplateSettingsGroup>)groups;
        // The first field that is not hidden and is visible on the panel wins. Fields the panel
        // does not track count as visible, and "o.L" is the fallback when nothing qualifies.
        return CookieCutterTemplateDefinition.BaseOf(
            ordered.SelectMany(g => g.Fields).FirstOrDefault(f =>
                !f.IsHidden
                && (_ccsPanel is not { } panel || !panel.Fields.TryGetValue(f.ParameterId, out var fv) || fv.IsVisible))
            ?.ParameterId ?? "o.L");
    }

    /// <summary>
    /// Only model.Errors become validation issues, each keeping its native code and message.
    /// </summary>
    IReadOnlyList<TemplateValidationIssue> CookieCutterValidation(CookieCutterEvaluation model)
    {
        var issues = new List<TemplateValidationIssue>();
        issues.AddRange(model.Errors.Select(i => new TemplateValidationIssue(CookieCutterIssueField(i), i.NativeCode, i.Message)));
        return issues;
    }

    /// <summary>
    /// The fix label and its verification text are joined by the localized separator.
    /// </summary>
    static string CookieCutterFixLabel(CookieCutterFix fix)
        => CookieCutterArgumentText(fix.Label) + UiTexts["Design.CookieCutter.Fix.Separator"] + CookieCutterArgumentText(fix.Verify);

    // Every cookie-cutter READOUT block on the surface is rebuilt through this single helper.
    DeskPlateBlockViewModel CcsReadout(
        string id,
        IEnumerable<DeskPlateLine> lines,
        IEnumerable<DeskPlateNotice> notices)
    {
        // Clearing first keeps leftovers from an earlier refresh out of the block before its lines
        // and notices are replaced.
        var block = CcsBlock(id);
        CcsClear(block);
        block.Lines = [.. lines];
        block.Notices = [.. notices];
        return block;
    }

    /// <summary>
    /// Returns null when there is no model, no status, or the status lacks the key, so callers can
    /// skip the line.
    /// </summary>
    static DeskPlateLine? CcsLayerLine(CookieCutterEvaluation? model, string key, string id)
    {
        var status = model?.Status;
        return status is null || !status.Has(key)
            ? null
            : new DeskPlateLine(CookieCutterLayerName(key), CookieCutterStatusDetail(status, key), id);
    }

    void RefreshCookieCutterShapeBlocks(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CookieCutterEvaluation? current,
        bool pending,
        CookieCutterEvaluation? source,
        CadPartSetTemplateInstance shown)
    {
        var notice = CookieCutterSourceNotice(current, pending, source, shown, "shape");
        var sourceNotices = notice is null ? Array.Empty<DeskPlateNotice>() : new[] { notice };
        // A null edit state or any draft error leaves editable false, and every action below then
        // gets a null command.
        var editable = _ccsEdit?.DraftErrors is { Count: 0 };
        var draftDisabler = CadTexts["Design.CookieCutter.Panel.DraftFirst"];
        // The current-source line is always present. The group, SVG and drawing lines below are
        // added only when their data exists.
        var outerLines = new List<DeskPlateLine>
        {
            new(
                CadTexts["Design.CookieCutter.Outer.Current"],
                CadTexts.Format(
                    "Design.CookieCutter.Outer.CurrentValue",
                    CookieCutterChoiceName("o.src", CookieCutterParameterResolver.OuterSource(values)),
                    CookieCutterOuterName(values)),
                "Design.CookieCutter.Outer.Current")
        };
        // The library group line needs both a known library entry and an outer source of "lib".
        if (CookieCutterTemplateDefinition.LibraryEntry(CookieCutterParameterResolver.LibraryKey(values)) is { } group
            && CookieCutterParameterResolver.OuterSource(values) == "lib")
        {
            outerLines.Add(new(
                CadTexts["Design.CookieCutter.Outer.Group"],
                CookieCutterLibraryGroupName(group.Group),
                "Design.CookieCutter.Outer.Group"));
        }
        // The SVG counts as kept only when the outline asks to keep it and its resource is in
        // _ccsSvgSources.
        if (CookieCutterParameterResolver.SvgOutline(values) is { } svg)
        {
            outerLines.Add(new(
                CadTexts["Design.CookieCutter.Outer.Svg"],
                CadTexts.Format(
                    "Design.CookieCutter.Resource.SvgValue",
                    svg.Name,
                    svg.Resource,
                    CadTexts[svg.Keep && _ccsSvgSources.ContainsKey(svg.Resource)
                        ? "Design.CookieCutter.Resource.Kept"
                        : "Design.CookieCutter.Resource.NotKept"]),
                "Design.CookieCutter.Outer.Svg"));
        }
        if (CookieCutterParameterResolver.Drawing(values) is { } draw)
        {
            outerLines.Add(new(
                CadTexts["Design.CookieCutter.Outer.Draw"],
                CadTexts.Format("Design.CookieCutter.Outer.DrawValue", draw.Rings.Count),
                "Design.CookieCutter.Outer.Draw"));
        }
        // The outer rule notice always comes first, followed by the source notice (if any) and the
        // outer import notices.
        var outerSource = CcsReadout(
            "outer-source",
            outerLines,
            [
                new DeskPlateNotice(
                    PpNoticeKind.Info,
                    CadTexts["Design.CookieCutter.Outer.Rule"],
                    "Design.CookieCutter.Outer.Rule"),
                .. sourceNotices,
                .. CookieCutterImportNotices("outer")
            ]);
        // Import and 2D editing also wait for a pending import to finish, and their disabler text
        // then explains the import. The library and set pickers stay tied to editable alone.
        var idle = editable && !IsCookieCutterImportPending;
        var disabler = IsCookieCutterImportPending ? CadTexts["Design.CookieCutter.2D.Note.ImportBusy"] : draftDisabler;
        outerSource.Actions =
        [
            new DeskPlateAction(
                CadTexts["Design.CookieCutter.Outer.Library"],
                editable ? new AsyncRelayCommand(() => PickCookieCutterLibraryAsync("outer", null)) : null,
                "Design.CookieCutter.Outer.Library",
                "soft",
                draftDisabler),
            new DeskPlateAction(
                CadTexts["Design.CookieCutter.Outer.Sets"],
                editable ? new AsyncRelayCommand(() => PickCookieCutterLibraryAsync("set", null)) : null,
                "Design.CookieCutter.Outer.Sets",
                "soft",
                draftDisabler),
            new DeskPlateAction(
                CadTexts["Design.CookieCutter.Outer.ImportSvg"],
                idle ? new RelayCommand(() => ImportCookieCutterSvg("outer")) : null,
                "Design.CookieCutter.Import.Outer",
                "ghost",
                disabler),
            new DeskPlateAction(
                CadTexts["Design.CookieCutter.Outer.Edit2D"],
                idle ? new RelayCommand(() => OpenCookieCutter2D("outer")) : null,
                "Design.CookieCutter.Edit2D.Outer",
                "ghost",
                disabler),
            .. CookieCutterImportActions("outer", values)
        ];
        vm.SetBlock("outer-source", outerSource);

        // Size lines come from the source evaluation, not the current one, and the list stays
        // empty when the source has no Dims.
        var sizeLines = new List<DeskPlateLine>();
        if (source?.Dims is { } dimRead)
        {
            sizeLines.Add(new(CadTexts["Design.CookieCutter.Size.Cut"], CcsT2(dimRead.Cut), "Design.CookieCutter.Size.Cut"));
            sizeLines.Add(new(
                CadTexts["Design.CookieCutter.Size.Grip"],
                CadTexts.Format("Design.CookieCutter.Size.GripValue", CcsT2(dimRead.Grip), CcsMm(dimRead.H)),
                "Design.CookieCutter.Size.Grip"));
            // The base line is shown only when the source reports a base dimension.
            if (dimRead.Base is not null)
            {
                sizeLines.Add(new(CadTexts["Design.CookieCutter.Size.Base"], CcsT2(dimRead.Base), "Design.CookieCutter.Size.Base"));
            }

            // Each member adds one line using the size from source.Parts, so every member key must
            // exist in Parts.
            foreach (var key in source.Members)
            {
                sizeLines.Add(new(
                    CookieCutterRoleName(key),
                    CcsT3(source.Parts[key].Size),
                    $"Design.CookieCutter.Size.Member.{key}"));
            }

            if (source.Drawable)
            {
                sizeLines.Add(new(
                    CadTexts["Design.CookieCutter.Size.Envelope"],
                    CcsT3(source.EnvelopeSize),
                    "Design.CookieCutter.Size.Envelope"));
            }

            // The geometry status line appears only when the source status has a "geom" entry.
            if (CcsLayerLine(source, "geom", "Design.CookieCutter.Size.Status") is { } status)
            {
                sizeLines.Add(status);
            }
        }

        // The rule notice is always shown with the value from R(90d, 2). The Over90 notice is
        // added only when the source flags Default90, and the same source notice is repeated here
        // as in the outer block.
        vm.SetBlock(
            "size-readout",
            CcsReadout(
                "size-readout",
                sizeLines,
                [
                    new DeskPlateNotice(
                        PpNoticeKind.Info,
                        CadTexts.Format(
                            "Design.CookieCutter.Size.Rule",
                            CookieCutterParameterResolver.R(90d, 2)),
                        "Design.CookieCutter.Size.Rule"),
                    .. source is { Default90: true }
                        ? [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.CookieCutter.Size.Over90"], "Design.CookieCutter.Size.Over90")]
                        : Array.Empty<DeskPlateNotice>(),
                    .. sourceNotices
                ]));
    }
}
