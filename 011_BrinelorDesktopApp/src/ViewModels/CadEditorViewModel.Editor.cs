/*
 * Builds the cookie-cutter template's settings panel from the current parameter values, the latest
 * evaluation and the shown result. RefreshCookieCutterPanel is the entry point. It chooses which
 * model to read from, derives one state label, rebuilds the header chips and then refreshes each
 * block in a fixed order. The issues refresh turns evaluation errors, notes and suggested fixes
 * into notices and actions. Each fix is encoded as a "set:key=value;..." string and applied
 * through ApplyCookieCutterFixAsync. That method may first ask for confirmation and drops the fix
 * if the session, the panel or the values changed meanwhile.
 */
using System.Globalization;
using System.Numerics;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.CookieCutter;
using Brinelor.Desktop.App.ViewModels;
using Avalonia.Threading;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// When non-null, the panel state reads Blocked ahead of every other state; only whether it is
    /// null is read here.
    /// </summary>
    private string? _ccsBlocked;
    /// <summary>
    /// Parameter name, message builder and receivers of a geometry failure. Build is invoked on
    /// each issues refresh rather than kept as text. The notice appears only when the evaluation is
    /// valid but the edit session is Invalid.
    /// </summary>
    private (string Param, Func<string> Build, IReadOnlyList<string> Receivers)? _ccsFailure;

    /// <summary>
    /// The preset chip marked selected is the one whose id equals the preset matched by the current
    /// values. If none matches, no chip is selected.
    /// </summary>
    private void RefreshCookieCutterPresetBlock(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var preset = CcsBlock("preset");
        CcsClear(preset);
        var current = CookieCutterMatchingPreset(values);
        var chips = CookieCutterTemplateDefinition.PresetIds.Select(id => new DeskPlateChip(
            CookieCutterPresetName(id), id, $"Design.CookieCutter.Preset.{id}",
            new RelayCommand(() => _ = ChangeCookieCutterPresetAsync(id)), id == current)).ToList();
        // The S03 chip has a null command and is never selected, so it only shows the roadmap
        // text.
        chips.Add(new DeskPlateChip(
            CookieCutterChoiceName("mt", "S03"),
            CadTexts["Design.CookieCutter.Structure.S03Roadmap"],
            "Design.CookieCutter.Structure.S03", null, false));
        preset.Chips = chips;
        // True only when a session exists and its draft has zero errors. With no session the quick
        // actions get null commands, and the DraftFirst text is passed along as the reason.
        bool valid = _ccsEdit?.DraftErrors is { Count: 0 };
        var block = CadTexts["Design.CookieCutter.Panel.DraftFirst"];
        preset.Actions = new[]
        {
            new DeskPlateAction(CadTexts["Design.CookieCutter.Quick.Set"],
                valid ? new AsyncRelayCommand(() => PickCookieCutterLibraryAsync("set", "S02")) : null,
                "Design.CookieCutter.Quick.Set", "soft", block),
            new DeskPlateAction(CadTexts["Design.CookieCutter.Quick.Outer"],
                valid ? new AsyncRelayCommand(() => PickCookieCutterLibraryAsync("outer", "S01")) : null,
                "Design.CookieCutter.Quick.Outer", "soft", block),
            new DeskPlateAction(CadTexts["Design.CookieCutter.Quick.Draw"],
                valid ? new AsyncRelayCommand(StartCookieCutterFreeDrawAsync) : null,
                "Design.CookieCutter.Quick.Draw", "soft", block),
        };
        preset.Caption = CadTexts["Design.CookieCutter.Preset.Caption"];
        preset.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info,
            CadTexts["Design.CookieCutter.Structure.S03Note"],
            "Design.CookieCutter.Structure.S03Note") };
        vm.SetBlock("preset", preset);
    }

    /// <summary>
    /// S02 structures get seven regions, including pattern, text and fit; every other structure
    /// gets four. Array order is the order of the region chips in the header.
    /// </summary>
    private static IReadOnlyList<string> CookieCutterRegions(
        IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        CookieCutterParameterResolver.IsS02(values)
            ? new[] { "outer", "size", "pattern", "text", "cutter", "fit", "path" }
            : new[] { "outer", "size", "cutter", "path" };

    /// <summary>
    /// Rebuilds the whole panel; every block below is refreshed on each call.
    /// </summary>
    private void RefreshCookieCutterPanel()
    {
        var vm = _ccsPanel;
        // Returns when the stored panel is not the one currently shown (by reference) or no edit
        // session exists, so a panel that was swapped out is not rewritten.
        if (vm is null || !ReferenceEquals(vm, TemplateSettings) || _ccsEdit is not { } edit) return;
        var values = CookieCutterValues();
        var (evaluation, pending) = CookieCutterResultFor(values);
        // Prefers the latest result and falls back to the committed instance; both may be null.
        var shown = _ccsResult ?? edit.Committed;
        var saved = shown is null ? null : CookieCutterSavedModel(shown);
        bool invalid = edit.DraftErrors.Count > 0;
        // For example, zero draft errors, a drawable evaluation and nothing pending read from the
        // evaluation. Any draft error reads from the saved model of the shown result, which may be
        // null.
        var source = !invalid && evaluation is { Drawable: true } && !pending
            ? evaluation : saved;
        // A shown result without a saved model is warmed, and this refresh proceeds with a null
        // source.
        if (shown is not null && saved is null) WarmCookieCutter(shown);
        // Priority order is blocked, importing, 2D content, evaluating, awaiting migration, then
        // the session state. A Draft with errors reads Uncommitted and without errors Pending.
        // Remaining states read Valid only when the current result is usable.
        var state = _ccsBlocked is not null ? "DeskPlate.State.Blocked"
            : IsCookieCutterImportPending ? "Design.CookieCutter.State.Importing"
            : CookieCutter2DHasContent ? "Design.CookieCutter.State.Edit2D"
            : pending ? "Design.CookieCutter.State.Evaluating"
            : _ccsAwait is not null ? "Design.CookieCutter.State.AwaitMigration"
            : edit.State switch
            {
                TemplateEditState.Building => "DeskPlate.State.Building",
                TemplateEditState.Invalid => "Template.Host.State.Invalid",
                TemplateEditState.Draft => edit.DraftErrors.Count > 0 ? "DeskPlate.State.Uncommitted" : "DeskPlate.State.Pending",
                TemplateEditState.Stale => "DeskPlate.State.Pending",
                _ => edit.CanUseCurrentResult ? "DeskPlate.State.Valid" : "DeskPlate.State.Failed",
            };
        var stateText = CadTexts[state];
        _ccsHeader.Phase = CadTexts[edit.IsApplied ? "Template.Host.Phase.Editing" : "Template.Host.Phase.Preview"];
        _ccsHeader.SuiteLine = CadTexts.Format("Design.CookieCutter.Panel.SuiteLine",
            _ccsName, CookieCutterPresetOf(values),
            CookieCutterChoiceName("mt",
                CookieCutterParameterResolver.Structure(values)), CookieCutterOuterName(values));
        // Without any result the summary carries only the state text.
        if (shown is null)
            _ccsHeader.SummaryLine = CadTexts.Format("DeskPlate.Header.NoResult", stateText);
        else
        {
            var measurements = shown.Measurements;
            // Missing env.x/y/z measurements fall back to their defaults before CcsT3 formats
            // them. The result version and the state text are placed alongside.
            _ccsHeader.SummaryLine = CadTexts.Format("Design.CookieCutter.Panel.Header",
                CcsT3([
                    measurements.GetValueOrDefault("env.x"),
                    measurements.GetValueOrDefault("env.y"),
                    measurements.GetValueOrDefault("env.z"),
                ]), shown.ResultVersion, stateText);
        }
        // Members is cleared and refilled in place on each refresh, then NotifyMembers is called
        // once after both loops.
        _ccsHeader.Members.Clear();
        foreach (var role in CookieCutterTemplateDefinition.MembersOf(CookieCutterParameterResolver.Structure(values)))
        {
            // A role with no output shows MemberNew; otherwise "v" plus its revision, where a null
            // revision counts as 1.
            var output = shown?.Output(role);
            _ccsHeader.Members.Add(new DeskPlateChip(CookieCutterRoleName(role),
                output is null ? CadTexts["Design.CookieCutter.Panel.MemberNew"] : "v" + (output.Revision ?? 1).ToString(CultureInfo.InvariantCulture),
                $"Design.CookieCutter.Member.{role}", new RelayCommand(() => FocusCookieCutterRole(role)),
                _ccsRegion is null && _ccsFocusRole == role));
        }
        foreach (var region in CookieCutterRegions(values)) _ccsHeader.Members.Add(new DeskPlateChip(
            CadTexts[$"Design.CookieCutter.Region.{region}"], "", $"Design.CookieCutter.Region.{region}",
            new RelayCommand(() => SelectCookieCutterRegion(region)), _ccsRegion == region));
        _ccsHeader.NotifyMembers();
        vm.HeaderContent = _ccsHeader;
        // Blocks are refreshed in this order: identity, preset, issues, shape, art, mold and
        // summary. The 2D view is refreshed only while it is open.
        RefreshCookieCutterIdentityBlock(vm);
        RefreshCookieCutterPresetBlock(vm, values);
        RefreshCookieCutterIssues(vm, values, evaluation, pending, edit);
        RefreshCookieCutterShapeBlocks(vm, values, evaluation, pending, source, shown);
        RefreshCookieCutterArtBlocks(vm, values, evaluation, pending, source, shown);
        RefreshCookieCutterMoldBlocks(vm, values, evaluation, pending, source, shown);
        RefreshCookieCutterSummary(vm, values, evaluation, pending, shown);
        RefreshCookieCutterObservation();
        if (_cc2d is not null) RefreshCookieCutter2D();
    }

    /// <summary>
    /// Returns null while evaluating or when nothing is being read. The id keys the notice to the
    /// block that asks for it.
    /// </summary>
    private DeskPlateNotice? CookieCutterSourceNotice(
        CookieCutterEvaluation? current, bool pending, CookieCutterEvaluation? source,
        CadPartSetTemplateInstance? shown, string id)
    {
        if (pending || source is null) return null;
        // Reading the current evaluation warns only when it is invalid or a migration is awaited.
        if (ReferenceEquals(source, current))
        {
            return current.IsValid && _ccsAwait is null ? null
                : new DeskPlateNotice(PpNoticeKind.Warning,
                    CadTexts["Design.CookieCutter.Panel.ReadCurrentConflict"], $"Design.CookieCutter.Read.{id}");
        }
        // Here the source is the saved model. It warns with the last valid version when the
        // evaluation failed or the draft has errors.
        return !ReferenceEquals(source, current) && shown is not null && (current?.IsValid == false || _ccsEdit?.DraftErrors.Count > 0)
            ? new DeskPlateNotice(PpNoticeKind.Warning,
                CadTexts.Format("Design.CookieCutter.Panel.ReadLastValid", shown.ResultVersion),
                $"Design.CookieCutter.Read.{id}") : null;
    }

    /// <summary>
    /// Keys are sorted ordinally, so the same fix always encodes to the same string. For example,
    /// mode=a and wall=1.2 give "set:mode=a;wall=1.2". Numbers use invariant round-trip form. Text
    /// is URI-escaped so an embedded ';' or '=' cannot split the pairs. Unknown value kinds encode
    /// as an empty value.
    /// </summary>
    internal static string CookieCutterFixAction(CookieCutterFix fix) => "set:" + string.Join(";",
        fix.Set.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p =>
        {
            string value = p.Value switch
            {
                TemplateNumberValue n => n.Value.ToString("R", CultureInfo.InvariantCulture),
                TemplateIntegerValue i => i.Value.ToString(CultureInfo.InvariantCulture),
                TemplateBooleanValue b => b.Value ? "true" : "false",
                TemplateEnumValue e => e.Value,
                TemplateTextValue t => Uri.EscapeDataString(t.Value),
                _ => ""
            };
            return p.Key + "=" + value;
        }));

    /// <summary>
    /// Only number values add their value to the id; the other kinds contribute just their key. For
    /// example, mode=a and wall=1.2 give "mode.wall.1.2". Two fixes differing only in an enum value
    /// therefore share an id.
    /// </summary>
    private static string CookieCutterFixId(CookieCutterFix fix) => string.Join(".", fix.Set
        .OrderBy(p => p.Key, StringComparer.Ordinal)
        .Select(p => p.Key + (p.Value is TemplateNumberValue n ? "." + n.Value.ToString("R", CultureInfo.InvariantCulture) : "")));

    private void RefreshCookieCutterIssues(
        TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values,
        CookieCutterEvaluation? model, bool pending, TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // While re-evaluating over an earlier model, the result blocks are held and every block is
        // left untouched.
        if (pending && model is not null)
        {
            HoldTemplateResultBlocks(vm);
            return;
        }
        ReleaseTemplateResultBlocks(vm);
        var notices = new List<DeskPlateNotice>();
        var actions = new List<DeskPlateAction>();
        var errors = model is null ? [] : model.Errors.ToList();
        if (model is not null && !pending)
        {
            // At most three errors appear; with five errors, three notices are followed by one
            // reading "2 more".
            var issues = errors.Take(3);
            foreach (var issue in issues) notices.Add(new DeskPlateNotice(PpNoticeKind.Danger,
                CadTexts.Format("Template.Host.OutputBlock.FieldCause",
                    TemplateFieldPlace(vm, CookieCutterIssueField(issue)), CookieCutterIssueText(issue)),
                $"Design.CookieCutter.Issue.{issue.Code}"));
            if (errors.Count > 3) notices.Add(new DeskPlateNotice(PpNoticeKind.Danger,
                CadTexts.Format("Design.CookieCutter.Panel.MoreIssues", errors.Count - 3), "Design.CookieCutter.Issue.More"));
            // Locate targets the field of the first error only.
            if (errors.Count > 0) actions.Add(new DeskPlateAction(CadTexts["Design.CookieCutter.Panel.Locate"],
                new AsyncRelayCommand(() => CorrectCookieCutterLocateAsync(CookieCutterIssueField(errors[0]))), "Design.CookieCutter.Issue.Locate", "ghost", ""));
            var (fixes, searching) = CookieCutterFixesFor(values, model);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // At most four fixes become actions. Colliding ids get a numeric suffix: the first
            // keeps the bare id, the next gets ".2", then ".3".
            foreach (var fix in fixes.Take(4))
            {
                var action = CookieCutterFixAction(fix);
                var id = "Design.CookieCutter.Fix." + CookieCutterFixId(fix);
                for (int n = 2; !seen.Add(id); n++) id = "Design.CookieCutter.Fix." + CookieCutterFixId(fix) + "." + n.ToString(CultureInfo.InvariantCulture);
                actions.Add(new DeskPlateAction(CookieCutterFixLabel(fix), new AsyncRelayCommand(() => ApplyCookieCutterFixAsync(fix, action)), id, "soft", ""));
            }
            // The fix search has not finished, so the listed fixes may be incomplete.
            if (searching) notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["Design.CookieCutter.Panel.FixSearching"], "Design.CookieCutter.Issue.FixSearching"));
        }
        else if (pending)
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["Design.CookieCutter.Panel.Evaluating"], "Design.CookieCutter.Issue.Evaluating"));
        if (model is not null && !pending && model.IsValid && edit.State == TemplateEditState.Invalid
            && _ccsFailure is { } failed)
            notices.Add(new DeskPlateNotice(PpNoticeKind.Danger,
                CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(vm, failed.Item1), failed.Build()),
                "Design.CookieCutter.Issue.Geometry"));
        // Warnings come before infos, and duplicates by code and message are dropped. Notes at any
        // other level are left out.
        var tips = model is null || pending ? [] : model.Notes
            .Where(n => n.Level == "warn").Concat(model.Notes.Where(n => n.Level == "info"))
            .DistinctBy(n => n.Code + "|" + n.Message)
            .Select(n => new DeskPlateNotice(n.Level == "warn" ? PpNoticeKind.Warning : PpNoticeKind.Info,
                CookieCutterIssueText(n), $"Design.CookieCutter.Tip.{n.Code}"))
            .ToArray();
        // An empty tip list removes the block instead of showing it empty.
        if (tips.Length == 0) vm.SetBlock("tips", null);
        else
        {
            var tip = CcsBlock("tips");
            tip.Notices = tips;
            tip.Actions = [];
            tip.Caption = "";
            vm.SetBlock("tips", tip);
        }
        // With nothing to show, the issues block is removed.
        if (notices.Count == 0 && actions.Count == 0)
        {
            vm.SetBlock("issues", null);
            return;
        }
        var issueBlock = CcsBlock("issues");
        // Only fix actions use the soft tone, since Locate is ghost, so this means at least one
        // fix was offered. The caption stays empty when there are no errors.
        var offersFix = actions.Any(a => a.Tone == "soft");
        issueBlock.Caption = errors.Count == 0 ? "" : offersFix
            ? CadTexts["Design.CookieCutter.Panel.FixCaption"] : CadTexts["Design.CookieCutter.Panel.FixNone"];
        issueBlock.Notices = notices;
        issueBlock.Actions = actions;
        vm.SetBlock("issues", issueBlock);
    }

    /// <summary>
    /// Returns when there is no session or panel. A fix without Ask is applied at once.
    /// </summary>
    private async Task ApplyCookieCutterFixAsync(CookieCutterFix fix, string action)
    {
        if (_ccsEdit is not { } edit || _ccsPanel is not { } vm) return;
        if (fix.Ask is { } ask)
        {
            var before = CookieCutterValues();
            // Width shows the item's current width against the new one, using the global width
            // when To is null. Area and volume show before and after.
            var lines = new List<DeskPlateLine>
            {
                new(CadTexts["Design.CookieCutter.FixAsk.Item"], ask.ItemId, "Design.CookieCutter.FixAsk.Item"),
                new(CadTexts["Design.CookieCutter.FixAsk.Width"], CadTexts.Format("Design.CookieCutter.FixAsk.WidthValue", ohu(ask.From), ohu(ask.To ?? ask.Global)), "Design.CookieCutter.FixAsk.Width"),
                new(CadTexts["Design.CookieCutter.FixAsk.Area"], CadTexts.Format("Design.CookieCutter.FixAsk.Change", ohu(ask.AreaBefore), ohu(ask.AreaAfter)), "Design.CookieCutter.FixAsk.Area"),
                new(CadTexts["Design.CookieCutter.FixAsk.Volume"], CadTexts.Format("Design.CookieCutter.FixAsk.Change", ohu(ask.VolumeBefore), ohu(ask.VolumeAfter)), "Design.CookieCutter.FixAsk.Volume"),
            };
            if (ask.SourceWidth is { } width) lines.Add(new(CadTexts["Design.CookieCutter.FixAsk.Source"], CcsMm3(width), "Design.CookieCutter.FixAsk.Source"));
            // The fix is abandoned unless "confirm" comes back and the same session and panel are
            // still current.
            if (await AskCookieCutterAsync(CadTexts["Design.CookieCutter.FixAsk.Title"],
                    CadTexts.Format("Design.CookieCutter.FixAsk.Body", CookieCutterArgumentText(fix.Label)),
                    "confirm", CadTexts["Design.CookieCutter.FixAsk.Confirm"], [], lines, true, null) != "confirm"
                || edit != _ccsEdit || vm != _ccsPanel)
                return;
            // 问的是执笔者此刻看到的状态。等期间他若改过某条，这条旧含义的"确认"无效。
            if (CookieCutterParameterResolver.Canonical(CookieCutterValues()) != CookieCutterParameterResolver.Canonical(before))
            {
                vm.SetLocalizedStatus(() => CadTexts["Design.CookieCutter.Preset.Stale"]);
                return;
            }
        }
        // Applies the encoded "set:" string built by CookieCutterFixAction.
        CorrectCookieCutter(action);

        // A missing value shows as a dash; others are rounded through R with 3 as its second
        // argument.
        static string ohu(double? value) => value is { } v ? CookieCutterParameterResolver.R(v, 3) : "—";
    }
}
