/*
 * Builds the display text for the lidded-box settings panel: the card detail line, the summary
 * lines, the header with its member chips, and the issues block with its correction buttons.
 * RefreshLiddedBoxPanel is the entry point. It exits unless _lidPanel is the active
 * TemplateSettings and an edit session exists, then evaluates the model from the current inputs
 * and picks the result to display. It then rebuilds the shared _lidHeader and hands the same
 * values, model and result to the issues refresh and each block refresh in turn. Correction
 * buttons call CorrectLiddedBox with an action string, and LiddedBoxFixLabel turns that string
 * into readable text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Templates;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Returns a block with no lines and exactly one notice. The id serves as the block key and
    /// also completes the notice's automation id.
    /// </summary>
    private DeskPlateBlockViewModel LidNote(string id, Brinelor.Desktop.App.Controls.PpNoticeKind kind, string message)
    {
        var block = LidBlock(id);
        block.Lines = Array.Empty<DeskPlateLine>();
        block.Notices = new[] { new DeskPlateNotice(kind, message, "Design.LiddedBox.Note." + id) };
        return block;
    }

    /// <summary>
    /// Rounds to two decimals before formatting, so 12.3456 is passed to F as 12.35.
    /// </summary>
    private static string LidMm(double value) => LiddedBoxParameterResolver.F(Math.Round(value, 2));
    /// <summary>
    /// Adds no unit, so callers append " mm" or let the format text supply it. LidT3 appends the
    /// unit itself.
    /// </summary>
    private static string LidT2(double x, double y) => LidMm(x) + " × " + LidMm(y);
    private static string LidT3(double x, double y, double z) => $"{LidMm(x)} × {LidMm(y)} × {LidMm(z)} mm";

    /// <summary>
    /// Joins the outputs into "Role vN" pairs separated by " / ", using v1 when an output has no
    /// revision. The raw lid value is passed alongside its display name.
    /// </summary>
    internal static string LiddedBoxDetail(CadPartSetTemplateInstance instance)
    {
        var current = instance.Parameters;
        var lid = LiddedBoxParameterResolver.E(current, "lid");
        var shape = LiddedBoxParameterResolver.E(current, "shape");
        var outputs = string.Join(" / ", instance.Outputs.Select(o => $"{LiddedBoxRoleName(o.Role)} v{o.Revision ?? 1}"));
        return UiTexts.Format("LiddedBox.Card.Detail", lid, LiddedBoxChoiceName("lid", lid),
            LiddedBoxChoiceName("shape", shape), outputs, instance.ResultVersion);
    }

    /// <summary>
    /// A circle shows only its width. A heart shows width × depth plus the formatted HK value.
    /// Every other shape shows width × depth in mm.
    /// </summary>
    private static string LidOutlineText(LiddedBoxModel model, IReadOnlyDictionary<string, TemplateParameterValue> values)
        => model.Shape switch
        {
            "circle" => UiTexts.Format("LiddedBox.Panel.OutlineCircle", LidMm(model.W)),
            "heart" => UiTexts.Format("LiddedBox.Panel.OutlineHeart", LidT2(model.W, model.D),
                LiddedBoxParameterResolver.F(LiddedBoxParameterResolver.N(values, "HK"))),
            _ => LidT2(model.W, model.D) + " mm",
        };

    /// <summary>
    /// A null pose shows a dash, and any unrecognised pose id falls back to the open-up text. The
    /// needs-support suffix is never added to the open-down pose, even when NeedsSupport is set.
    /// </summary>
    private string LidPoseText(LiddedBoxPose? pose) => pose is null ? "—"
        : CadTexts[pose.Id switch { "top-down" => "Design.Output.Pose.TopDown", "open-down" => "Design.Output.Pose.OpenDown", "flat" => "Design.Output.Pose.FlatLid", _ => "Design.Output.Pose.OpenUp" }]
        + (pose.NeedsSupport && pose.Id != "open-down" ? CadTexts["LiddedBox.Panel.NeedsSupport"] : "");

    /// <summary>
    /// Reads every value from the displayed result, and the model is re-evaluated from that
    /// result's parameters rather than from the current drafts. Missing measurement keys read as 0.
    /// The default-fit line therefore passes when all nine extents are at most 90, and also when
    /// any of them is absent.
    /// </summary>
    internal IReadOnlyList<DeskPlateLine> LiddedBoxSummaryLines(CadPartSetTemplateInstance shown)
    {
        var m = shown.Measurements; var model = LiddedBoxParameterResolver.Evaluate(shown.Parameters);
        double M(string key) => m.GetValueOrDefault(key);
        var body = shown.Outputs.FirstOrDefault(o => o.Role == "body");
        var lidPiece = shown.Outputs.FirstOrDefault(o => o.Role == "lid");
        return
        [
            new(CadTexts["LiddedBox.Panel.Body"], CadTexts.Format("LiddedBox.Panel.BodyValue", LidOutlineText(model, shown.Parameters), LidMm(model.H)), "Design.LiddedBox.Summary.Body"),
            new(CadTexts["LiddedBox.Panel.Closed"], CadTexts.Format("LiddedBox.Panel.ClosedValue", LidT3(M("env.x"), M("env.y"), M("env.z")), shown.ResultVersion), "Design.LiddedBox.Summary.Closed"),
            new(CadTexts["LiddedBox.Panel.BodyPiece"], CadTexts.Format("LiddedBox.Panel.PieceValue", LidT3(M("body.x"), M("body.y"), M("body.z")), body?.Revision ?? 1, LidPoseText(model.BodyPose)), "Design.LiddedBox.Summary.BodyPiece"),
            new(CadTexts["LiddedBox.Panel.LidPiece"], CadTexts.Format("LiddedBox.Panel.PieceValue", LidT3(M("lid.x"), M("lid.y"), M("lid.z")), lidPiece?.Revision ?? 1, LidPoseText(model.LidPose)), "Design.LiddedBox.Summary.LidPiece"),
            new(CadTexts["LiddedBox.Panel.Net"], CadTexts.Format("LiddedBox.Panel.NetValue", LidT2(model.Cavity.Width, model.Cavity.Depth), LidMm(model.NetConservative)), "Design.LiddedBox.Summary.Net"),
            new(CadTexts["PenHolder.Panel.Judge.Model"], CadTexts["LiddedBox.Panel.Judge.ModelYes"], "Design.LiddedBox.Summary.Model"),
            new(CadTexts["PenHolder.Panel.Judge.Default"], new[] { "env.x", "env.y", "env.z", "body.x", "body.y", "body.z", "lid.x", "lid.y", "lid.z" }.All(key => M(key) <= 90d) ? CadTexts.Format("PenHolder.Panel.Judge.DefaultYes", LiddedBoxParameterResolver.F(90d)) : CadTexts.Format("PenHolder.Panel.Judge.DefaultOver", LiddedBoxParameterResolver.F(90d)), "Design.LiddedBox.Summary.Default"),
            new(CadTexts["PenHolder.Panel.Judge.Device"], LidDeviceText(model, m), "Design.LiddedBox.Summary.Device"),
            new(CadTexts["DeskPlate.Summary.Count"], CadTexts["LiddedBox.Summary.CountValue"], "Design.LiddedBox.Summary.Count"),
        ];
    }

    /// <summary>
    /// The footprints insert the raw measurement doubles using current-culture formatting. They do
    /// not go through LidMm's two-decimal rounding, unlike the build-volume figures passed through
    /// F.
    /// </summary>
    private string LidDeviceText(LiddedBoxModel model, IReadOnlyDictionary<string, double> m)
    {
        var volume = _previewBuildVolume;
        var printer = PreviewPrinterDisplayName;
        string Footprint(string prefix, string role) => LiddedBoxRoleName(role) + " " + $"{m.GetValueOrDefault(prefix + ".x")} × {m.GetValueOrDefault(prefix + ".y")}";
        return CadTexts.Format("LiddedBox.Panel.Judge.DeviceValue", printer, LiddedBoxParameterResolver.F(volume.Width), LiddedBoxParameterResolver.F(volume.Depth), LiddedBoxParameterResolver.F(volume.Height),
            Footprint("body", "body") + CadTexts["Template.Host.ListSeparator"] + Footprint("lid", "lid"));
    }

    private void RefreshLiddedBoxPanel()
    {
        // Leaves the panel untouched when another settings view is active, so a refresh for a
        // hidden lidded-box panel does no work.
        var vm = _lidPanel; if (vm is null || vm != TemplateSettings || _lidEdit is null) return;
        // The model is built from the live inputs and drives the suite line, the issues and the
        // blocks. The header sizes below instead come from the displayed result's own parameters.
        var values = LiddedBoxValues(); var model = LiddedBoxParameterResolver.Evaluate(values);
        // Prefers the latest build result and falls back to the committed one. The result can be
        // null, which selects the no-result header.
        var shown = _lidResult ?? _lidEdit.Committed;
        // A blocked build outranks every edit state. A draft with field errors reads as
        // uncommitted, and a clean draft reads as pending. States without their own arm report
        // valid or failed depending on whether the current result is usable.
        string StateName() => _lidBlocked is not null ? CadTexts["DeskPlate.State.Blocked"] : (_lidEdit.State switch
        {
            TemplateEditState.Building => CadTexts["DeskPlate.State.Building"],
            TemplateEditState.Invalid => CadTexts["Template.Host.State.Invalid"],
            TemplateEditState.Draft => _lidEdit.DraftErrors.Count > 0 ? CadTexts["DeskPlate.State.Uncommitted"] : CadTexts["DeskPlate.State.Pending"],
            TemplateEditState.Stale => CadTexts["DeskPlate.State.Pending"],
            _ => _lidEdit.CanUseCurrentResult ? CadTexts["DeskPlate.State.Valid"] : CadTexts["DeskPlate.State.Failed"],
        });
        var state = StateName();
        _lidHeader.Phase = CadTexts[_lidEdit.IsApplied ? "Template.Host.Phase.Editing" : "Template.Host.Phase.Preview"];
        _lidHeader.SuiteLine = CadTexts.Format("LiddedBox.Panel.SuiteLine", _lidName, LiddedBoxChoiceName("usage", model.Usage), LiddedBoxChoiceName("shape", model.Shape), LiddedBoxChoiceName("lid", model.Lid));
        if (shown is null)
        {
            _lidHeader.SummaryLine = CadTexts.Format("DeskPlate.Header.NoResult", state);
        }
        else
        {
            // The header names the FOCUSED block's 寸法.
            var m = shown.Measurements; var lidModel = LiddedBoxParameterResolver.Evaluate(shown.Parameters);
            var env = LidT3(m.GetValueOrDefault("env.x"), m.GetValueOrDefault("env.y"), m.GetValueOrDefault("env.z"));
            // Any focus role other than "lid" gets the body header, which adds the cavity size and
            // the conservative net height.
            _lidHeader.SummaryLine = _lidFocusRole == "lid"
                ? CadTexts.Format("LiddedBox.Panel.HeaderLid", LiddedBoxChoiceName("lid", lidModel.Lid),
                    LidT3(m.GetValueOrDefault("lid.x"), m.GetValueOrDefault("lid.y"), m.GetValueOrDefault("lid.z")), env, shown.ResultVersion, state)
                : CadTexts.Format("LiddedBox.Panel.HeaderBody",
                    LidT3(m.GetValueOrDefault("body.x"), m.GetValueOrDefault("body.y"), m.GetValueOrDefault("body.z")),
                    env, LidT2(lidModel.Cavity.Width, lidModel.Cavity.Depth), LidMm(lidModel.NetConservative), shown.ResultVersion, state);
        }
        // Members are rebuilt from scratch on each refresh, with one chip per defined role and v1
        // shown when the result lacks that output. Each chip's command captures its own loop role,
        // so clicking it selects that member.
        _lidHeader.Members.Clear();
        foreach (var role in LiddedBoxTemplateDefinition.Roles)
        {
            var output = shown?.Outputs.FirstOrDefault(o => o.Role == role);
            var current = role == _lidFocusRole;
            _lidHeader.Members.Add(new DeskPlateChip(LiddedBoxRoleName(role), "v" + (output?.Revision ?? 1).ToString(CultureInfo.InvariantCulture), "Design.LiddedBox.Member." + role,
                new RelayCommand(() => SelectLiddedBoxMember(role)), current));
        }
        // Adds the region chip only while a region is remembered and partitions are switched on.
        // Clicking it switches the panel to the tab whose id is "box".
        if (_lidRegion is string region && LiddedBoxParameterResolver.PartitionOn(values))
            _lidHeader.Members.Add(new DeskPlateChip(CadTexts.Format("LiddedBox.Panel.RegionChip", region), "", "Design.LiddedBox.Member.region",
                new RelayCommand(() => { if (_lidPanel is { } p) p.SelectedTab = p.Tabs.First(t => t.Id == "box"); }), false));
        // Raised once after all edits so the view re-reads the member list. The header is then
        // assigned to the panel.
        _lidHeader.NotifyMembers();
        vm.HeaderContent = _lidHeader;
        // Issues are refreshed first, then the box, lid and look blocks, and finally the
        // observation, all from the same values, model and result.
        RefreshLiddedBoxIssues(vm, values, model, _lidEdit);
        RefreshLiddedBoxBoxBlocks(vm, values, model, shown);
        RefreshLiddedBoxLidBlocks(vm, values, model, shown);
        RefreshLiddedBoxLookBlocks(vm, values, model, shown);
        RefreshLiddedBoxObservation();
    }

    private void RefreshLiddedBoxIssues(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, LiddedBoxModel model, TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // Turns an action string into an automation-id fragment, so "set:a=1;b=2" becomes
        // "set.a.1.b.2".
        static string Id(string action) => action.Replace(':', '.').Replace('=', '.').Replace(';', '.');
        var notices = new List<DeskPlateNotice>();
        var actions = new List<DeskPlateAction>();
        // Every correction button gets the "soft" tone. The caption below relies on that tone to
        // tell corrections apart from the ghost-toned Locate buttons.
        void Add(string label, string action, string blockId)
        {
            actions.Add(new DeskPlateAction(label, new RelayCommand(() => CorrectLiddedBox(action)), blockId, "soft", ""));
        }
        // Fields whose draft text was rejected are probed one by one, so a cell-lock problem can
        // be reported before the value is committed.
        foreach (var draft in edit.DraftErrors.Keys)
        {
            var text = vm.Fields.GetValueOrDefault(draft)?.RawDraftText; if (text is null) continue;
            double number;
            // Tries the current culture first and the invariant culture second. Under a
            // comma-decimal culture, "12.5" fails the first parse and succeeds as 12.5 on the
            // second. Text that neither culture accepts is skipped.
            if (!(double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out number)
                  || double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out number))) continue;
            // Copies the committed values, overrides only the draft field with the parsed number,
            // and evaluates that copy. Only the two cell-lock codes reported for this same field
            // are surfaced from the probe.
            var probe = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            probe[draft] = new TemplateNumberValue(number);
            var probeModel = LiddedBoxParameterResolver.Evaluate(probe);
            var issue = probeModel.Issues.FirstOrDefault(i => i.ParameterId == draft && i.Code is var c
                && (c == "C-LID-CELL-LOCK-SMALL" || c == "C-LID-CELL-LOCK-ALL"));
            if (issue is null) continue;
            notices.Add(new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Danger,
                CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(vm, draft), TemplateIssueText(vm, issue.Code, issue.Message)),
                "Design.LiddedBox.Issue.Draft." + issue.Code));
            // Offers only the fixes for the probed issue, computed against the probe values and
            // model rather than the committed ones.
            foreach (var fix in LiddedBoxParameterResolver.Fixes(probe, probeModel).Where(f => f.IssueCode == issue.Code))
                Add(LiddedBoxFixText(vm, fix), fix.Action, "Design.LiddedBox.Fix." + fix.IssueCode + "." + Id(fix.Action));
        }
        // At most four model issues become notices, while the fix loop below offers buttons for
        // every fix the resolver returns.
        foreach (var issue in model.Issues.Take(4))
            notices.Add(new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Danger,
                CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(vm, issue.ParameterId), TemplateIssueText(vm, issue.Code, issue.Message)),
                "Design.LiddedBox.Issue." + issue.Code));
        // Reports a geometry failure only when the parameter rules pass but the session is still
        // Invalid. The recorded failure supplies the field, a message delegate that is called
        // here, and a list of correction actions.
        if (model.IsValid && edit.State == TemplateEditState.Invalid && _lidFailure is (var failed, var message, var geometryFixes))
        {
            notices.Add(new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Danger,
                CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(vm, failed), message()), "Design.LiddedBox.Issue.Geometry"));
            foreach (var action in geometryFixes)
                Add(LiddedBoxFixLabel(action), action, "Design.LiddedBox.Fix.Geometry." + Id(action));
            // Adds a Locate button only when a failing field is known and LiddedBoxInContext
            // returns false for it.
            if (failed is not null && !LiddedBoxInContext(failed)) actions.Add(new DeskPlateAction(CadTexts["PenHolder.Panel.Locate"],
                new RelayCommand(() => LiddedBoxLocate(failed)), "Design.LiddedBox.Issue.Locate", "ghost", ""));
        }
        foreach (var fix in LiddedBoxParameterResolver.Fixes(values, model))
            Add(LiddedBoxFixText(vm, fix), fix.Action, "Design.LiddedBox.Fix." + fix.IssueCode + "." + Id(fix.Action));
        // Take(1) gives a single Locate button even when the grip rule fires more than once.
        // The grip rule whose room is too small: 019's C-LID-NOTCH-HIGH (the lid-removal notch too low).
        foreach (var issue in model.Issues.Where(i => i.Code == "C-LID-NOTCH-HIGH").Take(1))
            actions.Add(new DeskPlateAction(CadTexts["PenHolder.Panel.Locate"], new RelayCommand(
                () => LiddedBoxLocate(issue.ParameterId)), "Design.LiddedBox.Issue.LocateRule", "ghost", ""));
        // All dormant-field notes merge into one warning that lists their field places, joined by
        // the list separator.
        var dormant = model.Notes.Where(n => n.Code == "N-LID-DORMANT-FIELD").ToArray();
        if (dormant.Length > 0)
            notices.Add(new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Warning,
                CadTexts.Format("LiddedBox.Panel.DormantInputs", string.Join(CadTexts["Template.Host.ListSeparator"], dormant.Select(n => TemplateFieldPlace(vm, n.Field)))), "Design.LiddedBox.Issue.Dormant"));
        // With no notices the block is removed, even if actions were collected.
        if (notices.Count == 0) { vm.SetBlock("issues", null); return; }
        var block = LidBlock("issues");
        // Uses the fix caption only when at least one correction exists, since Locate buttons
        // alone do not count.
        block.Caption = CadTexts[actions.Any(a => a.Tone == "soft") ? "PenHolder.Panel.FixCaption" : "PenHolder.Panel.FixNone"];
        block.Notices = notices;
        block.Actions = actions;
        vm.SetBlock("issues", block);
    }

    /// <summary>
    /// Looks up the issue-specific fix text, falling back to the resolver's label. A positive
    /// RemainingCount adds the incomplete-fix suffix.
    /// </summary>
    private string LiddedBoxFixText(TemplateSettingsViewModel vm, LiddedBoxFix fix)
        => TemplateIssueText(vm, "Fix." + fix.IssueCode, fix.Label) + (fix.RemainingCount > 0 ? CadTexts.Format("PenHolder.Panel.FixIncomplete", fix.RemainingCount) : "");

    /// <summary>
    /// Describes each assignment in an action for a button label. Text up to the first ':' is
    /// dropped, empty ';' segments are ignored, and the pieces are joined by the list separator.
    /// For example, "x:lid.hm=auto;border.on=false" yields the auto-height text and the border-off
    /// text.
    /// </summary>
    private string LiddedBoxFixLabel(string action) => action switch
    {
        FontCoverCorrection => CadTexts["Template.Font.UseCoveringFont"],
        _ => string.Join(CadTexts["Template.Host.ListSeparator"], (action.Contains(':', StringComparison.Ordinal) ? action[(action.IndexOf(':') + 1)..] : action)
            .Split(';', StringSplitOptions.RemoveEmptyEntries).Select(pair =>
            {
                // Splits on the first '=' only, so a value may itself contain '='. A pair without
                // '=' gets an empty value.
                var kv = pair.Split('=', 2);
                var key = kv[0];
                var value = kv.Length > 1 ? kv[1] : "";
                if (value is "auto" && key.EndsWith(".hm", StringComparison.Ordinal)) return CadTexts["PenHolder.Panel.FixAutoHeight"];
                if (value is "auto" && key.EndsWith(".wrap", StringComparison.Ordinal)) return CadTexts["LiddedBox.Panel.FixAutoWrap"];
                if (value is "false" && key == "border.on") return CadTexts["LiddedBox.Panel.FixBorderOff"];
                if (value is "none" && key.EndsWith(".kind", StringComparison.Ordinal)) return CadTexts["LiddedBox.Panel.FixDecorationOff"];
                // Applies only to keys starting with "txt." and ending with ".on". The target name
                // comes from LiddedTargetOf.
                if (value is "false" && key.EndsWith(".on", StringComparison.Ordinal) && key.StartsWith("txt.", StringComparison.Ordinal))
                    return CadTexts.Format("LiddedBox.Panel.FixTextOff", UiTexts[$"LiddedBox.Target.{LiddedTargetOf(key)}"]);
                // Any other assignment reads as "set field to value". It uses the panel field's
                // label when the field is present and the resolver's label otherwise.
                return CadTexts.Format("PenHolder.Panel.FixSet", _lidPanel?.Fields.TryGetValue(key, out var f) == true ? f.Label : TorviNia.Core.Templates.LiddedBoxParameterResolver.Label(key), value);
            })),
    };
}
