/*
 * Builds the localized header, summary lines and issue block of the cable organizer settings panel
 * in the CAD editor. RefreshCableOrganizerPanel is the entry point. It reads the current parameter
 * values and evaluates them with CableOrganizerParameterResolver. It picks the model to display,
 * fills the shared _clipHeader, then refreshes the issue, route, cable, layout, mount and summary
 * blocks in that order. Summary and header text combine measurements stored on a
 * CadPartSetTemplateInstance with a fresh evaluation of that instance's parameters. Correction
 * actions are strings of the form "prefix:key=value;key=value", which CableOrganizerActionLabel
 * turns into readable labels and which also become automation ids.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.App;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core;
using TorviNia.Core.Templates;
using TorviNia.Geometry;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// When non-null, the panel state reads Blocked whatever the edit session's state is; only its
    /// null-ness is checked here.
    /// </summary>
    private string? _clipBlocked;
    /// <summary>
    /// A geometry failure tied to one parameter: Detail is called only when the notice is built,
    /// and each entry of Actions becomes a soft correction button.
    /// </summary>
    private (string Parameter, Func<string> Detail, IReadOnlyList<string> Actions)? _clipFailure;
    /// <summary>
    /// Describes the print pose from measurements keyed by output role and pose. A null pose counts
    /// as base-down. An overhang under 5 is reported as minor, and otherwise the parts measurement
    /// is read as a bitmask of overhanging areas.
    /// </summary>
    private string CableOrganizerPoseText(CadPartSetTemplateInstance instance, CadPartSetTemplateOutput output)
    {
        var pose = output.PrintPose ?? "base-down";
        var direction = CadTexts[pose == "end-down" ? "CableOrganizer.Pose.EndDown" : "CableOrganizer.Pose.BaseDown"];
        var overhang = instance.Measurements.GetValueOrDefault(output.Role + ".overhang." + pose);
        // The measurement is cast to int so its bits can be tested; a missing key gives the
        // default, which selects no parts.
        var parts = (int)instance.Measurements.GetValueOrDefault(output.Role + ".overhang." + pose + ".parts");
        // A missing overhang measurement also falls below 5 and lands here.
        if (overhang < 5)
        {
            return direction + CadTexts["CableOrganizer.Pose.Minor"];
        }
        // Bit i selects names[i], so this order must match the producer of the mask; for example
        // parts = 5 (binary 101) selects bore and flare.
        var names = new[] { "bore", "wall", "flare", "corner", "ear", "mountHole", "other" };
        var selected = string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], names.Where((_, i) => (parts & (1 << i)) != 0).Select(k => CadTexts["CableOrganizer.Pose.Part." + k]));
        return direction + CadTexts.Format("CableOrganizer.Pose.Area", [ClipNumber(overhang, 0), selected]);
    }

    /// <summary>
    /// Produces the summary rows for a built result. It re-evaluates the result's own parameters
    /// rather than the live values and reads revision and pose from the first output.
    /// </summary>
    internal IReadOnlyList<DeskPlateLine> CableOrganizerSummaryLines(CadPartSetTemplateInstance shown)
    {
        var model = CableOrganizerParameterResolver.Evaluate(shown.Parameters);
        var m = shown.Measurements;
        double Measure(string key) => m.GetValueOrDefault(key);
        var output = shown.Outputs[0];
        // The installed-size text depends on InstalledKind, and a null HeadTop is shown as 0. For
        // head-above the second figure is HeadTop minus H, e.g. HeadTop 32 and H 30 give 2.
        var installed = model.InstalledKind switch
        {
            "pad" => CadTexts.Format("CableOrganizer.Summary.InstalledPad", ClipT3(Measure("inst.x"), Measure("inst.y"), Measure("inst.z")), ClipMm(model.PadThickness)),
            "head-above" => CadTexts.Format("CableOrganizer.Summary.InstalledHeadAbove", ClipT3(Measure("inst.x"), Measure("inst.y"), Measure("inst.z")), ClipMm(model.HeadTop ?? 0), ClipMm((model.HeadTop ?? 0) - model.H)),
            "head-below" => CadTexts.Format("CableOrganizer.Summary.InstalledHeadBelow", ClipT3(Measure("inst.x"), Measure("inst.y"), Measure("inst.z")), ClipMm(model.HeadTop ?? 0)),
            "head-unknown" => CadTexts.Format("CableOrganizer.Summary.InstalledHeadUnknown", ClipT3(Measure("inst.x"), Measure("inst.y"), Measure("inst.z"))),
            _ => ClipT3(Measure("inst.x"), Measure("inst.y"), Measure("inst.z")),
        };
        // One text per route, joined with the localized list separator.
        var routes = string.Join(CadTexts["Template.Host.ListSeparator"], model.Routes.Select(CableOrganizerRouteText));
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["CableOrganizer.Summary.Print"], CadTexts.Format("CableOrganizer.Summary.PrintValue", ClipT3(Measure("env.x"), Measure("env.y"), Measure("env.z")), output.Revision ?? 1, shown.ResultVersion), "Design.CableOrganizer.Summary.Print"),
            new(CadTexts["CableOrganizer.Summary.Installed"], installed, "Design.CableOrganizer.Summary.Installed"),
            new(CadTexts["CableOrganizer.Summary.Pose"], CableOrganizerPoseText(shown, output), "Design.CableOrganizer.Summary.Pose"),
            new(CadTexts["CableOrganizer.Summary.Routes"], CadTexts.Format("CableOrganizer.Summary.RoutesValue", model.Count, CableOrganizerChoiceName("dmode", model.DiameterMode), routes), "Design.CableOrganizer.Summary.Routes"),
            new(CadTexts["PenHolder.Panel.Judge.Model"], CadTexts["CableOrganizer.Summary.ModelYes"], "Design.CableOrganizer.Summary.Model"),
        };
        // The default-size verdict holds only if all three envelope axes pass
        // CableOrganizerWithinDefault; the 90 passed to F is just the figure printed in the text.
        var isDefaultClip = new[] { "env.x", "env.y", "env.z" }.All(key => CableOrganizerWithinDefault(m, key));
        lines.Add(new(CadTexts["PenHolder.Panel.Judge.Default"], isDefaultClip ? CadTexts.Format("PenHolder.Panel.Judge.DefaultYes", CableOrganizerParameterResolver.F(90d)) : CadTexts.Format("PenHolder.Panel.Judge.DefaultOver", CableOrganizerParameterResolver.F(90d)), "Design.CableOrganizer.Summary.Default"));
        lines.Add(new(CadTexts["PenHolder.Panel.Judge.Device"], CableOrganizerDeviceText(shown), "Design.CableOrganizer.Summary.Target"));
        var allOpen = model.Routes.All(r => r.Path.Ok);
        var padOn = CableOrganizerParameterResolver.B(shown.Parameters, "pad.on");
        // Narrow entry always gets one text. Open entry depends on every route path being Ok, and
        // an empty route list counts as all open because All is true on empty input.
        lines.Add(new(CadTexts["CableOrganizer.Summary.Entry"], CadTexts[model.EntryMode == "narrow" ? "CableOrganizer.Summary.EntryNarrow" : allOpen ? "CableOrganizer.Summary.EntryOpenOk" : "CableOrganizer.Summary.EntryOpenBlocked"], "Design.CableOrganizer.Summary.Entry"));
        // Screw mounts list hole size and spacing (null spacing shown as 0) plus head and tool
        // checks. Each check is three-way: null means unchecked, Ok, or conflict/blocked. Other
        // mounts only report whether the pad.on parameter is set.
        var geometryLine = CadTexts["CableOrganizer.Summary.MountGeometry"] +
            (model.IsScrew
                ? CadTexts.Format("CableOrganizer.Summary.MountScrew", ClipMm(model.MountHole), ClipMm(model.Spacing ?? 0), CadTexts[model.Head == null ? "CableOrganizer.Summary.HeadUnchecked" : model.Head.Ok ? "CableOrganizer.Summary.HeadOk" : "CableOrganizer.Summary.HeadConflict"], CadTexts[model.Tool == null ? "CableOrganizer.Summary.ToolUnchecked" : model.Tool.Ok ? "CableOrganizer.Summary.ToolOk" : "CableOrganizer.Summary.ToolBlocked"])
                : CadTexts[padOn ? "CableOrganizer.Summary.MountPadChecked" : "CableOrganizer.Summary.MountPadPlain"]);
        lines.Add(new(CadTexts["CableOrganizer.Summary.MountGeometry"], geometryLine, "Design.CableOrganizer.Summary.MountGeometry"));
        lines.Add(new(CadTexts["CableOrganizer.Summary.Physical"], CadTexts["CableOrganizer.Summary.PhysicalValue"], "Design.CableOrganizer.Summary.Physical"));
        return lines;
    }

    /// <summary>
    /// Compares the printed size (print.x/y/z) with the preview printer's build volume
    /// (width/depth/height) and lists each axis that exceeds it. For example print.x 230 against
    /// width 220 reports the W axis over by 10.
    /// </summary>
    private string CableOrganizerDeviceText(CadPartSetTemplateInstance shown)
    {
        var v = _previewBuildVolume;
        var m = shown.Measurements;
        var excessMm = new[] { m.GetValueOrDefault("print.x") - v.Width, m.GetValueOrDefault("print.y") - v.Depth, m.GetValueOrDefault("print.z") - v.Height };
        var axes = new[] { CadTexts["PenHolder.Panel.Axis.W"], CadTexts["PenHolder.Panel.Axis.D"], CadTexts["PenHolder.Panel.Axis.H"] };
        var role = CableOrganizerRoleName("body");
        // The 1e-6 tolerance keeps floating-point rounding on an exact fit from being reported as
        // an excess.
        var pieces = excessMm.All(e => e <= 1e-6)
            ? CadTexts.Format("LiddedBox.Panel.Judge.PieceFits", role)
            : CadTexts.Format(
                "LiddedBox.Panel.Judge.PieceOver",
                role,
                string.Join(
                    CadTexts["Template.Host.ListSeparator"],
                    excessMm
                        .Select((v, i) => (Value: v, Index: i))
                        .Where(p => p.Value > 1e-6)
                        .Select(p => CadTexts.Format("PenHolder.Panel.Judge.Excess", axes[p.Index], ClipMm(p.Value)))));
        return CadTexts.Format(
            "LiddedBox.Panel.Judge.DeviceValue",
            PreviewPrinterDisplayName,
            CableOrganizerParameterResolver.F(v.Width),
            CableOrganizerParameterResolver.F(v.Depth),
            CableOrganizerParameterResolver.F(v.Height),
            pieces);
    }

    /// <summary>
    /// Role labels come from UiTexts, not CadTexts.
    /// </summary>
    internal static string CableOrganizerRoleName(string role) => UiTexts["CableOrganizer.Role." + role];

    private void RefreshCableOrganizerPanel()
    {
        // Does nothing unless the panel exists, is the settings view currently shown, and an edit
        // session is open, so a panel that is no longer displayed is not rewritten.
        if (_clipPanel is not { } vm || !ReferenceEquals(vm, TemplateSettings) || _clipEdit is not { } edit) return;
        var values = CableOrganizerValues();
        var current = CableOrganizerParameterResolver.Evaluate(values);
        // A fresh result takes precedence over the committed one.
        var shown = _clipResult ?? edit.Committed;
        // The live evaluation is used when it is valid and has geometry. Otherwise the shown
        // result's parameters are used, falling back to the live evaluation when there is no
        // result.
        var model = current.IsValid && current.HasGeometry ? current : shown is null ? current : CableOrganizerParameterResolver.Evaluate(shown.Parameters);
        // Precedence is blocked, then pending count, then edit state. A draft reads Pending with
        // no errors and Uncommitted with errors. States not listed read Valid only if the current
        // result is usable, else Failed.
        var state = _clipBlocked is not null
                ? CadTexts["DeskPlate.State.Blocked"]
                : CableOrganizerCountPending
                    ? CadTexts["CableOrganizer.State.CountPending"]
                    : CadTexts[edit.State switch { TemplateEditState.Building => "DeskPlate.State.Building", TemplateEditState.Invalid => "Template.Host.State.Invalid", TemplateEditState.Draft => edit.DraftErrors.Count == 0 ? "DeskPlate.State.Pending" : "DeskPlate.State.Uncommitted", TemplateEditState.Stale => "DeskPlate.State.Pending", _ => edit.CanUseCurrentResult ? "DeskPlate.State.Valid" : "DeskPlate.State.Failed" }];
        _clipHeader.Phase = CadTexts[edit.IsApplied ? "Template.Host.Phase.Editing" : "Template.Host.Phase.Preview"];
        _clipHeader.SuiteLine = CadTexts.Format("CableOrganizer.Panel.SuiteLine", _clipName, CableOrganizerRoutes.Count(values), CableOrganizerChoiceName("dmode", CableOrganizerParameterResolver.E(values, "dmode")), CableOrganizerChoiceName("entry", CableOrganizerParameterResolver.E(values, "entry")), CableOrganizerChoiceName("mount", CableOrganizerParameterResolver.E(values, "mount")));
        if (shown is null)
        {
            _clipHeader.SummaryLine = CadTexts.Format("DeskPlate.Header.NoResult", state);
        }
        else
        {
            var m = shown.Measurements;
            var c = CableOrganizerParameterResolver.Evaluate(shown.Parameters);
            // Diameters are de-duplicated after formatting, so values that format alike appear
            // once.
            var diameters = string.Join("/", c.Routes.Select(r => ClipMm(r.Diameter)).Distinct());
            _clipHeader.SummaryLine = CadTexts.Format("CableOrganizer.Panel.Header", ClipT3(m.GetValueOrDefault("env.x"), m.GetValueOrDefault("env.y"), m.GetValueOrDefault("env.z")), c.Count, diameters, CadTexts[shown.Outputs[0].PrintPose == "end-down" ? "CableOrganizer.Pose.EndDownShort" : "CableOrganizer.Pose.BaseDownShort"], shown.ResultVersion, state);
        }
        // Header chips are rebuilt from scratch on each refresh. The body chip shows the output
        // revision, "v1" when there is no result.
        _clipHeader.Members.Clear();
        var rev = shown?.Outputs[0].Revision ?? 1;
        _clipHeader.Members.Add(new(CadTexts.Format("CableOrganizer.Panel.BodyChip", CableOrganizerRoleName("body")), "v" + rev.ToString(CultureInfo.InvariantCulture), "Design.CableOrganizer.Member.body", null, true));
        // The slot is clamped to 1..8 for reading the route, while the chip label shows _clipSlot
        // unclamped.
        _clipHeader.Members.Add(new(CadTexts.Format("CableOrganizer.Panel.RouteChip", "C" + _clipSlot.ToString(CultureInfo.InvariantCulture)), CableOrganizerRoutes.Read(values, Math.Clamp(_clipSlot, 1, 8)).Id, "Design.CableOrganizer.Member.route", null, false));
        // NotifyMembers follows the Clear/Add calls so the view picks up the rebuilt list before
        // the header is assigned.
        _clipHeader.NotifyMembers();
        vm.HeaderContent = _clipHeader;
        // Issues and summary use the live evaluation, while the route and mount blocks use the
        // display model chosen above.
        RefreshCableOrganizerIssues(vm, values, current, edit);
        RefreshCableOrganizerRoutesBlock(vm, values, model);
        RefreshCableOrganizerCableBlocks(vm, values, current, model);
        RefreshCableOrganizerLayoutBlocks(vm, values, current, model);
        RefreshCableOrganizerMountBlocks(vm, values, model);
        RefreshCableOrganizerSummary(vm, values, current, shown);
        RefreshCableOrganizerObservation();
    }

    private void RefreshCableOrganizerIssues(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, CableOrganizerModel model, TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // Turns an action string into an id fragment by replacing ':', '=' and ';' with dots, e.g.
        // "set:n=4" becomes "set.n.4".
        static string Id(string action) => action.Replace(':', '.').Replace('=', '.').Replace(';', '.');
        var notices = new List<DeskPlateNotice>();
        var actions = new List<DeskPlateAction>();
        // The count notice shows the entered text, the maximum 8 and the current route count;
        // restore is offered with a null argument.
        if (CableOrganizerCountPending && !string.IsNullOrEmpty(CableOrganizerCountText))
        {
            var count = CableOrganizerRoutes.Count(values);
            notices.Add(new(PpNoticeKind.Danger, CadTexts.Format("CableOrganizer.Panel.CountIssue", CableOrganizerCountText ?? "", 8, count), "Design.CableOrganizer.Issue.Count"));
            actions.Add(new(CadTexts["PenHolder.Panel.Locate"], new RelayCommand(() => CableOrganizerLocate("n")), "Design.CableOrganizer.Issue.Count.Locate", "ghost", ""));
            actions.Add(new(CadTexts.Format("CableOrganizer.Gate.RestoreCountShort", count), new RelayCommand(() => RestoreCableOrganizerCount(null)), "Design.CableOrganizer.Gate.RestoreCount", "soft", ""));
        }
        // At most four resolver issues become notices.
        foreach (var issue in model.Issues.Take(4))
        {
            notices.Add(new(PpNoticeKind.Danger, CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(vm, issue.ParameterId), TemplateIssueText(vm, issue.Code, issue.Message)), "Design.CableOrganizer.Issue." + issue.Code));
        }
        // The stored geometry failure is shown only when the parameters themselves are valid but
        // the edit is still Invalid, and no count change is pending.
        if (model.IsValid && edit.State == TemplateEditState.Invalid && _clipFailure is { } clipFail && !CableOrganizerCountPending)
        {
            notices.Add(new(PpNoticeKind.Danger, CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(vm, clipFail.Parameter), clipFail.Detail()), "Design.CableOrganizer.Issue.Geometry"));
            foreach (var a in clipFail.Actions)
            {
                Add(CableOrganizerActionLabel(a), a, "Design.CableOrganizer.Fix.Geometry." + Id(a));
            }
        }
        // Local helper for soft correction buttons that run CorrectCableOrganizer with the raw
        // action string.
        void Add(string label, string action, string id) =>
            actions.Add(new(label, new RelayCommand(() => CorrectCableOrganizer(action)), id, "soft", ""));
        foreach (var fix in CableOrganizerParameterResolver.Fixes(values, model))
        {
            // A fix that cannot resolve everything gets a suffix with its remaining count.
            Add(CableOrganizerFixLabel(fix) + (fix.RemainingCount > 0 ? CadTexts.Format("PenHolder.Panel.FixIncomplete", fix.RemainingCount) : ""), fix.Action, "Design.CableOrganizer.Fix." + fix.IssueCode + "." + Id(fix.Action));
        }
        // Only the first route-related issue gets a locate button.
        foreach (var rule in model.Issues.Where(i => i.ParameterId.StartsWith("route.", StringComparison.Ordinal)).Take(1))
        {
            actions.Add(new(CadTexts["PenHolder.Panel.Locate"], new RelayCommand(() => CableOrganizerLocate(rule.ParameterId)), "Design.CableOrganizer.Issue.LocateRule", "ghost", ""));
        }
        // Dormant-field notes are merged into one warning with distinct field labels.
        var residual = model.Notes.Where(n => n.Code == "N-CLIP-DORMANT-FIELD").ToArray();
        if (residual.Length > 0)
        {
            notices.Add(new(PpNoticeKind.Warning, CadTexts.Format("CableOrganizer.Panel.DormantInputs", string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], residual.Select(n => CableOrganizerFieldLabel(n.Field)).Distinct())), "Design.CableOrganizer.Issue.Dormant"));
        }
        // With no notices the block is cleared, and any fix actions gathered are dropped with it.
        if (notices.Count == 0)
        {
            vm.SetBlock("issues", null);
            return;
        }
        var block = ClipBlock("issues");
        // The caption depends on whether any soft (correcting) action exists; locate actions use
        // the ghost tone and do not count.
        block.Caption = CadTexts[actions.Any(a => a.Tone == "soft") ? "PenHolder.Panel.FixCaption" : "PenHolder.Panel.FixNone"];
        block.Notices = notices;
        block.Actions = actions;
        vm.SetBlock("issues", block);
    }

    /// <summary>
    /// Fix codes listed in CableOrganizerFixCodes use their own localized template with the fix's
    /// args. Other codes fall back to a label derived from the action string.
    /// </summary>
    private string CableOrganizerFixLabel(CableOrganizerFix fix)
    {
        if (!CableOrganizerFixCodes.Contains(fix.Code))
        {
            return CableOrganizerActionLabel(fix.Action);
        }
        // One literal argument value is swapped for the localized allRoutes text; other args pass
        // through unchanged.
        var args = fix.Args.Select(a => a == "全部路线" ? CadTexts["CableOrganizer.Arg.allRoutes"] : a).ToArray();
        return CadTexts.Format("CableOrganizer.Fix." + fix.Code, args);
    }

    /// <summary>
    /// Drops everything up to the first ':' and splits the rest on ';', skipping empty entries.
    /// Each pair is split at its first '='. For "set:h=12.5;pad.on=true" this yields a label for h
    /// with 12.5 and one for pad.on with the On text, joined by the list separator.
    /// </summary>
    private string CableOrganizerActionLabel(string action)
    {
        var separator = CadTexts["Template.Host.ListSeparator"];
        var raw = action.Contains(':', StringComparison.Ordinal) ? action[(action.IndexOf(':') + 1)..] : action;
        return string.Join(separator, raw.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(pair =>
        {
            var item = pair.Split('=', 2);
            var key = item[0];
            var value = item.Length > 1 ? item[1] : "";
            // Numbers parse with the invariant culture so "12.5" reads the same under any UI
            // culture. A pair with no value gets "", which falls through to
            // CableOrganizerChoiceName.
            var text = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                ? ClipNumber(number, 3)
                : value is "true" or "false" ? CadTexts[value == "true" ? "DeviceStand.Panel.On" : "DeviceStand.Panel.Off"] : CableOrganizerChoiceName(key, value);
            return CadTexts.Format("PenHolder.Panel.FixSet", CableOrganizerFieldLabel(key), text);
        }));
    }
}
