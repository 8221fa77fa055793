/*
 * Builds the photo plaque settings panel of the CAD editor: a header with state text, a suite line
 * and member and region chips, then the preset, issues and tips blocks. RefreshPhotoPlaquePanel is
 * the entry point. It reads the current values, obtains a live model and a pending flag, chooses
 * which model the result blocks read from, and then refreshes each block in a fixed order. The
 * fields below hold import, adoption, migration and failure state, which feeds the state label and
 * the notices. Issues are mapped to a settings parameter id for locating and validation, and fixes
 * become "set:" action strings.
 */
using System.Globalization;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.PhotoPlaque;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// <c>photo_plaque</c> suite presentation.
/// </summary>
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Preferred over the edit session's committed instance as the instance the header and result
    /// blocks show.
    /// </summary>
    private TorviNia.Core.Templates.CadPartSetTemplateInstance? _plqResult;
    /// <summary>
    /// Geometry failure whose text comes from calling The; it is shown only while the live model is
    /// valid but the edit session is Invalid.
    /// </summary>
    private (string Id, Func<string> The, IReadOnlyList<string> Path)? _plqFailure;
    /// <summary>
    /// When set, the state reads as awaiting migration unless a higher-priority state applies, and
    /// reading from the live model raises a conflict warning.
    /// </summary>
    private (TorviNia.Core.Templates.CadPartSetTemplateInstance Committed, TorviNia.Core.Models.CadDocument Document, TorviNia.Core.Templates.TemplateBuildTicket Ticket, IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> Values)? _plqAwait;
    private (long Serial, string Name, string? Stage)? _plqImport;   // import running
    private (long Panel, string Role)? _plqAdopt;                   // adoption pending

    /// <summary>
    /// Returns the Custom label when the resolver matches the values to no preset, and the preset's
    /// localized name otherwise.
    /// </summary>
    private string PhotoPlaquePresetOf(IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
    {
        var p = TorviNia.Core.Templates.PhotoPlaqueParameterResolver.PresetOf(values);
        return p is null ? CadTexts["PhotoPlaque.Panel.Custom"] : PhotoPlaquePresetName(p);
    }
    /// <summary>
    /// Lowercases the id into the text key, so an id "Wide" reads "Template.Preset.wide.Name".
    /// </summary>
    private string PhotoPlaquePresetName(string presetId)
        => CadTexts["Template.Preset." + presetId.ToLowerInvariant() + ".Name"];

    private void RefreshPhotoPlaquePresetBlock(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
    {
        var block = PlqBlock("preset");
        PlqClear(block);
        var id = TorviNia.Core.Templates.PhotoPlaqueParameterResolver.PresetOf(values);
        // Adds one chip per defined preset id, in definition order. The chip equal to the resolved
        // preset is marked, so no chip is marked when the values match no preset.
        block.Chips = [.. TorviNia.Core.Templates.PhotoPlaqueTemplateDefinition.PresetIds.Select(pid =>
            new DeskPlateChip(PhotoPlaquePresetName(pid), pid, $"Design.PhotoPlaque.Preset.{pid}",
                new RelayCommand(() => ChangePhotoPlaquePresetAsync(pid)), pid == id))];
        block.Caption = CadTexts["PhotoPlaque.Preset.Caption"];
        vm.SetBlock("preset", block);
    }

    /// <summary>
    /// The mount region is listed only when the values resolve to having a mount.
    /// </summary>
    private static IReadOnlyList<string> PhotoPlaqueRegions(IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
        => TorviNia.Core.Templates.PhotoPlaqueParameterResolver.HasMount(values)
            ? ["panel", "map", "mount", "refs"]
            : ["panel", "map", "refs"];

    private void RefreshPhotoPlaquePanel()
    {
        // Refreshes only while the photo plaque panel is the active settings view model and an
        // edit session exists; otherwise the panel keeps what it shows.
        if (_plqPanel is not { } vm || !ReferenceEquals(vm, TemplateSettings) || _plqEdit is not { } edit)
            return;

        var values = PhotoPlaqueValues();
        var (model, pending) = PhotoPlaqueResultFor(values);
        var shown = _plqResult ?? edit.Committed;
        var saved = shown is null ? null : PhotoPlaqueSavedModel(shown);
        // Draft errors rule out the live model as a drawable source, just as a pending evaluation
        // does.
        var draftErrors = edit.DraftErrors.Count > 0;

        // The live model is shown only when it is drawable and free of range issues; otherwise the
        // saved model wins, falling back to a drawable live model.
        var drawable = !draftErrors && model is not null && model.Drawable && !pending;
        // Worked cases: a drawable live model with a C-PLQ-RANGE issue yields to a saved model if
        // there is one, and stays the source if there is none; a non-drawable live model with no
        // saved model leaves the source null.
        var source = drawable && model!.Issues.All(i => i.Code != "C-PLQ-RANGE")
            ? model
            : saved ?? (drawable ? model : null);
        // An instance that is shown but has no saved model yet is passed to WarmPhotoPlaque.
        if (shown is not null && saved is null)
            WarmPhotoPlaque(shown);

        // The checks run in precedence order: blocked, importing, adoption pending, evaluating,
        // awaiting migration, and only then the edit state. Any state not listed falls to Valid or
        // Failed, depending on CanUseCurrentResult.
        var state = CadTexts[
            _plqBlocked != null ? "DeskPlate.State.Blocked"
            : _plqImport.HasValue ? "PhotoPlaque.State.Importing"
            : _plqAdopt.HasValue ? "PhotoPlaque.State.AdoptPending"
            : pending ? "PhotoPlaque.State.Evaluating"
            : _plqAwait.HasValue ? "PhotoPlaque.State.AwaitMigration"
            : edit.State switch
            {
                TemplateEditState.Building => "DeskPlate.State.Building",
                TemplateEditState.Invalid => "Template.Host.State.Invalid",
                TemplateEditState.Draft => edit.DraftErrors.Count > 0 ? "DeskPlate.State.Uncommitted" : "DeskPlate.State.Pending",
                TemplateEditState.Stale => "DeskPlate.State.Pending",
                _ => edit.CanUseCurrentResult ? "DeskPlate.State.Valid" : "DeskPlate.State.Failed",
            }];

        _plqHeader.Phase = CadTexts[edit.IsApplied ? "Template.Host.Phase.Editing" : "Template.Host.Phase.Preview"];
        _plqHeader.SuiteLine = CadTexts.Format("PhotoPlaque.Panel.SuiteLine", _plqName, PhotoPlaquePresetOf(values),
            PhotoPlaqueChoiceName("mode", TorviNia.Core.Templates.PhotoPlaqueParameterResolver.Mode(values)),
            PhotoPlaqueChoiceName("mt", TorviNia.Core.Templates.PhotoPlaqueParameterResolver.Mount(values)));
        if (shown is null)
        {
            _plqHeader.SummaryLine = CadTexts.Format("DeskPlate.Header.NoResult", state);
        }
        else
        {
            // Envelope measurements missing from the dictionary fall back to their type's default
            // before formatting.
            var m = shown.Measurements;
            _plqHeader.SummaryLine = CadTexts.Format("PhotoPlaque.Panel.Header",
                PlqT3([m.GetValueOrDefault("env.x"), m.GetValueOrDefault("env.y"), m.GetValueOrDefault("env.z")]),
                shown.ResultVersion, state);
        }

        // The chip list is rebuilt on every refresh, members first and then regions. NotifyMembers
        // runs once, after all chips are added.
        _plqHeader.Members.Clear();
        foreach (var role in TorviNia.Core.Templates.PhotoPlaqueTemplateDefinition.MembersOf(
                     TorviNia.Core.Templates.PhotoPlaqueParameterResolver.Mount(values)))
        {
            // The badge shows "v" plus the output revision, with 1 when the revision is missing;
            // roles with no output show the new-member label. A role chip is marked only when no
            // region is selected.
            _plqHeader.Members.Add(new DeskPlateChip(
                PhotoPlaqueRoleName(role, "P"),
                shown?.Output(role) is { } output
                    ? "v" + output.Revision.GetValueOrDefault(1).ToString(CultureInfo.InvariantCulture)
                    : CadTexts["PhotoPlaque.Panel.MemberNew"],
                $"Design.PhotoPlaque.Member.{role}",
                new RelayCommand(() => FocusPhotoPlaqueRole(role)),
                _plqRegion == null && _plqFocusRole == role));
        }
        foreach (var region in PhotoPlaqueRegions(values))
        {
            _plqHeader.Members.Add(new DeskPlateChip(CadTexts["PhotoPlaque.Region." + region], "",
                $"Design.PhotoPlaque.Region.{region}", new RelayCommand(() => SelectPhotoPlaqueRegion(region)),
                _plqRegion == region));
        }
        _plqHeader.NotifyMembers();
        vm.HeaderContent = _plqHeader;

        // Block refreshes share the same model, pending flag, source and shown instance computed
        // above, so they stay consistent within one pass.
        RefreshPhotoPlaqueIdentityBlock(vm);
        RefreshPhotoPlaquePresetBlock(vm, values);
        RefreshPhotoPlaqueIssues(vm, values, model, pending, edit);
        RefreshPhotoPlaqueImageBlocks(vm, values, model, pending, source, shown);
        RefreshPhotoPlaqueMapBlocks(vm, model, pending, source, shown);
        RefreshPhotoPlaqueMountBlocks(vm, model, pending, source, shown);
        RefreshPhotoPlaqueCheckBlocks(vm, values, model, pending, source, shown);
        RefreshPhotoPlaqueSummary(vm, values, model, pending, shown);
        RefreshPhotoPlaqueObservation();
    }

    // Warns when a block reads from a model other than the current, valid one.
    private DeskPlateNotice? PhotoPlaqueSourceNotice(
        PhotoPlaqueResult? current,
        bool pending,
        PhotoPlaqueResult? source,
        TorviNia.Core.Templates.CadPartSetTemplateInstance? shown,
        string id)
    {
        // No warning while evaluating or when nothing is being read.
        if (pending || source is null)
            return null;
        // The block reads the live model, so it warns when that model is invalid or a migration is
        // awaited.
        if (ReferenceEquals(source, current))
        {
            return current!.IsValid && !_plqAwait.HasValue
                ? null
                : new DeskPlateNotice(PpNoticeKind.Warning, CadTexts["PhotoPlaque.Panel.ReadCurrentConflict"],
                    $"Design.PhotoPlaque.Read.{id}");
        }
        // The block reads a saved model, so it warns with the shown result version only when the
        // live model is invalid or the draft has errors.
        if (shown is not null && (current is { IsValid: false } || _plqEdit?.DraftErrors is { Count: > 0 }))
        {
            return new DeskPlateNotice(PpNoticeKind.Warning,
                CadTexts.Format("PhotoPlaque.Panel.ReadLastValid", shown.ResultVersion),
                $"Design.PhotoPlaque.Read.{id}");
        }
        return null;
    }

    /// <summary>
    /// Keys are sorted ordinally and values written in the invariant culture: numbers in round-trip
    /// form, booleans in lowercase, unknown value types as empty. For example, a Set of b=true and
    /// a=2.5 gives "set:a=2.5;b=true".
    /// </summary>
    internal static string PhotoPlaqueFixAction(PhotoPlaqueFix fix)
        => "set:" + string.Join(";", fix.Set
            .OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p =>
            {
                var v = p.Value switch
                {
                    TemplateNumberValue n => n.Value.ToString("R", CultureInfo.InvariantCulture),
                    TemplateIntegerValue i => i.Value.ToString(CultureInfo.InvariantCulture),
                    TemplateBooleanValue b => b.Value ? "true" : "false",
                    TemplateEnumValue e => e.Value,
                    TemplateTextValue t => t.Value,
                    _ => "",
                };
                return $"{p.Key}={v}";
            }));

    private void RefreshPhotoPlaqueIssues(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values,
        PhotoPlaqueResult? model, bool pending,
        TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance> edit)
    {
        // Makes an automation id from an action string; "set:a=2.5" becomes "set.a.2.5".
        static string Id(string r) => r.Replace(':', '.').Replace('=', '.').Replace(';', '.');

        // While evaluating with a model, the existing result blocks are held and nothing is
        // rebuilt; pending without a model continues and shows the evaluating notice.
        if (pending && model is not null)
        {
            HoldTemplateResultBlocks(vm);
            return;
        }
        ReleaseTemplateResultBlocks(vm);

        var notices = new List<DeskPlateNotice>();
        var actions = new List<DeskPlateAction>();
        var errors = model is null ? new List<PhotoPlaqueIssue>() : model.Errors.ToList();
        if (model is not null && !pending)
        {
            // At most three error notices are added, each naming its settings field; the rest are
            // folded into one count notice, so five errors give three notices plus "2 more".
            for (var k = 0; k < Math.Min(3, errors.Count); k++)
            {
                var issue = errors[k];
                notices.Add(new DeskPlateNotice(PpNoticeKind.Danger,
                    CadTexts.Format("Template.Host.OutputBlock.FieldCause",
                        TemplateFieldPlace(vm, PhotoPlaqueIssueField(issue)), PhotoPlaqueIssueText(issue.Code, issue.Message)),
                    $"Design.PhotoPlaque.Issue.{issue.Code}"));
            }
            if (errors.Count > 3)
            {
                notices.Add(new DeskPlateNotice(PpNoticeKind.Danger,
                    CadTexts.Format("PhotoPlaque.Panel.MoreIssues", errors.Count - 3), "Design.PhotoPlaque.Issue.More"));
            }
            if (errors.Count > 0)
            {
                // Locate always targets the field of the first error.
                actions.Add(new DeskPlateAction(CadTexts["PenHolder.Panel.Locate"],
                    new RelayCommand(() => PhotoPlaqueLocate(PhotoPlaqueIssueField(errors[0]))),
                    "Design.PhotoPlaque.Issue.Locate", "ghost", ""));
            }
            // At most four fixes become actions. Each action string is computed once, outside the
            // command closure.
            var (fixes, searching) = PhotoPlaqueFixesFor(values, model);
            foreach (var fix in fixes.Take(4))
            {
                var action = PhotoPlaqueFixAction(fix);
                actions.Add(new DeskPlateAction(PhotoPlaqueFixLabel(fix), new RelayCommand(() => CorrectPhotoPlaque(action)),
                    $"Design.PhotoPlaque.Fix.{Id(action)}", "soft", ""));
            }
            if (searching)
            {
                notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PhotoPlaque.Panel.FixSearching"],
                    "Design.PhotoPlaque.Issue.FixSearching"));
            }
        }
        else if (pending)
        {
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PhotoPlaque.Panel.Evaluating"],
                "Design.PhotoPlaque.Issue.Evaluating"));
        }

        // Reports a geometry failure the live model does not explain: the model is valid, yet the
        // edit session is Invalid.
        if (model is not null && !pending && model.IsValid && edit.State == TemplateEditState.Invalid
            && _plqFailure is { } failure)
        {
            notices.Add(new DeskPlateNotice(PpNoticeKind.Danger,
                CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(vm, failure.Id), failure.The()),
                "Design.PhotoPlaque.Issue.Geometry"));
        }

        // Warnings come before infos. The dormant note is left out here because it goes into the
        // issues block. Notes with the same code and message appear once.
        var tips = model is not null && !pending
            ? model.Notes.Where(n => n.Level == "warn")
                .Concat(model.Notes.Where(n => n.Level == "info" && n.Code != "N-PLQ-DORMANT"))
                .DistinctBy(n => n.Code + "|" + n.Message)
                .Select(n => new DeskPlateNotice(n.Level == "warn" ? PpNoticeKind.Warning : PpNoticeKind.Info,
                    PhotoPlaqueIssueText(n.Code, n.Message), $"Design.PhotoPlaque.Tip.{n.Code}"))
                .ToArray()
            : Array.Empty<DeskPlateNotice>();
        if (tips.Length == 0)
        {
            vm.SetBlock("tips", null);
        }
        else
        {
            var tipBlock = PlqBlock("tips");
            tipBlock.Notices = tips;
            tipBlock.Actions = Array.Empty<DeskPlateAction>();
            tipBlock.Caption = "";
            vm.SetBlock("tips", tipBlock);
        }

        // Evaluated after the early return for pending-with-model, so a pending model never
        // reaches this point.
        var dormant = model?.Notes.FirstOrDefault(n => n.Code == "N-PLQ-DORMANT");
        if (dormant is not null)
        {
            notices.Add(new DeskPlateNotice(PpNoticeKind.Warning, PhotoPlaqueIssueText(dormant.Code, dormant.Message),
                "Design.PhotoPlaque.Issue.Dormant"));
        }

        // With nothing to show, the issues block is removed instead of left empty.
        if (notices.Count == 0 && actions.Count == 0)
        {
            vm.SetBlock("issues", null);
            return;
        }
        var block = PlqBlock("issues");
        var hasFix = actions.Any(a => a.Tone == "soft");
        // The caption is empty when there are no errors. It becomes the fix caption when any
        // "soft" fix action exists, and the no-fix text otherwise.
        block.Caption = errors.Count == 0 ? ""
            : hasFix ? CadTexts["PhotoPlaque.Panel.FixCaption"] : CadTexts["PenHolder.Panel.FixNone"];
        block.Notices = notices;
        block.Actions = actions;
        vm.SetBlock("issues", block);
    }

    private string PhotoPlaqueIssueField(PhotoPlaqueIssue issue)
    {
        // Structured field → its base id; otherwise the first visible field of the issue's group,
        // then of the earlier groups nearest first, then of the later ones.
        if (issue.Field is { Length: > 0 } f)
            return TorviNia.Core.Templates.PhotoPlaqueTemplateDefinition.BaseOf(f);
        // An unknown tab leaves an empty group list, which ends at the "s.Wi" fallback.
        var g = PhotoPlaqueSettingsPresentation.Definition.Tabs.FirstOrDefault(t => t.Id == issue.Tab)?.Groups.ToList()
            ?? new List<TemplateSettingsGroup>();
        var i = g.FindIndex(x => x.Id == issue.Group);
        // With groups A, B, C, D and the issue in C (index 2), the search order is C, B, A, D; an
        // unknown group keeps the original order.
        var fields = i < 0 ? g : g.Skip(i).Take(1).Concat(g.Take(i).Reverse()).Concat(g.Skip(i + 1));
        // A field counts as visible when it is not hidden and the open panel either lacks that
        // field or marks it visible; with no panel, only the hidden flag matters.
        return TorviNia.Core.Templates.PhotoPlaqueTemplateDefinition.BaseOf(fields
            .SelectMany(x => x.Fields)
            .FirstOrDefault(fld => !fld.IsHidden && (_plqPanel is null || !_plqPanel.Fields.TryGetValue(fld.ParameterId, out var vmf) || vmf.IsVisible))?.ParameterId ?? "s.Wi");
    }

    /// <summary>
    /// Converts the model's errors into validation issues keyed by the field that
    /// PhotoPlaqueIssueField resolves, keeping code and message.
    /// </summary>
    private IReadOnlyList<TorviNia.Core.Templates.TemplateValidationIssue> PhotoPlaqueValidation(PhotoPlaqueResult model)
        => [.. model.Errors.Select(i =>
            new TorviNia.Core.Templates.TemplateValidationIssue(PhotoPlaqueIssueField(i), i.Code, i.Message))];
}
