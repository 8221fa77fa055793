/*
 * Builds the headphone stand's settings panel: the header with its member chips, the summary rows
 * of a shown result, the fit against the preview printer, and the issue, fix and tip notices.
 * RefreshHeadphoneStandPanel is the entry point. It picks one model to display, either the live
 * model of the current values or the cached model of the shown result, fills the header, and
 * passes that same model to each block refresher. Sizes are read from the result's Measurements by
 * keys such as "env.x" or a member role plus ".x", ".y" or ".z". A missing key reads as 0. The
 * fields _hphBlocked and _hphFailure are only read here, to choose the state text and a geometry
 * failure notice.
 */
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Templates;
using System.Text.RegularExpressions;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// When non-null, the panel state shows as blocked, ahead of pending and every edit state.
    /// </summary>
    private string? _hphBlocked;
    /// <summary>
    /// A recorded geometry failure: the field it points to and a Why function that is called on
    /// each refresh, so the message is built then rather than stored as text.
    /// </summary>
    private (string Field, Func<string> Why, IReadOnlyList<string> MarkErrors)? _hphFailure;

    /// <summary>
    /// Returns the summary rows in a fixed order: printed envelope, one row per output, installed
    /// size (when known, or always for style S03), headphone space, three status rows when the
    /// model has a status, printer fit, the 90 mm shape default, and load.
    /// </summary>
    internal IReadOnlyList<DeskPlateLine> HeadphoneStandSummaryLines(
        CadPartSetTemplateInstance shown)
    {
        // TryCached may give null, so every later use of the model is null-conditional and falls
        // back to an "unknown" text or skips the row.
        var model = HeadphoneStandParameterResolver.TryCached(shown.Parameters);
        var measurements = shown.Measurements;
        string style = HeadphoneStandParameterResolver.E(shown.Parameters, "style");
        var rows = new List<DeskPlateLine>
        {
            new(CadTexts["HeadphoneStand.Summary.Printed"],
                CadTexts.Format("HeadphoneStand.Summary.PrintedValue",
                    HphT3([measurements.GetValueOrDefault("env.x"),
                        measurements.GetValueOrDefault("env.y"),
                        measurements.GetValueOrDefault("env.z")]),
                    shown.Outputs.Count, shown.ResultVersion),
                "Design.HeadphoneStand.Summary.Printed"),
        };
        // One row per output, in Outputs order; a member without a revision is shown as revision
        // 1.
        foreach (var output in shown.Outputs)
        {
            var size = new[]
            {
                measurements.GetValueOrDefault(output.Role + ".x"),
                measurements.GetValueOrDefault(output.Role + ".y"),
                measurements.GetValueOrDefault(output.Role + ".z"),
            };
            rows.Add(new DeskPlateLine(
                CadTexts.Format("HeadphoneStand.Summary.Member",
                    HeadphoneStandRoleName(output.Role, style)),
                CadTexts.Format("HeadphoneStand.Summary.MemberValue",
                    HphT3(size), output.Revision ?? 1,
                    HeadphoneStandPoseText(shown, output)),
                "Design.HeadphoneStand.Summary.Member." + output.Role));
        }

        var installed = model?.InstalledEnvelope;
        // For S03 the installed size is labelled partial unless the wall exists and both head and
        // head height are known; for example, a null Wall gives the partial text.
        if (installed is not null)
        {
            rows.Add(new DeskPlateLine(
                CadTexts["HeadphoneStand.Summary.Installed"],
                CadTexts.Format(
                    style == "S03" && !(model!.Wall?.HeadKnown == true
                        && model.Wall.HeadHeightKnown)
                        ? "HeadphoneStand.Summary.InstalledPartial"
                        : "HeadphoneStand.Summary.InstalledValue",
                    HphT3(installed.Size)),
                "Design.HeadphoneStand.Summary.Installed"));
        }
        else if (style == "S03")
        {
            // Only S03 gets an installed row when no envelope exists, so the missing value is
            // stated rather than left out.
            rows.Add(new DeskPlateLine(
                CadTexts["HeadphoneStand.Summary.Installed"],
                CadTexts["HeadphoneStand.Summary.InstalledUnknown"],
                "Design.HeadphoneStand.Summary.Installed"));
        }

        rows.Add(new DeskPlateLine(
            CadTexts["HeadphoneStand.Summary.Space"],
            model?.HeadphoneEnvelope is { } space
                ? CadTexts.Format("HeadphoneStand.Summary.SpaceValue",
                    HphT3(space.Size))
                : CadTexts["HeadphoneStand.Summary.SpaceUnknown"],
            "Design.HeadphoneStand.Summary.Space"));
        // The structure, install and fit rows appear only when the cached model carries a status.
        if (model?.Status is { } status)
        {
            rows.Add(new DeskPlateLine(
                CadTexts["HeadphoneStand.Status.Structure"],
                CadTexts["HeadphoneStand.Status.Structure." + status.Structure],
                "Design.HeadphoneStand.Status.Structure"));
            // A partial install with a reason names that reason; any other install value picks its
            // text by key suffix.
            rows.Add(new DeskPlateLine(
                CadTexts["HeadphoneStand.Status.Install"],
                status.Install == "partial" && status.InstallWhy is { } why
                    ? CadTexts.Format("HeadphoneStand.Status.Install.partialWhy",
                        CadTexts["HeadphoneStand.Status.InstallWhy." + why])
                    : CadTexts["HeadphoneStand.Status.Install." + status.Install],
                "Design.HeadphoneStand.Status.Install"));
            // A partial fit lists the missing headphone inputs, each shown by its argument name,
            // or by its raw label when that lookup gives null.
            rows.Add(new DeskPlateLine(
                CadTexts["HeadphoneStand.Status.Fit"],
                status.Fit == "partial"
                    ? CadTexts.Format("HeadphoneStand.Status.Fit.partialWhy",
                        string.Join(CadTexts["StorageLabel.Rules.NameSeparator"],
                            HeadphoneStandParameterResolver
                                .MissingHeadphone(shown.Parameters)
                                .Select(label => HeadphoneStandArgument(label) ?? label)))
                    : CadTexts["HeadphoneStand.Status.Fit." + status.Fit],
                "Design.HeadphoneStand.Status.Fit"));
        }
        // Needs _previewBuildVolume to be set, because the device text dereferences it without a
        // check.
        rows.Add(new DeskPlateLine(
            CadTexts["HeadphoneStand.Status.Print"],
            HeadphoneStandDeviceText(shown),
            "Design.HeadphoneStand.Status.Print"));
        // The shape default: the whole stand and every member within 90 mm on
        // each axis.
        bool shapeFits =
            new[] { "env.x", "env.y", "env.z" }.All(k => measurements.GetValueOrDefault(k) <= 90.000001)
            && shown.Outputs.All(o => new[] { ".x", ".y", ".z" }.All(a =>
                measurements.GetValueOrDefault(o.Role + a) <= 90.000001));
        // The 90.000001 bound lets float noise pass: env.x of 90.0000005 fits and 90.01 does not.
        // A member whose keys are missing reads 0 and counts as fitting.
        rows.Add(new DeskPlateLine(
            CadTexts["PenHolder.Panel.Judge.Default"],
            shapeFits
                ? CadTexts.Format("PenHolder.Panel.Judge.DefaultYes", HeadphoneStandParameterResolver.R(90d, 2))
                : CadTexts.Format("PenHolder.Panel.Judge.DefaultOver", HeadphoneStandParameterResolver.R(90d, 2)),
            "Design.HeadphoneStand.Summary.Default"));
        // The load row is always shown as unverified; nothing here checks load.
        rows.Add(new DeskPlateLine(
            CadTexts["HeadphoneStand.Status.Load"],
            CadTexts["HeadphoneStand.Status.Load.unverified"],
            "Design.HeadphoneStand.Status.Load"));
        return rows;
    }

    /// <summary>
    /// The stand against the preview printer: each member's size against the
    /// build volume, with the printer's name and its volume.
    /// </summary>
    private string HeadphoneStandDeviceText(CadPartSetTemplateInstance shown)
    {
        // The null-forgiving operator makes a set preview build volume a precondition of this
        // method.
        var volume = _previewBuildVolume!;
        var measurements = shown.Measurements;
        string style = HeadphoneStandParameterResolver.E(shown.Parameters, "style");
        var over = new List<string>();
        foreach (var output in shown.Outputs)
        {
            var size = new[]
            {
                measurements.GetValueOrDefault(output.Role + ".x"),
                measurements.GetValueOrDefault(output.Role + ".y"),
                measurements.GetValueOrDefault(output.Role + ".z"),
            };
            // Width is compared with x, depth with y and height with z. For example, 200×150×100
            // against 180×180×180 gives excess 20, −30 and −80.
            var excess = new[]
            {
                size[0] - volume.Width, size[1] - volume.Depth, size[2] - volume.Height,
            };
            var which = HeadphoneStandRoleName(output.Role, style);
            // A member fits when no axis exceeds by more than 1e-6, which absorbs rounding in the
            // measurements.
            if (excess.All(v => v <= 1e-6))
            {
                over.Add(CadTexts.Format("LiddedBox.Panel.Judge.PieceFits", which));
            }
            else
            {
                var axes = new[]
                {
                    CadTexts["PenHolder.Panel.Axis.W"],
                    CadTexts["PenHolder.Panel.Axis.D"],
                    CadTexts["PenHolder.Panel.Axis.H"],
                };
                // The index is kept through the filter so each excess is paired with its own axis
                // label; in the example above only width is listed, with 20.
                string parts = string.Join(CadTexts["Template.Host.ListSeparator"],
                    excess.Select((v, i) => (v, i)).Where(p => p.v > 1e-6)
                        .Select(p => CadTexts.Format("PenHolder.Panel.Judge.Excess",
                            axes[p.i], HphMm(p.v))));
                over.Add(CadTexts.Format("LiddedBox.Panel.Judge.PieceOver", which, parts));
            }
        }

        // Every member ends up in the joined list, as either a fit or an over entry, after the
        // printer name and its three dimensions.
        return CadTexts.Format("LiddedBox.Panel.Judge.DeviceValue",
            PreviewPrinterDisplayName, HeadphoneStandParameterResolver.R(volume.Width, 2),
            HeadphoneStandParameterResolver.R(volume.Depth, 2),
            HeadphoneStandParameterResolver.R(volume.Height, 2),
            string.Join(CadTexts["Template.Host.ListSeparator"], over));
    }

    private void RefreshHeadphoneStandPanel()
    {
        // Nothing is refreshed unless this panel is the one currently in TemplateSettings and an
        // edit session exists.
        if (_hphPanel is null || !ReferenceEquals(_hphPanel, TemplateSettings)
            || _hphEdit is not { } edit)
        {
            return;
        }

        var values = HeadphoneStandValues();
        var (liveModel, pending) = HeadphoneStandModelFor(values);
        // The latest result is shown if there is one; otherwise the committed instance is shown,
        // which may also be null.
        var shown = _hphResult ?? edit.Committed;
        var source = shown is not null ? HeadphoneStandParameterResolver.TryCached(shown.Parameters) : null;
        // The live model is used only when it has geometry, is not pending, has structure "ok" and
        // no C-FIELD issue. Otherwise the shown result's cached model is used, then a live model
        // that has geometry and is not pending, then null. For example, a live model with a
        // C-FIELD issue yields to the cached model.
        var model = !(liveModel is not null && liveModel.HasGeometry && !pending && liveModel.Status?.Structure == "ok"
            && liveModel.Issues.All(i => i.Code != "C-FIELD"))
            ? source ?? (liveModel is not null && liveModel.HasGeometry && !pending ? liveModel : null)
            : liveModel;
        string style = HeadphoneStandParameterResolver.E(values, "style");
        // The state text is chosen in this order: blocked, then pending, then the edit state. A
        // draft with errors is uncommitted, while a clean draft or a stale edit is pending. Any
        // other state is valid only if the current result is usable, and failed if not.
        string state = _hphBlocked is not null ? "DeskPlate.State.Blocked"
            : pending ? "HeadphoneStand.State.Evaluating"
            : edit.State switch
            {
                TemplateEditState.Building => "DeskPlate.State.Building",
                TemplateEditState.Invalid => "Template.Host.State.Invalid",
                TemplateEditState.Draft => edit.DraftErrors.Count > 0 ? "DeskPlate.State.Uncommitted"
                    : "DeskPlate.State.Pending",
                TemplateEditState.Stale => "DeskPlate.State.Pending",
                _ => edit.CanUseCurrentResult ? "DeskPlate.State.Valid" : "DeskPlate.State.Failed",
            };

        string stateText = CadTexts[state];
        // The phase reads as editing once the edit is applied, and as preview before that.
        _hphHeader.Phase = CadTexts[edit.IsApplied ? "Template.Host.Phase.Editing"
            : "Template.Host.Phase.Preview"];
        _hphHeader.SuiteLine = CadTexts.Format("HeadphoneStand.Panel.SuiteLine", _hphName,
            HeadphoneStandChoiceName("style", style),
            HeadphoneStandChoiceName("form", HeadphoneStandParameterResolver.E(values, "form")),
            HeadphoneStandChoiceName("posture", HeadphoneStandParameterResolver.E(values, "posture")));
        // Without a result the summary line shows only the state text.
        if (shown is null)
        {
            _hphHeader.SummaryLine = CadTexts.Format("DeskPlate.Header.NoResult", stateText);
        }
        else
        {
            var measurements = shown.Measurements;
            // When there is no model, no status or an unknown fit value, a dash is shown.
            string fit = model?.Status?.Fit switch
            {
                "ok" => CadTexts["HeadphoneStand.Status.Fit.ok"],
                "partial" => CadTexts["HeadphoneStand.Status.Fit.partial"],
                "no" => CadTexts["HeadphoneStand.Status.Fit.no"],
                _ => "—",
            };
            _hphHeader.SummaryLine = CadTexts.Format("HeadphoneStand.Panel.Header",
                HphT3([measurements.GetValueOrDefault("env.x"),
                    measurements.GetValueOrDefault("env.y"),
                    measurements.GetValueOrDefault("env.z")]),
                shown.Outputs.Count, fit, shown.ResultVersion, stateText);
        }

        // The two-piece stand shows a chip per member, each opening that member
        // when it has an item; the other styles show their single body.
        _hphHeader.Members.Clear();
        // S02 takes its member list from the template definition, so every member gets a chip even
        // before it has an output.
        if (style == "S02")
        {
            foreach (string role in HeadphoneStandTemplateDefinition.Members("S02"))
            {
                // A member with no output yet shows the "new" text; otherwise it shows "v" and the
                // revision, defaulting to 1.
                var output = shown?.Outputs.FirstOrDefault(o => o.Role == role);
                _hphHeader.Members.Add(new DeskPlateChip(
                    HeadphoneStandRoleName(role, style),
                    output is null ? CadTexts["HeadphoneStand.Panel.MemberNew"]
                        : "v" + (output.Revision ?? 1).ToString(CultureInfo.InvariantCulture),
                    "Design.HeadphoneStand.Member." + role,
                    _hphItemIds.ContainsKey(role) ? new RelayCommand(() => SelectHeadphoneStandMember(role)) : null,
                    role == _hphFocusRole));
            }
        }
        else
        {
            // The single body chip has no command and is always marked focused.
            _hphHeader.Members.Add(new DeskPlateChip(
                CadTexts.Format("HeadphoneStand.Panel.BodyChip", HeadphoneStandRoleName("body", style)),
                "v" + (shown?.Outputs.FirstOrDefault(o => o.Role == "body")?.Revision ?? 1).ToString(CultureInfo.InvariantCulture),
                "Design.HeadphoneStand.Member.body", null, true));
        }
        // Called once, after the chip list has been cleared and rebuilt.
        _hphHeader.NotifyMembers();
        _hphPanel.HeaderContent = _hphHeader;

        // Each block refresher gets the same values and the model chosen above, so all blocks
        // describe one model.
        RefreshHeadphoneStandIssues(_hphPanel, values, model, pending, edit);
        RefreshHeadphoneStandHeadBlocks(_hphPanel, values, model, pending, liveModel, shown);
        RefreshHeadphoneStandStyleBlocks(_hphPanel, values, model);
        RefreshHeadphoneStandMountBlocks(_hphPanel, values, model, pending, liveModel);
        RefreshHeadphoneStandSummary(_hphPanel, values, model, pending, shown);
        RefreshHeadphoneStandObservation();
    }

    /// <summary>
    /// Warns when the displayed model is not the current live one. Returns null while pending or
    /// when there is no source.
    /// </summary>
    private DeskPlateNotice? HeadphoneStandSourceNotice(HeadphoneStandModel? current, bool pending,
        HeadphoneStandModel? source, CadPartSetTemplateInstance? shown, string id)
    {
        if (pending || source is null)
        {
            return null;
        }

        // When the source is the current model, ReferenceEquals with a non-null source ensures
        // current is non-null before IsValid is read.
        if (ReferenceEquals(source, current) && !current!.IsValid)
        {
            return new DeskPlateNotice(PpNoticeKind.Warning,
                CadTexts["HeadphoneStand.Panel.ReadCurrentConflict"],
                "Design.HeadphoneStand.Read." + id);
        }

        // A different source being shown while the current model is invalid means the last valid
        // result is displayed, and the notice gives its version.
        if (!ReferenceEquals(source, current) && shown is not null && current is not null && !current.IsValid)
        {
            return new DeskPlateNotice(PpNoticeKind.Warning,
                CadTexts.Format("HeadphoneStand.Panel.ReadLastValid", shown.ResultVersion),
                "Design.HeadphoneStand.Read." + id);
        }

        return null;
    }

    private void RefreshHeadphoneStandIssues(TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values, HeadphoneStandModel? model,
        bool pending, TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // Turns a fix action into an id segment by replacing ':', '=' and ';' with '.'; for
        // example, "w=120;f:r" becomes "w.120.f.r".
        static string Id(string action) => action.Replace(':', '.').Replace('=', '.').Replace(';', '.');

        // While a new evaluation is pending and a model exists, the existing result blocks are
        // held and nothing else changes.
        if (pending && model is not null)
        {
            HoldTemplateResultBlocks(vm);
            return;
        }

        ReleaseTemplateResultBlocks(vm);
        var notices = new List<DeskPlateNotice>();
        var actions = new List<DeskPlateAction>();
        if (model is not null && !pending)
        {
            // At most three issues are listed. With five issues there are three notices plus one
            // "more" notice counting 2.
            foreach (var issue in model.Issues.Take(3))
            {
                notices.Add(new DeskPlateNotice(PpNoticeKind.Danger,
                    CadTexts.Format("Template.Host.OutputBlock.FieldCause",
                        TemplateFieldPlace(vm, HeadphoneStandTemplateDefinition.BaseOf(issue.ParameterId)),
                        HeadphoneStandIssueText(issue.Code, issue.Message)),
                    "Design.HeadphoneStand.Issue." + issue.Code));
            }

            if (model.Issues.Count > 3)
            {
                notices.Add(new DeskPlateNotice(PpNoticeKind.Danger,
                    CadTexts.Format("HeadphoneStand.Panel.MoreIssues", model.Issues.Count - 3),
                    "Design.HeadphoneStand.Issue.More"));
            }

            if (model.Issues.Count > 0)
            {
                // Locate always jumps to the first issue's parameter.
                actions.Add(new DeskPlateAction(CadTexts["PenHolder.Panel.Locate"],
                    new RelayCommand(() => HeadphoneStandLocate(model.Issues[0].ParameterId)),
                    "Design.HeadphoneStand.Issue.Locate", "ghost", ""));
            }

            // Up to three fixes become actions. Each label ends with its remaining issue count, or
            // with "verified" when none remain.
            var (fixes, searching) = HeadphoneStandFixesFor(values, model);
            foreach (var fix in fixes.Take(3))
            {
                actions.Add(new DeskPlateAction(
                    HeadphoneStandFixLabel(fix) + (fix.RemainingCount > 0
                        ? CadTexts.Format("PenHolder.Panel.FixIncomplete", fix.RemainingCount)
                        : CadTexts["HeadphoneStand.Fix.Verified"]),
                    new RelayCommand(() => CorrectHeadphoneStand(fix.Action)),
                    "Design.HeadphoneStand.Fix." + fix.IssueCode + "." + Id(fix.Action), "soft", ""));
            }

            if (searching)
            {
                notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                    CadTexts["HeadphoneStand.Panel.FixSearching"],
                    "Design.HeadphoneStand.Issue.FixSearching"));
            }
        }
        else if (pending)
        {
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["HeadphoneStand.Panel.Evaluating"],
                "Design.HeadphoneStand.Issue.Evaluating"));
        }

        // The geometry failure notice appears only when the model itself is valid yet the edit is
        // invalid and a failure has been recorded.
        if (model is not null && !pending && model.IsValid && edit.State == TemplateEditState.Invalid
            && _hphFailure is { } failure)
        {
            notices.Add(new DeskPlateNotice(PpNoticeKind.Danger,
                CadTexts.Format("Template.Host.OutputBlock.FieldCause",
                    TemplateFieldPlace(vm, failure.Field), failure.Why()),
                "Design.HeadphoneStand.Issue.Geometry"));
        }

        // Tips are warn-level notes, each code and message pair shown once.
        var tips = model is not null && !pending
            ? model.Notes.Where(n => n.Level == "warn")
                .DistinctBy(n => n.Code + "|" + n.Message)
                .Select(n => new DeskPlateNotice(PpNoticeKind.Warning,
                    HeadphoneStandIssueText(n.Code, n.Message),
                    "Design.HeadphoneStand.Tip." + n.Code))
                .ToArray()
            : Array.Empty<DeskPlateNotice>();
        if (tips.Length == 0)
        {
            vm.SetBlock("tips", null);
        }
        else
        {
            var tipBlock = HphBlock("tips");
            tipBlock.Notices = tips;
            vm.SetBlock("tips", tipBlock);
        }

        // Dormant-field notes are shown as a single warning, with each field label listed once.
        var dormant = model?.Notes.Where(n => n.Code == "N-HPH-DORMANT-FIELD").ToArray()
            ?? Array.Empty<HeadphoneStandNote>();
        if (dormant.Length != 0)
        {
            notices.Add(new DeskPlateNotice(PpNoticeKind.Warning,
                CadTexts.Format("HeadphoneStand.Panel.DormantInputs",
                    string.Join(CadTexts["StorageLabel.Rules.NameSeparator"],
                        dormant.Select(d => HeadphoneStandFieldLabel(d.Field)).Distinct())),
                "Design.HeadphoneStand.Issue.Dormant"));
        }

        // Actions alone do not keep the block; with no notices the issues block is removed.
        if (notices.Count == 0)
        {
            vm.SetBlock("issues", null);
            return;
        }

        var block = HphBlock("issues");
        // The caption is empty when the model has no issues. Otherwise it depends on whether any
        // fix action (tone "soft") exists, and a null model therefore gets the no-fix caption.
        block.Caption = model?.Issues is { Count: 0 }
            ? ""
            : CadTexts[actions.Any(a => a.Tone == "soft")
                ? "HeadphoneStand.Panel.FixCaption"
                : "PenHolder.Panel.FixNone"];
        block.Notices = notices;
        block.Actions = actions;
        vm.SetBlock("issues", block);
    }

    private string HeadphoneStandFixLabel(HeadphoneStandFix fix)
    {
        // A trailing ".digits" is stripped from the fix code, so "C-WIDTH.2" looks up the issue
        // text of "C-WIDTH".
        return HeadphoneStandIssueText(Regex.Replace(fix.Code, @"\.\d+$", ""), fix.Label);
    }
}
