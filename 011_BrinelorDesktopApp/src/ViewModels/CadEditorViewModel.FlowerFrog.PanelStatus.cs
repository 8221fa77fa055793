/*
 * Builds the flower-frog template's editor panel inside the shared editor view model.
 * RefreshFlowerFrogPanel is the entry point. It picks a model to show, either the live evaluation
 * or the cached model of the shown result, and derives a state label. It then fills the header and
 * member chips and calls the block refreshers in a fixed order. Models come from FfgEvaluator's
 * cached lookups, keyed by the instance parameters and the current preview printer volume. The
 * panel reads shared fields such as _ffgPanel, _ffgEdit, _ffgResult, _ffgBlocked, _ffgAwait and
 * _ffgRegion.
 */
using System.Globalization;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.FlowerFrog;
using FfgStyle = TorviNia.Core.Templates.FlowerFrogTemplateDefinition;
using FfgRoot = TorviNia.Geometry.Templates.FlowerFrog.FlowerFrogModel;
using FfgIssue = TorviNia.Geometry.Templates.FlowerFrog.FlowerFrogIssue;
using FfgFix = TorviNia.Geometry.Templates.FlowerFrog.FlowerFrogFix;
using FfgEvaluator = TorviNia.Geometry.Templates.FlowerFrog.FlowerFrogEvaluator;
using FfgParameterResolver = TorviNia.Core.Templates.FlowerFrogParameterResolver;
using FfgEvidence = TorviNia.Core.Templates.FlowerFrogEvidence;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>Természetes alaktag templatejének szerkesztői panele (TRM-FFG-01..…).</summary>
public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// When set, this takes priority over edit.Committed as the instance shown in the header and
    /// blocks.
    /// </summary>
    private CadPartSetTemplateInstance? _ffgResult;
    /// <summary>
    /// Any non-null value forces the Blocked state label, ahead of evaluating, awaiting migration
    /// and every edit state.
    /// </summary>
    private string? _ffgBlocked;

    (string PlaceId, Func<string> Cause, IReadOnlyList<string> Locate)? _ffgFailure;
    /// <summary>A csúcs-szegmens kézilag kijelölt régiója (FFG-9); null: az aktív régió a csúcs.</summary>
    private string? _ffgRegion;

    /// <summary>
    /// Card detail combines the style name, the number of outputs and the result version.
    /// </summary>
    internal static string FlowerFrogDetail(CadPartSetTemplateInstance instance)
        => UiTexts.Format("FlowerFrog.Card.Detail", FlowerFrogStyleName(FlowerFrogStyleOf(instance)), instance.Outputs.Count, instance.ResultVersion);

    /// <summary>
    /// The role argument is not used: every output gets the same pose key. It falls back to "top"
    /// when "o.pose" is missing, is not an enum value, or is not listed in FfgStyle.Poses.
    /// </summary>
    internal static string FlowerFrogOutputPoseKey(CadPartSetTemplateInstance instance, string role)
        => "FlowerFrog.Pose." + (instance.Parameters.TryGetValue("o.pose", out var p) && p is TemplateEnumValue pose && FfgStyle.Poses.Contains(pose.Value) ? pose.Value : "top");

    /// <summary>
    /// Composes the pose label, the rotation rounded through R(rot, 2), and the print position
    /// triple read from the measurements "&lt;role&gt;.print.x/y/z".
    /// </summary>
    private string FlowerFrogPoseText(CadPartSetTemplateInstance instance, CadPartSetTemplateOutput output)
    {
        var rules = instance.Measurements;
        // A missing or non-numeric "o.rot" reads as a rotation of 0.
        var rot = instance.Parameters.TryGetValue("o.rot", out var r) && r is TemplateNumberValue n ? n.Value : 0;
        return CadTexts.Format("FlowerFrog.Pose.Value", CadTexts[FlowerFrogOutputPoseKey(instance, output.Role)], FfgParameterResolver.R(rot, 2), FgT3([
            rules.GetValueOrDefault(output.Role + ".print.x"),
            rules.GetValueOrDefault(output.Role + ".print.y"),
            rules.GetValueOrDefault(output.Role + ".print.z")]));
    }

    /// <summary>
    /// A null printer name becomes an empty string, so the device can always be built. Its width,
    /// depth and height come from the preview build volume, so switching printers changes what the
    /// evaluator returns.
    /// </summary>
    private TorviNia.Geometry.Templates.FlowerFrog.FlowerFrogDevice FlowerFrogCurrentDevice()
        => new(PreviewPrinterDisplayName ?? "", _previewBuildVolume.Width, _previewBuildVolume.Depth, _previewBuildVolume.Height);
    /// <summary>
    /// Returns only an already-cached model, so it can be null. The method below evaluates on a
    /// cache miss.
    /// </summary>
    private FfgRoot? FlowerFrogSavedModel(CadPartSetTemplateInstance instance)
        => FfgEvaluator.TryCached(instance.Parameters, FlowerFrogCurrentDevice());
    private FfgRoot FlowerFrogSavedModelOrEvaluate(CadPartSetTemplateInstance instance)
        => FfgEvaluator.EvaluateCached(instance.Parameters, FlowerFrogCurrentDevice());

    /// <summary>
    /// Yields nothing when the model or its status is null. Otherwise it emits one line per status
    /// key, in FlowerFrogStatus.Keys order, for the keys the status actually has.
    /// </summary>
    private System.Collections.Generic.IEnumerable<DeskPlateLine> FlowerFrogStatusLines(
        FfgRoot? model, IReadOnlyDictionary<string, FfgEvidence>? states, string prefix)
    {
        var status = model?.Status;
        if (status is null) yield break;
        foreach (var key in FlowerFrogStatus.Keys.Where(status.Has))
        {
            var detail = FlowerFrogStatusDetail(status, key);
            if (key == "real")
            {
                // A valós-térfogat érték mellett az ok (D-FFG-11): melyik bizonyíték érvényes, melyik régi,
                // melyik hiányzik — különben a 18,35 mm³ vs 3011,17 mm³ eltérésnél csak találgatás marad.
                var causes = FfgStyle.EvidenceKinds
                    .Select(k => states is not null && states.TryGetValue(k, out var e) && e is not null
                        ? e : model!.Records.GetValueOrDefault(k))
                    .Where(r => r is not null && r.State != "na")
                    .Select(r => FlowerFrogEvidenceText(r!, true));
                // For each evidence kind, a non-null entry in states overrides the model's own
                // record. Missing records and records in state "na" are dropped before the cause
                // texts are joined.
                detail = CadTexts.Format("FlowerFrog.Status.RealValue", FlowerFrogStatusText(status, key),
                    string.Join(CadTexts["FlowerFrog.Arg.ClauseSeparator"], causes));
            }
            // Each line id is the prefix plus the key, so the summary and the panel can use
            // separate id namespaces.
            yield return new DeskPlateLine(UiTexts[FlowerFrogArgKey("layer." + key)], detail, prefix + "." + key);
        }
    }

    /// <summary>
    /// Uses only the cached model, so the status lines are left out when nothing is cached. Passing
    /// null states means the status lines rely solely on the model's own records.
    /// </summary>
    internal IReadOnlyList<DeskPlateLine> FlowerFrogSummaryLines(CadPartSetTemplateInstance shown)
    {
        var model = FlowerFrogSavedModel(shown);
        var rules = shown.Measurements;
        var style = FlowerFrogStyleOf(shown);
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["FlowerFrog.Summary.Printed"], CadTexts.Format("FlowerFrog.Summary.PrintedValue", FgT3([rules.GetValueOrDefault("env.x"), rules.GetValueOrDefault("env.y"), rules.GetValueOrDefault("env.z")]), shown.Outputs.Count, shown.ResultVersion), "Design.FlowerFrog.Summary.Printed"),
        };
        // An output without a revision is shown as revision 1.
        foreach (var output in shown.Outputs)
            lines.Add(new DeskPlateLine(FlowerFrogRoleName(output.Role, style), CadTexts.Format("FlowerFrog.Summary.MemberValue", output.Revision.GetValueOrDefault(1), FlowerFrogPoseText(shown, output)), "Design.FlowerFrog.Summary.Member." + output.Role));
        lines.Add(new DeskPlateLine(CadTexts["FlowerFrog.Identity.Label"], FlowerFrogIdentityText(FlowerFrogIdentityOf(shown)), "Design.FlowerFrog.Summary.Identity"));
        lines.AddRange(FlowerFrogStatusLines(model, null, "Design.FlowerFrog.Status"));
        return lines;
    }

    /// <summary>
    /// Any style other than the three listed, including an unknown one, maps to "F24-A".
    /// </summary>
    private static string FlowerFrogPresetOf(string style) => style switch { "RZ" => "F24-B", "SU" => "F24-C", "SZ" => "F24-D", _ => "F24-A" };

    private void RefreshFlowerFrogPanel()
    {
        // Refreshes only when the panel exists, is the settings panel currently shown, and an edit
        // session is open.
        if (_ffgPanel is not { } vm || vm != TemplateSettings || _ffgEdit is not { } edit) return;
        var values = FlowerFrogValues();
        var (live, evaluating) = FlowerFrogModelFor(values);
        var shown = _ffgResult ?? edit.Committed;
        var saved = shown is null ? null : FlowerFrogSavedModel(shown);
        var awaiting = edit.DraftErrors.Count > 0;
        // Prefers the live model when there are no draft errors, it is drawable, evaluation is
        // finished, and no issue has code C-FFG-RANGE. Otherwise it uses the saved model. With no
        // saved model, the live model is still used even with a range issue. If there are draft
        // errors or evaluation is still running, the source stays null.
        var source = !awaiting && live is { Drawable: true } && !evaluating && live.Issues.All(i => i.Code != "C-FFG-RANGE")
            ? live
            : (saved ?? (!awaiting && live is { Drawable: true } && !evaluating ? live : null));
        // With draft errors and no cached model for the shown result, the shown result is warmed
        // so a later refresh can fall back to it.
        if (awaiting && shown is not null && saved is null)
            WarmFlowerFrog(shown);
        var style = FfgParameterResolver.Style(values);
        // Precedence: blocked, then evaluating, then awaiting migration, then the edit state. For
        // example, a Draft with errors reads as Uncommitted, and without errors as Pending.
        var state = _ffgBlocked is not null ? "DeskPlate.State.Blocked"
            : evaluating ? "FlowerFrog.State.Evaluating"
            : _ffgAwait is not null ? "FlowerFrog.State.AwaitMigration"
            : edit.State switch
            {
                TemplateEditState.Building => "DeskPlate.State.Building",
                TemplateEditState.Invalid => "Template.Host.State.Invalid",
                TemplateEditState.Draft => edit.DraftErrors.Count > 0 ? "DeskPlate.State.Uncommitted" : "DeskPlate.State.Pending",
                TemplateEditState.Stale => "DeskPlate.State.Pending",
                _ => edit.CanUseCurrentResult ? "DeskPlate.State.Valid" : "DeskPlate.State.Failed",
            };
        var stateText = CadTexts[state];
        // An applied edit shows the Editing phase; otherwise Preview.
        _ffgHeader.Phase = CadTexts[edit.IsApplied ? "Template.Host.Phase.Editing" : "Template.Host.Phase.Preview"];
        _ffgHeader.SuiteLine = CadTexts.Format("FlowerFrog.Panel.SuiteLine", _ffgName, FlowerFrogPresetOf(style), FlowerFrogStyleName(style));
        _ffgHeader.SummaryLine = shown is null
            ? CadTexts.Format("DeskPlate.Header.NoResult", stateText)
            : CadTexts.Format("FlowerFrog.Panel.Header", FgT3([shown.Measurements.GetValueOrDefault("env.x"), shown.Measurements.GetValueOrDefault("env.y"), shown.Measurements.GetValueOrDefault("env.z")]), shown.ResultVersion, stateText);
        _ffgHeader.Members.Clear();
        // The body chip shows "v" plus the body revision, formatted with the invariant culture, or
        // a "new" label when there is no body output. It is selected exactly when no region is
        // picked.
        _ffgHeader.Members.Add(new DeskPlateChip(CadTexts["FlowerFrog.Panel.MemberChip"], shown?.Output("body") is { } body ? "v" + body.Revision.GetValueOrDefault(1).ToString(System.Globalization.CultureInfo.InvariantCulture) : CadTexts["FlowerFrog.Panel.MemberNew"], "Design.FlowerFrog.Member.body", new CommunityToolkit.Mvvm.Input.RelayCommand(() => FocusFlowerFrogRole("body")), _ffgRegion is null));
        // Each region chip's command captures its own loop variable, so clicking a chip selects
        // that chip's region. A chip is selected when its region equals _ffgRegion.
        foreach (var region in FlowerFrogRegions(values))
            _ffgHeader.Members.Add(new DeskPlateChip(CadTexts["FlowerFrog.Region." + region], "", "Design.FlowerFrog.Region." + region, new CommunityToolkit.Mvvm.Input.RelayCommand(() => SelectFlowerFrogRegion(region)), _ffgRegion == region));
        // Members was cleared and refilled in place, so the header is told explicitly that the
        // list changed.
        _ffgHeader.NotifyMembers();
        vm.HeaderContent = _ffgHeader;
        RefreshFlowerFrogIdentityBlock(vm);
        // The issue block goes first. The shape, mount and check blocks also receive the chosen
        // source, and the summary and observation refresh last.
        RefreshFlowerFrogIssues(vm, values, live, evaluating, edit);
        RefreshFlowerFrogShapeBlocks(vm, values, live, evaluating, source, shown);
        RefreshFlowerFrogMountBlocks(vm, values, live, evaluating, source, shown);
        RefreshFlowerFrogCheckBlocks(vm, values, live, evaluating, source, shown);
        RefreshFlowerFrogSummary(vm, values, live, evaluating, shown);
        RefreshFlowerFrogObservation();
    }

    /// <summary>
    /// Returns no notice while evaluation is pending or when there is nothing to show. When the
    /// current model is itself the source, a warning appears only if it is invalid or a migration
    /// is awaited.
    /// </summary>
    private DeskPlateNotice? FlowerFrogSourceNotice(FfgRoot? current, bool pending, FfgRoot? source, CadPartSetTemplateInstance? shown, string id)
    {
        if (pending || source is null) return null;
        if (ReferenceEquals(source, current))
            return current.IsValid && _ffgAwait is null
                ? null
                : new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Warning, CadTexts["FlowerFrog.Panel.ReadCurrentConflict"], "Design.FlowerFrog.Read." + id);
        // When an older shown result is displayed because the current model is invalid or the
        // draft has errors, the warning names that result's version.
        if (!ReferenceEquals(source, current) && shown is not null && (current is { IsValid: false } || _ffgEdit?.DraftErrors is { Count: > 0 }))
            return new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Warning, CadTexts.Format("FlowerFrog.Panel.ReadLastValid", shown.ResultVersion), "Design.FlowerFrog.Read." + id);
        return null;
    }

    private void RefreshFlowerFrogIssues(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, FfgRoot? model, bool pending, TorviNia.Core.Templates.TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // Replaces ':', '=' and ';' with '.' so a fix action can be embedded in a dotted
        // automation id.
        static string Id(string action) => action.Replace(':', '.').Replace('=', '.').Replace(';', '.');
        // While a model is still pending, the existing result blocks are held and nothing else is
        // rebuilt.
        if (pending && model is not null) { HoldTemplateResultBlocks(vm); return; }
        ReleaseTemplateResultBlocks(vm);
        var notices = new List<DeskPlateNotice>();
        var actions = new List<DeskPlateAction>();

        var errors = model?.Errors.ToList() ?? new List<FfgIssue>();
        if (model is not null && !pending)
        {
            // At most three errors get their own notice. An error without a field is placed at
            // "p.D", mapped through BaseOf.
            for (var i = 0; i < Math.Min(3, errors.Count); i++)
            {
                var e = errors[i];
                notices.Add(new(PpNoticeKind.Danger, CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(vm, FfgStyle.BaseOf(e.Field ?? "p.D")), FlowerFrogIssueText(e.Code, e.Message)), "Design.FlowerFrog.Issue." + e.Code));
            }
            // For example, five errors give three notices plus one saying 2 more.
            if (errors.Count > 3)
                notices.Add(new(PpNoticeKind.Danger, CadTexts.Format("FlowerFrog.Panel.MoreIssues", errors.Count - 3), "Design.FlowerFrog.Issue.More"));
            // Locate always targets the first error's field, with the same "p.D" fallback.
            if (errors.Count > 0)
                actions.Add(new(CadTexts["PenHolder.Panel.Locate"], new RelayCommand(() => FlowerFrogLocate(errors[0].Field ?? "p.D")), "Design.FlowerFrog.Issue.Locate", "ghost"));
            // At most four fixes become soft-toned actions. An informational notice appears while
            // the fix search is still running.
            var (fixes, searching) = FlowerFrogFixesFor(values, model);
            foreach (var fix in fixes.Take(4))
                actions.Add(new(FlowerFrogFixLabel(fix), new RelayCommand(() => CorrectFlowerFrog(fix.Action)), "Design.FlowerFrog.Fix." + fix.IssueCode + "." + Id(fix.Action), "soft"));
            if (searching)
                notices.Add(new(PpNoticeKind.Info, CadTexts["FlowerFrog.Panel.FixSearching"], "Design.FlowerFrog.Issue.FixSearching"));
        }
        else if (pending)
            notices.Add(new(PpNoticeKind.Info, CadTexts["FlowerFrog.Panel.Evaluating"], "Design.FlowerFrog.Issue.Evaluating"));
        // If the model is valid but the edit session is Invalid, the cause stored in _ffgFailure
        // is evaluated now and shown at its recorded place.
        if (model is not null && !pending && model.IsValid && edit.State == TemplateEditState.Invalid && _ffgFailure is { } failed)
            notices.Add(new(PpNoticeKind.Danger, CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(vm, failed.PlaceId), failed.Cause()), "Design.FlowerFrog.Issue.Geometry"));

        // F-FFG-08E: a figyelmeztetések és a tanácsok ugyanabban a sorrendben, egy szegélyben.
        var advice = model is not null && !pending
            ? model.Notes.Where(n => n.Level == "warn").Concat(model.Notes.Where(n => n.Level == "info" && n.Code != "N-FFG-DORMANT"))
                .DistinctBy(n => n.Code + "|" + n.Message)
                .Select(n => new DeskPlateNotice(n.Level == "warn" ? PpNoticeKind.Warning : PpNoticeKind.Info, FlowerFrogTipText(n, model), "Design.FlowerFrog.Tip." + n.Code)).ToArray()
            : [];
        // No advice removes the tips block entirely rather than leaving it empty.
        if (advice.Length == 0) { vm.SetBlock("tips", null); }
        else
        {
            var tips = FfgBlock("tips");
            tips.Notices = advice;
            tips.Actions = [];
            tips.Caption = "";
            vm.SetBlock("tips", tips);
        }
        // The dormant note is excluded from the tips and is raised in the issues block as a
        // warning instead.
        if (model?.Notes.FirstOrDefault(n => n.Code == "N-FFG-DORMANT") is { } dormant)
            notices.Add(new(PpNoticeKind.Warning, FlowerFrogIssueText(dormant.Code, dormant.Message), "Design.FlowerFrog.Issue.Dormant"));
        // With neither notices nor actions, the issues block is removed.
        if (notices.Count == 0 && actions.Count == 0) { vm.SetBlock("issues", null); return; }
        var block = FfgBlock("issues");
        var soft = actions.Any(a => a.Tone == "soft");
        // Soft actions come only from fixes, so the fix caption appears only when at least one fix
        // was offered. With errors but no fix, the "none" caption is used instead.
        block.Caption = errors.Count == 0 ? "" : soft ? CadTexts["FlowerFrog.Panel.FixCaption"] : CadTexts["PenHolder.Panel.FixNone"];
        block.Notices = notices;
        block.Actions = actions;
        vm.SetBlock("issues", block);
    }

    /// <summary>
    /// Notes whose code is "N-FFG-" plus an upper-cased evidence kind plus "-STALE" or
    /// "-INCOMPLETE" show that kind's evidence text, provided the model has a record for it. All
    /// other notes fall back to the generic issue text.
    /// </summary>
    private string FlowerFrogTipText(FfgIssue note, FfgRoot model)
    {
        foreach (var kind in FfgStyle.EvidenceKinds)
        {
            var code = kind.ToUpperInvariant();
            if ((note.Code == "N-FFG-" + code + "-STALE" || note.Code == "N-FFG-" + code + "-INCOMPLETE")
                && model.Records.TryGetValue(kind, out var record))
                return CadTexts.Format("FlowerFrog.Evidence.Tip", FlowerFrogEvidenceText(record, true));
        }
        return FlowerFrogIssueText(note.Code, note.Message);
    }

    private string FlowerFrogFixLabel(FfgFix fix)
    {
        // A trailing ".<digits>" is stripped from the fix code, so numbered variants of one code
        // share a text. Any new warnings are then listed, and the label ends with either the
        // remaining count or the verified text.
        var label = FlowerFrogIssueText(System.Text.RegularExpressions.Regex.Replace(fix.Code, @"\.\d+$", ""), fix.Label);
        if (fix.NewWarnings.Count > 0)
            label += CadTexts.Format("FlowerFrog.Fix.NewWarnings", string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], fix.NewWarnings.Select(c => CadTexts["FlowerFrog.Code." + c])));
        return label + (fix.RemainingCount > 0 ? CadTexts.Format("PenHolder.Panel.FixIncomplete", fix.RemainingCount) : CadTexts["FlowerFrog.Fix.Verified"]);
    }

    /// <summary>
    /// The block is cleared first, then given copies of the given lines and notices, so later
    /// changes to the source sequences do not affect it.
    /// </summary>
    private DeskPlateBlockViewModel FfgReadout(string id, IEnumerable<DeskPlateLine> lines, IEnumerable<DeskPlateNotice> notices)
    {
        var block = FfgBlock(id);
        FfgClear(block);
        block.Lines = [.. lines];
        block.Notices = [.. notices];
        return block;
    }
}
