/*
 * Builds the localized text and panel content for the tube cap template's settings panel.
 * RefreshTubeCapPanel is the entry point. It returns early unless the tube cap panel is the
 * current TemplateSettings and an edit session exists. It then evaluates the current parameter
 * values, chooses whether to read the live model or the last result's model, picks one state
 * label, and fills the header (phase, suite line, summary, member and region chips). Last, it
 * calls the block refreshers in a fixed order. The smaller helpers turn measurements keyed by role
 * and axis, such as "body.x", into strings through CadTexts, while _tcapBlocked, _tcapFailure and
 * _tcapAwait steer which state label and notices appear.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Only whether this is null is read here: a non-null value makes the state label Blocked,
    /// ahead of every other state.
    /// </summary>
    private string? _tcapBlocked;
    /// <summary>
    /// Holds a failed field and a deferred message builder, so the text is produced only when
    /// shown; it becomes a notice only when the parameter model is valid but the edit session is
    /// Invalid.
    /// </summary>
    private (string Field, Func<string> Message, IReadOnlyList<string> Arguments)? _tcapFailure;
    /// <summary>
    /// When set, the state label reads AwaitMigration unless the panel is blocked or pending, and
    /// reading from the current model raises a conflict warning.
    /// </summary>
    private (CadPartSetTemplateInstance Instance, CadDocument Document, TemplateBuildTicket Ticket, IReadOnlyDictionary<string, TemplateParameterValue> Values)? _tcapAwait;

    /// <summary>
    /// The pose defaults to "top-down" when the output has none, and the overhang key joins role
    /// and pose, e.g. "body.overhang.top-down"; a missing measurement reads as 0 and so counts as
    /// minor, while 5 or more shows the area rounded to whole units.
    /// </summary>
    private string TubeCapPoseText(CadPartSetTemplateInstance instance, CadPartSetTemplateOutput output)
    {
        var pose = output.PrintPose ?? "top-down";
        var overhang = instance.Measurements.GetValueOrDefault(output.Role + ".overhang." + pose);
        return CadTexts[TubeCapOutputPoseKey(instance, output)]
            + (overhang < 5d
                ? CadTexts["TubeCap.Pose.Minor"]
                : CadTexts.Format("TubeCap.Pose.Area", TubeCapParameterResolver.R(overhang, 0)));
    }

    /// <summary>
    /// The value picks the text key "TubeCap.Status.Value.&lt;value&gt;"; reasons are appended,
    /// joined by the name separator, only when at least one exists, so an empty list adds nothing.
    /// </summary>
    private string TubeCapStatusText(string value, IReadOnlyList<string> why)
    {
        return CadTexts["TubeCap.Status.Value." + value]
            + (why.Count > 0
                ? CadTexts.Format("TubeCap.Status.Why", string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], why.Select(TubeCapArgumentText)))
                : "");
    }

    /// <summary>
    /// Trial and use evidence each fall back to their own unverified wording when null, using
    /// different text keys for the two slots.
    /// </summary>
    private string TubeCapRealText(TubeCapEvidence? trial, TubeCapEvidence? use)
    {
        return CadTexts.Format(
            "TubeCap.Status.RealValue",
            trial == null ? CadTexts["TubeCap.Trial.Record.State.unverified"] : TubeCapEvidenceText(trial, true),
            use == null ? CadTexts["TubeCap.Evidence.State.unverified"] : TubeCapEvidenceText(use, true));
    }

    /// <summary>
    /// Lazy sequence of status rows whose ids are prefix plus a fixed suffix; explicit trial and
    /// use evidence win over the records carried on the model.
    /// </summary>
    private IEnumerable<DeskPlateLine> TubeCapStatusLines(TubeCapModel? model, CadPartSetTemplateInstance? shown, TubeCapEvidence? trial, TubeCapEvidence? use, string prefix)
    {
        var status = model?.Status;
        if (status != null)
        {
            // The structure, fit, seat and path rows are produced only when the model has a
            // Status; without one, only the print and real rows remain.
            yield return new DeskPlateLine(CadTexts["TubeCap.Status.Structure"], TubeCapStatusText(status.Structure, status.StructureWhy), prefix + ".Structure");
            yield return new DeskPlateLine(CadTexts["TubeCap.Status.Fit"], TubeCapStatusText(status.Fit, status.FitWhy), prefix + ".Fit");
            yield return new DeskPlateLine(CadTexts["TubeCap.Status.Seat"], TubeCapStatusText(status.Seat, status.SeatWhy), prefix + ".Seat");
            // Status was read from the model, so the model is non-null inside this branch; the
            // sample count is appended only when a path exists.
            var path = model!.Path;
            yield return new DeskPlateLine(
                CadTexts["TubeCap.Status.Path"],
                TubeCapStatusText(status.Path, status.PathWhy) + (path != null ? CadTexts.Format("TubeCap.Status.PathSamples", path.SampleCount) : ""),
                prefix + ".Path");
        }
        // Without a shown instance the print row says there is nothing to print instead of
        // checking the printer volume.
        yield return new DeskPlateLine(CadTexts["TubeCap.Status.Print"], shown == null ? CadTexts["TubeCap.Status.PrintNone"] : TubeCapDeviceText(shown), prefix + ".Print");
        yield return new DeskPlateLine(CadTexts["TubeCap.Status.Real"], TubeCapRealText(trial ?? model?.TrialRecord, use ?? model?.UseRecord), prefix + ".Real");
    }

    /// <summary>
    /// Rows in order: overall envelope, one row per output, the default-volume judgment, identity,
    /// then the status rows from TubeCapStatusLines.
    /// </summary>
    internal IReadOnlyList<DeskPlateLine> TubeCapSummaryLines(CadPartSetTemplateInstance shown)
    {
        // The cache can return null, in which case the status rows reduce to the print and real
        // rows.
        var model = TubeCapParameterResolver.TryCached(shown.Parameters);
        var measurements = shown.Measurements;
        var style = TubeCapStyleOf(shown);
        var lines = new List<DeskPlateLine>
        {
            new DeskPlateLine(
                CadTexts["TubeCap.Summary.Printed"],
                CadTexts.Format(
                    "TubeCap.Summary.PrintedValue",
                    TcT3([measurements.GetValueOrDefault("env.x"), measurements.GetValueOrDefault("env.y"), measurements.GetValueOrDefault("env.z")]),
                    shown.Outputs.Count,
                    shown.ResultVersion),
                "Design.TubeCap.Summary.Printed"),
        };
        // Every output row uses the role name derived from the style, not the output's own role; a
        // missing revision shows as 1.
        foreach (var output in shown.Outputs)
        {
            lines.Add(new DeskPlateLine(
                TubeCapRoleName(style),
                CadTexts.Format(
                    "TubeCap.Summary.MemberValue",
                    TcT3([measurements.GetValueOrDefault(output.Role + ".x"), measurements.GetValueOrDefault(output.Role + ".y"), measurements.GetValueOrDefault(output.Role + ".z")]),
                    output.Revision.GetValueOrDefault(1),
                    TubeCapPoseText(shown, output)),
                "Design.TubeCap.Summary.Member." + output.Role));
        }
        // All three envelope axes must be at most 90 within a 1e-6 tolerance, e.g. 90.0000005 fits
        // while 90.01 is over; an absent axis reads as 0 and fits.
        var fitsDefault = new[] { "env.x", "env.y", "env.z" }.All(key => measurements.GetValueOrDefault(key) <= 90.000001);
        lines.Add(new DeskPlateLine(
            CadTexts["PenHolder.Panel.Judge.Default"],
            fitsDefault
                ? CadTexts.Format("PenHolder.Panel.Judge.DefaultYes", TubeCapParameterResolver.R(90d, 2))
                : CadTexts.Format("PenHolder.Panel.Judge.DefaultOver", TubeCapParameterResolver.R(90d, 2)),
            "Design.TubeCap.Summary.Default"));
        lines.Add(new DeskPlateLine(CadTexts["TubeCap.Identity.Label"], TubeCapIdentityText(TubeCapIdentityOf(shown)), "Design.TubeCap.Summary.Identity"));
        lines.AddRange(TubeCapStatusLines(model, shown, model?.TrialRecord, model?.UseRecord, "Design.TubeCap.Status"));
        return lines;
    }

    /// <summary>
    /// Checks each output's size against the preview build volume axis by axis and joins one fit or
    /// overflow phrase per piece after the printer name and volume.
    /// </summary>
    private string TubeCapDeviceText(CadPartSetTemplateInstance shown)
    {
        var volume = _previewBuildVolume;
        var measurements = shown.Measurements;
        var pieces = new List<string>();
        var style = TubeCapStyleOf(shown);
        foreach (var output in shown.Outputs)
        {
            double[] size =
            [
                measurements.GetValueOrDefault(output.Role + ".x"),
                measurements.GetValueOrDefault(output.Role + ".y"),
                measurements.GetValueOrDefault(output.Role + ".z"),
            ];
            // Positive entries mean the piece is too large on that axis; e.g. size 120×80×50 in a
            // 100×100×100 volume gives excess 20, −20, −50.
            double[] excess = [size[0] - volume.Width, size[1] - volume.Depth, size[2] - volume.Height];
            var role = TubeCapRoleName(style);
            // The 1e-06 tolerance keeps sizes equal to the volume from being reported as over by
            // rounding noise.
            if (excess.All(v => v <= 1e-06))
            {
                pieces.Add(CadTexts.Format("LiddedBox.Panel.Judge.PieceFits", role));
            }
            else
            {
                // Axis labels are indexed in the same W, D, H order as the excess array, so in the
                // example above only W is listed, with 20.
                string[] axes = [CadTexts["PenHolder.Panel.Axis.W"], CadTexts["PenHolder.Panel.Axis.D"], CadTexts["PenHolder.Panel.Axis.H"]];
                var over = string.Join(
                    CadTexts["Template.Host.ListSeparator"],
                    excess
                        .Select((v, i) => (Value: v, Axis: i))
                        .Where(p => p.Value > 1e-06)
                        .Select(p => CadTexts.Format("PenHolder.Panel.Judge.Excess", axes[p.Axis], TcMm(p.Value))));
                pieces.Add(CadTexts.Format("LiddedBox.Panel.Judge.PieceOver", role, over));
            }
        }
        // The volume is rounded to two places, and the pieces are joined with the host list
        // separator.
        return CadTexts.Format(
            "LiddedBox.Panel.Judge.DeviceValue",
            PreviewPrinterDisplayName,
            TubeCapParameterResolver.R(volume.Width, 2),
            TubeCapParameterResolver.R(volume.Depth, 2),
            TubeCapParameterResolver.R(volume.Height, 2),
            string.Join(CadTexts["Template.Host.ListSeparator"], pieces));
    }

    /// <summary>
    /// Non-cap styles describe both the fit basis and the pl.by choice; cap styles describe only
    /// the fit basis.
    /// </summary>
    private string TubeCapBasisBrief(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        if (!TubeCapTemplateDefinition.IsCap(TubeCapParameterResolver.E(values, "style")))
        {
            return CadTexts.Format(
                "TubeCap.Panel.BasisPlug",
                TubeCapChoiceName("fit.by", TubeCapParameterResolver.E(values, "fit.by")),
                TubeCapChoiceName("pl.by", TubeCapParameterResolver.E(values, "pl.by")));
        }
        return CadTexts.Format("TubeCap.Panel.BasisCap", TubeCapChoiceName("fit.by", TubeCapParameterResolver.E(values, "fit.by")));
    }

    /// <summary>
    /// Any style outside S02–S04, including S01 or an unknown code, maps to the F19-A preset.
    /// </summary>
    private static string TubeCapPresetOf(string style)
    {
        return style switch
        {
            "S02" => "F19-B",
            "S03" => "F19-C",
            "S04" => "F19-D",
            _ => "F19-A",
        };
    }

    /// <summary>
    /// Returns four regions for either branch: lead and edge are shared, while cap styles add top
    /// and skirt and other styles add plate and insert; these become the selectable region chips.
    /// </summary>
    private static IReadOnlyList<string> TubeCapRegions(string style)
    {
        if (!TubeCapTemplateDefinition.IsCap(style))
        {
            return ["plate", "insert", "lead", "edge"];
        }
        return ["top", "skirt", "lead", "edge"];
    }

    private void RefreshTubeCapPanel()
    {
        var panel = _tcapPanel;
        // Does nothing when another template's settings are shown or there is no edit session, so
        // the panel's blocks are left untouched.
        if (panel == null || panel != TemplateSettings || _tcapEdit is not { } edit)
        {
            return;
        }

        var values = TubeCapValues();
        var (model, pending) = TubeCapModelFor(values);
        // A result held in _tcapResult takes precedence over the session's committed result.
        var result = _tcapResult ?? edit.Committed;
        var resultModel = result == null ? null : TubeCapParameterResolver.TryCached(result.Parameters);
        var hasDraftErrors = edit.DraftErrors.Count > 0;
        // The draft counts as live only with no draft errors, drawable geometry, no evaluation
        // pending and no "C-FIELD" issue.
        var live = !hasDraftErrors
            && model != null
            && model.HasGeometry
            && model.Drawable
            && !pending
            && model.Issues.All(i => i.Code != "C-FIELD");
        // Falls back first to the result's cached model, then to the current model if it has
        // geometry, nothing is pending and there are no draft errors, even when it is not
        // drawable; otherwise there is no source.
        var source = live
            ? model
            : resultModel ?? (!hasDraftErrors && model != null && model.HasGeometry && !pending ? model : null);
        // With draft errors the result model is the only usable source, so an uncached result is
        // warmed for a later refresh to read.
        if (hasDraftErrors && result != null && resultModel == null)
        {
            WarmTubeCap(result.Parameters);
        }

        var style = TubeCapParameterResolver.E(values, "style");
        // Precedence is blocked, then pending, then awaiting migration, then the edit state; a
        // Draft with errors reads Uncommitted, and unlisted states read Valid only if the current
        // result is usable.
        var stateKey = _tcapBlocked != null
            ? "DeskPlate.State.Blocked"
            : pending
                ? "TubeCap.State.Evaluating"
                : _tcapAwait.HasValue
                    ? "TubeCap.State.AwaitMigration"
                    : edit.State switch
                    {
                        TemplateEditState.Building => "DeskPlate.State.Building",
                        TemplateEditState.Invalid => "Template.Host.State.Invalid",
                        TemplateEditState.Draft => edit.DraftErrors.Count > 0 ? "DeskPlate.State.Uncommitted" : "DeskPlate.State.Pending",
                        TemplateEditState.Stale => "DeskPlate.State.Pending",
                        _ => edit.CanUseCurrentResult ? "DeskPlate.State.Valid" : "DeskPlate.State.Failed",
                    };
        var state = CadTexts[stateKey];

        _tcapHeader.Phase = CadTexts[edit.IsApplied ? "Template.Host.Phase.Editing" : "Template.Host.Phase.Preview"];
        _tcapHeader.SuiteLine = CadTexts.Format("TubeCap.Panel.SuiteLine", _tcapName, TubeCapPresetOf(style), TubeCapChoiceName("style", style), TubeCapBasisBrief(values));
        // Without a result, the summary line carries only the state text.
        if (result == null)
        {
            _tcapHeader.SummaryLine = CadTexts.Format("DeskPlate.Header.NoResult", state);
        }
        else
        {
            var measurements = result.Measurements;
            // Clearance and seat area show the unchecked wording when the measurement is absent,
            // unlike the envelope, whose missing axes read as 0.
            var clearance = measurements.TryGetValue("fit.clearance", out var clearanceValue)
                ? TcMm3(clearanceValue) + " mm"
                : CadTexts["TubeCap.Panel.Unchecked"];
            var seat = measurements.TryGetValue("seat.area", out var seatValue)
                ? TcArea(seatValue) + " mm²"
                : CadTexts["TubeCap.Panel.Unchecked"];
            _tcapHeader.SummaryLine = CadTexts.Format(
                "TubeCap.Panel.Header",
                TcT3([measurements.GetValueOrDefault("env.x"), measurements.GetValueOrDefault("env.y"), measurements.GetValueOrDefault("env.z")]),
                clearance,
                seat,
                result.ResultVersion,
                state);
        }

        // The chip list is rebuilt on every refresh, so it is cleared first to avoid duplicates;
        // the body chip shows "v" plus its revision, or the new-member text when the result has no
        // body output.
        _tcapHeader.Members.Clear();
        var body = result?.Output("body");
        _tcapHeader.Members.Add(new DeskPlateChip(
            CadTexts.Format("TubeCap.Panel.BodyChip", TubeCapRoleName(style)),
            body != null
                ? "v" + body.Revision.GetValueOrDefault(1).ToString(CultureInfo.InvariantCulture)
                : CadTexts["TubeCap.Panel.MemberNew"],
            "Design.TubeCap.Member.body",
            null,
            true));
        // Each region chip selects its own region when clicked, and the chip matching _tcapRegion
        // is marked selected.
        foreach (var region in TubeCapRegions(style))
        {
            _tcapHeader.Members.Add(new DeskPlateChip(
                CadTexts["TubeCap.Region." + region],
                "",
                "Design.TubeCap.Region." + region,
                new RelayCommand(() => SelectTubeCapRegion(region)),
                _tcapRegion == region));
        }
        // Change notification is raised once, after all chips are added, and then the header is
        // attached to the panel.
        _tcapHeader.NotifyMembers();
        panel.HeaderContent = _tcapHeader;

        RefreshTubeCapIdentityBlock(panel);
        // The issues refresh runs before the result blocks, so result blocks are held or released
        // before shape, fit and trial blocks are rebuilt.
        RefreshTubeCapIssues(panel, values, model, pending, edit);
        RefreshTubeCapShapeBlocks(panel, values, model, pending, source, result);
        RefreshTubeCapFitBlocks(panel, values, model, pending, source, result);
        RefreshTubeCapTrialBlocks(panel, values, model, pending, source, result);
        RefreshTubeCapSummary(panel, values, model, pending, result);
        RefreshTubeCapObservation();
    }

    /// <summary>
    /// Returns null when evaluation is pending or there is no source; otherwise it warns either
    /// that the current model is being read despite a conflict, or that an older result version is
    /// shown.
    /// </summary>
    private DeskPlateNotice? TubeCapSourceNotice(TubeCapModel? current, bool pending, TubeCapModel? source, CadPartSetTemplateInstance? shown, string id)
    {
        if (pending || source == null)
        {
            return null;
        }
        // Source is non-null here, so reference equality guarantees current is non-null; the
        // conflict arises when the current model is invalid or awaiting migration.
        if (ReferenceEquals(source, current) && (!current!.IsValid || _tcapAwait.HasValue))
        {
            return new DeskPlateNotice(PpNoticeKind.Warning, CadTexts["TubeCap.Panel.ReadCurrentConflict"], "Design.TubeCap.Read." + id);
        }
        // Reached when reading the result's model: it warns with the shown result version only if
        // the current model is invalid or the draft has errors.
        if (!ReferenceEquals(source, current)
            && shown != null
            && (current is { IsValid: false } || _tcapEdit?.DraftErrors is { Count: > 0 }))
        {
            return new DeskPlateNotice(PpNoticeKind.Warning, CadTexts.Format("TubeCap.Panel.ReadLastValid", shown.ResultVersion), "Design.TubeCap.Read." + id);
        }
        return null;
    }

    private void RefreshTubeCapIssues(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        TubeCapModel? model,
        bool pending,
        TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // Turns a fix action into an id fragment, e.g. "set:a=1;b=2" becomes "set.a.1.b.2".
        static string Id(string action) => action.Replace(':', '.').Replace('=', '.').Replace(';', '.');

        // While a model is being re-evaluated, the result blocks are held and the issues and tips
        // blocks are left as they were; pending without a model still falls through to the
        // evaluating notice.
        if (pending && model != null)
        {
            HoldTemplateResultBlocks(vm);
            return;
        }
        ReleaseTemplateResultBlocks(vm);

        var notices = new List<DeskPlateNotice>();
        var actions = new List<DeskPlateAction>();
        if (model != null && !pending)
        {
            // Only the first three issues become notices; each issue is paired with the context at
            // the same index, which may be absent.
            for (var index = 0; index < Math.Min(3, model.Issues.Count); index++)
            {
                var issue = model.Issues[index];
                var context = index < model.Contexts.Count ? model.Contexts[index] : null;
                var text = TubeCapIssueText(issue.Code, issue.Message);
                if (context != null)
                {
                    var firstSeen = TubeCapFirstSeen(context);
                    if (!string.IsNullOrEmpty(firstSeen))
                    {
                        text = text + CadTexts["TubeCap.Arg.ClauseSeparator"] + firstSeen;
                    }
                }
                notices.Add(new DeskPlateNotice(
                    PpNoticeKind.Danger,
                    CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(vm, TubeCapTemplateDefinition.BaseOf(issue.ParameterId)), text),
                    "Design.TubeCap.Issue." + issue.Code));
            }
            // The overflow count covers the rest, e.g. five issues give three notices plus one for
            // the remaining two.
            if (model.Issues.Count > 3)
            {
                notices.Add(new DeskPlateNotice(PpNoticeKind.Danger, CadTexts.Format("TubeCap.Panel.MoreIssues", model.Issues.Count - 3), "Design.TubeCap.Issue.More"));
            }
            if (model.Issues.Count > 0)
            {
                // Locate always jumps to the first issue's parameter.
                actions.Add(new DeskPlateAction(
                    CadTexts["PenHolder.Panel.Locate"],
                    new RelayCommand(() => TubeCapLocate(model.Issues[0].ParameterId)),
                    "Design.TubeCap.Issue.Locate",
                    "ghost",
                    ""));
            }
            // At most four fixes are offered; the searching flag adds an info notice while more
            // fixes are still being looked for.
            var (fixes, _, searching) = TubeCapFixesFor(values, model);
            foreach (var fix in fixes.Take(4))
            {
                actions.Add(new DeskPlateAction(
                    TubeCapFixLabel(fix),
                    new RelayCommand(() => CorrectTubeCap(fix.Action)),
                    "Design.TubeCap.Fix." + fix.IssueCode + "." + Id(fix.Action),
                    "soft",
                    ""));
            }
            if (searching)
            {
                notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["TubeCap.Panel.FixSearching"], "Design.TubeCap.Issue.FixSearching"));
            }
        }
        else if (pending)
        {
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["TubeCap.Panel.Evaluating"], "Design.TubeCap.Issue.Evaluating"));
        }

        // Covers failures in the built result when the parameters themselves validate.
        if (model != null && !pending && model.IsValid && edit.State == TemplateEditState.Invalid && _tcapFailure is { } failure)
        {
            notices.Add(new DeskPlateNotice(
                PpNoticeKind.Danger,
                CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(vm, failure.Field), failure.Message()),
                "Design.TubeCap.Issue.Geometry"));
        }

        // Only warn-level notes become tips, deduplicated by code and message together; tips live
        // in their own "tips" block, which is removed when empty.
        var tips = model != null && !pending
            ? model.Notes
                .Where(n => n.Level == "warn")
                .DistinctBy(n => n.Code + "|" + n.Message)
                .Select(n => new DeskPlateNotice(PpNoticeKind.Warning, TubeCapTipText(n, model), "Design.TubeCap.Tip." + n.Code))
                .ToArray()
            : Array.Empty<DeskPlateNotice>();
        if (tips.Length == 0)
        {
            vm.SetBlock("tips", null);
        }
        else
        {
            var tipsBlock = TcapBlock("tips");
            tipsBlock.Notices = tips;
            tipsBlock.Actions = Array.Empty<DeskPlateAction>();
            tipsBlock.Caption = "";
            vm.SetBlock("tips", tipsBlock);
        }

        // Dormant inputs are listed once each by field label, in one warning.
        var dormant = model?.Dormant ?? new List<TemplateValidationIssue>();
        if (dormant.Count > 0)
        {
            notices.Add(new DeskPlateNotice(
                PpNoticeKind.Warning,
                CadTexts.Format(
                    "TubeCap.Panel.DormantInputs",
                    string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], dormant.Select(d => TubeCapFieldLabel(d.ParameterId)).Distinct())),
                "Design.TubeCap.Issue.Dormant"));
        }

        // With nothing to show, the issues block is removed rather than left empty.
        if (notices.Count == 0 && actions.Count == 0)
        {
            vm.SetBlock("issues", null);
            return;
        }
        var block = TcapBlock("issues");
        // Fix actions are the only ones with the "soft" tone (Locate is "ghost"); the caption is
        // empty when the model has no issues, and shows the no-fix text when no fix exists,
        // including when the model is null.
        var hasFix = actions.Any(a => a.Tone == "soft");
        block.Caption = model?.Issues is { Count: 0 }
            ? ""
            : hasFix
                ? CadTexts["TubeCap.Panel.FixCaption"]
                : CadTexts["PenHolder.Panel.FixNone"];
        block.Notices = notices;
        block.Actions = actions;
        vm.SetBlock("issues", block);
    }

    private string TubeCapTipText(TubeCapNote note, TubeCapModel model)
    {
        // Stale or incomplete evidence notes describe the use record when one exists; otherwise
        // they fall back to the generic issue text.
        if (note.Code is "C-TCAP-EV-STALE" or "C-TCAP-EV-INCOMPLETE" && model.UseRecord is { } record)
        {
            return CadTexts.Format("TubeCap.Evidence.Tip", TubeCapEvidenceText(record, true));
        }
        return TubeCapIssueText(note.Code, note.Message);
    }

    private string TubeCapFixLabel(TubeCapFix fix)
    {
        // A trailing numeric suffix is removed from the code, e.g. "C-X.2" becomes "C-X", so
        // variants share one text.
        var label = TubeCapIssueText(Regex.Replace(fix.Code, "\\.\\d+$", ""), fix.Label);
        if (fix.ChangesSeveral)
        {
            label += CadTexts["TubeCap.Fix.Several"];
        }
        if (fix.NewWarnings.Count > 0)
        {
            label += CadTexts.Format(
                "TubeCap.Fix.NewWarnings",
                string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], fix.NewWarnings.Select(code => CadTexts["TubeCap.Warn." + code])));
        }
        // Any remaining count marks the fix as incomplete; zero marks it as verified.
        return label + (fix.RemainingCount > 0
            ? CadTexts.Format("PenHolder.Panel.FixIncomplete", fix.RemainingCount)
            : CadTexts["TubeCap.Fix.Verified"]);
    }
}
