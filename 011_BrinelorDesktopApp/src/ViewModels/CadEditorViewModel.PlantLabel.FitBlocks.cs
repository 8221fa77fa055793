/*
 * Rebuilds the plant-label readout blocks in the template settings view: fit, environment, path,
 * section, one record block per evidence kind, status and pose. Every block follows the same
 * steps: fetch it by id with PltBlock, pass it through PltClear, fill lines, notices, actions and
 * figures from the source model and parameter values, then store it with vm.SetBlock. A single
 * source notice is built first and appended to most blocks. The evidence map is built before the
 * record loop, and both the loop and the status block read from it. The method also reads the
 * _pltProgress, _pltSection, _pltViewMode and _pltEdit fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PlantLabel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// The readouts mostly describe source, while shown feeds the status and pose blocks. current
    /// and pending are used only to build the shared source notice. Parameter values are read from
    /// values through the PlantLabelParameterResolver helpers.
    /// </summary>
    void RefreshPlantLabelFitBlocks(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, PlantLabelModel? current, bool pending, PlantLabelModel? source, CadPartSetTemplateInstance? shown)
    {
        var sourceNotice = PlantLabelSourceNotice(current, pending, source, shown, "fit");
        // The notice is wrapped in an array with zero or one entries, so the later ".. shared"
        // spreads add nothing when there is no notice.
        DeskPlateNotice[] shared = sourceNotice is null ? [] : [sourceNotice];

        var fit = PltBlock("fit-readout");
        PltClear(fit);
        // The fit readout needs both a Chain and a Seat. Otherwise the else branch sets only a
        // NotInsert notice, and the shared notice is not appended.
        if (source is { Chain: { } chain, Seat: not null } fitModel)
        {
            // The gaps line shows half of c.w and half of c.z, so a c.w of 0.4 is shown as 0.2.
            // The position line uses GetValueOrDefault, so a missing InsertPosition shows the Y
            // and Z of the type's default value.
            var fitLines = new List<DeskPlateLine>
            {
                new DeskPlateLine(CadTexts["PlantLabel.Fit.Seat"], PlantLabelSeatLine(fitModel), "Design.PlantLabel.Fit.Seat"),
                new DeskPlateLine(CadTexts["PlantLabel.Fit.Gaps"], CadTexts.Format("PlantLabel.Fit.GapsValue", new object[] { PlMm3(PlantLabelParameterResolver.N(values, "c.w") / 2d), PlMm3(PlantLabelParameterResolver.N(values, "c.z") / 2d), PlMm3(chain.Cover), PlMm3(chain.TabExposed) }), "Design.PlantLabel.Fit.Gaps"),
                new DeskPlateLine(CadTexts["PlantLabel.Fit.Position"], CadTexts.Format("PlantLabel.Fit.PositionValue", new object[] { PlMm(fitModel.InsertPosition.GetValueOrDefault().Y), PlMm3(fitModel.InsertPosition.GetValueOrDefault().Z) }), "Design.PlantLabel.Fit.Position"),
            };
            if (fitModel.Lip is { } lip)
            {
                // The lip tuple's second item chooses the text. When it has a value, LipValue
                // shows the overlap. When it is null, LipBelow shows only the lip value and
                // chain.GuideZ1.
                var lipText = lip.Item2 is { } overlap
                    ? CadTexts.Format("PlantLabel.Fit.LipValue", new object[] { PlMm(lip.Item1), PlMm(chain.GuideZ1), PlMm3(overlap) })
                    : CadTexts.Format("PlantLabel.Fit.LipBelow", new object[] { PlMm(lip.Item1), PlMm(chain.GuideZ1) });
                fitLines.Add(new DeskPlateLine(CadTexts["PlantLabel.Fit.Lip"], lipText, "Design.PlantLabel.Fit.Lip"));
            }
            // The Blocked line is added only when BlockedText has at least one entry.
            if (fitModel.BlockedText.Length > 0)
                fitLines.Add(new DeskPlateLine(CadTexts["PlantLabel.Fit.Blocked"], PlantLabelArgumentText(fitModel.BlockedText), "Design.PlantLabel.Fit.Blocked"));
            fit.Lines = fitLines;
            fit.Notices = [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PlantLabel.Fit.Rule"], "Design.PlantLabel.Fit.Rule"), .. shared];
        }
        else
        {
            fit.Notices = [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PlantLabel.Fit.NotInsert"], "Design.PlantLabel.Fit.NotInsert")];
        }
        vm.SetBlock("fit-readout", fit);

        var env = PltBlock("env-readout");
        PltClear(env);
        // The Env rule notice is always present, even when source has no Body. The shared notice
        // is appended after it in both cases.
        var envNotices = new List<DeskPlateNotice> { new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PlantLabel.Env.Rule"], "Design.PlantLabel.Env.Rule") };
        if (source is { Body: not null } envModel)
        {
            var used = PlantLabelParameterResolver.B(values, "en.use");
            var envLines = new List<DeskPlateLine>
            {
                new DeskPlateLine(CadTexts["PlantLabel.Env.Source"], CadTexts.Format("PlantLabel.Env.SourceValue", new object[] { PlantLabelChoiceName("en.src", PlantLabelParameterResolver.E(values, "en.src")), CadTexts[used ? "PlantLabel.Env.Used" : "PlantLabel.Env.NotUsed"] }), "Design.PlantLabel.Env.Source"),
            };
            if (envModel.Soil is { } soil)
            {
                envLines.Add(new DeskPlateLine(CadTexts["PlantLabel.Env.Soil"], CadTexts.Format("PlantLabel.Env.SoilValue", new object[] { PlMm(soil.Depth), PlMm(soil.SoilY), PlMm(soil.ReadClear) }), "Design.PlantLabel.Env.Soil"));
                // Pot is unwrapped with ! whenever BottomGap has a value, so the model must supply
                // Pot in that case.
                var potText = soil.BottomGap is { } gap
                    ? CadTexts.Format("PlantLabel.Env.PotValue", new object[] { PlMm(soil.Pot!.Value), PlMm(gap) })
                    : CadTexts["PlantLabel.Env.PotUnknown"];
                envLines.Add(new DeskPlateLine(CadTexts["PlantLabel.Env.Pot"], potText, "Design.PlantLabel.Env.Pot"));
                var readingText = soil.Reading is { } reading
                    ? CadTexts.Format("PlantLabel.Env.ReadingValue", new object[] { PlMm(reading), PlMm(soil.ReadClear) })
                    : CadTexts["PlantLabel.Env.ReadingNone"];
                envLines.Add(new DeskPlateLine(CadTexts["PlantLabel.Env.Reading"], readingText, "Design.PlantLabel.Env.Reading"));
                if (soil.Obstacle is { } box)
                    envLines.Add(new DeskPlateLine(CadTexts["PlantLabel.Env.Obstacle"], CadTexts.Format("PlantLabel.Env.ObstacleValue", new object[] { PlMm(box.X0), PlMm(box.X1), PlMm(box.Y0), PlMm(box.Y1), PlMm(box.Z0), PlMm(box.Z1) }), "Design.PlantLabel.Env.Obstacle"));
            }
            foreach (var unknown in envModel.Unknown)
                envLines.Add(new DeskPlateLine(CadTexts["PlantLabel.Env.Unchecked"], PlantLabelArgumentText(unknown), "Design.PlantLabel.Env.Unchecked." + envLines.Count));
            env.Lines = envLines;
            env.Figure = PlantLabelEnvironmentFigure(envModel, out Geometry? envAccent);
            env.FigureAccent = envAccent;
            env.FigureCaption = CadTexts["PlantLabel.Env.FigureCaption"];
            // Only these three issue codes become Danger notices, and at most two are shown, taken
            // in the order of Issues.
            foreach (var issue in envModel.Issues.Where(i => i.Code is "C-PLT-SOIL-HIT" or "C-PLT-POT-BOTTOM" or "C-PLT-READ-SHORT").Take(2))
                envNotices.Add(new DeskPlateNotice(PpNoticeKind.Danger, PlantLabelIssueText(issue.Code, issue.Message), "Design.PlantLabel.Env.Issue." + issue.Code));
        }
        env.Notices = [.. envNotices, .. shared];
        vm.SetBlock("env-readout", env);

        var path = PltBlock("path-readout");
        PltClear(path);
        if (source is { Body: not null } pathModel)
        {
            var kind = PlantLabelPathKindFor(pathModel);
            // plan is null whenever the selected kind's path is missing. The kind buttons list
            // only the paths that exist. The selected kind uses the "soft" style and the others
            // use "ghost".
            var plan = kind == "insert" ? pathModel.InsertPath : pathModel.SoilPath;
            var kinds = new List<string>();
            if (pathModel.InsertPath is not null)
                kinds.Add("insert");
            if (pathModel.SoilPath is not null)
                kinds.Add("soil");
            var pathActions = kinds.Select(k => new DeskPlateAction(CadTexts["PlantLabel.Path.Kind." + k], new RelayCommand(() => SetPlantLabelPathKind(k)), "Design.PlantLabel.Path.Kind." + k, k == kind ? "soft" : "ghost", "")).ToList();
            // Without a plan, the block shows only the kind buttons, with no lines and no figure.
            if (plan is not null)
            {
                var pathLines = new List<DeskPlateLine>
                {
                    new DeskPlateLine(CadTexts["PlantLabel.Path.Current"], PlantLabelPathLabel(pathModel, kind, _pltProgress), "Design.PlantLabel.Path.Current"),
                    new DeskPlateLine(CadTexts["PlantLabel.Path.Start"], CadTexts.Format("PlantLabel.Path.StartValue", new object[] { PlMm(plan.O0) }), "Design.PlantLabel.Path.Start"),
                };
                if (plan.Blocked)
                {
                    // Distinct removes repeated pair texts before they are joined with the
                    // StorageLabel name separator. Progress is unwrapped with ! here, so a blocked
                    // plan must carry a Progress value.
                    var hits = plan.First.Select(h => PlantLabelArgumentText(PlantLabelParameterResolver.Phrase("pair", new object[] { h.Part, h.With }))).Distinct();
                    pathLines.Add(new DeskPlateLine(CadTexts["PlantLabel.Path.Hit"], CadTexts.Format("PlantLabel.Path.HitValue", new object[] { PlantLabelParameterResolver.R(plan.Progress!.Value, 2), PlMm3(plan.Top), string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], hits) }), "Design.PlantLabel.Path.Hit"));
                }
                else
                {
                    pathLines.Add(new DeskPlateLine(CadTexts["PlantLabel.Path.Hit"], CadTexts[kind == "insert" ? "PlantLabel.Path.NoHitInsert" : "PlantLabel.Path.NoHitSoil"], "Design.PlantLabel.Path.Hit"));
                }
                path.Lines = pathLines;
                // Four preset buttons follow the kind buttons. Each preset's progress is rounded
                // once with Math.Round, which rounds half to even (12.5 becomes 12). The same
                // integer appears in the label and is passed to SetPlantLabelProgress, so a button
                // moves to exactly the value it shows.
                pathActions.AddRange(new[] { "align", "mid", "seated", "out" }
                    .Select(a => (Name: a, Progress: (int)Math.Round(pathModel.ActionProgress(a, kind))))
                    .Select(a => new DeskPlateAction(CadTexts.Format("PlantLabel.Action.Label", new object[] { CadTexts["PlantLabel.Arg.action." + a.Name], a.Progress }), new RelayCommand(() => SetPlantLabelProgress(a.Progress)), "Design.PlantLabel.Action." + a.Name, "ghost", "")));
                path.Figure = PlantLabelPathFigure(plan, out Geometry? pathAccent);
                path.FigureAccent = pathAccent;
                path.FigureCaption = CadTexts["PlantLabel.Path.FigureCaption"];
            }
            path.Actions = pathActions;
        }
        // The path block always keeps its rule notice and the shared notice, even when it has no
        // Body or no plan.
        path.Notices = [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PlantLabel.Path.Rule"], "Design.PlantLabel.Path.Rule"), .. shared];
        vm.SetBlock("path-readout", path);

        var section = PltBlock("section-readout");
        PltClear(section);
        if (source is { Body: not null } sectionModel)
        {
            // A plane button is styled "soft" only when it is the selected _pltSection and
            // _pltViewMode is "section". Otherwise it uses "ghost".
            section.Actions = [.. PlantLabelSectionPlanes(sectionModel).Select(p => new DeskPlateAction(CadTexts["PlantLabel.Section." + p.Id], new RelayCommand(() => SetPlantLabelSection(p.Id)), "Design.PlantLabel.Section." + p.Id, p.Id == _pltSection && _pltViewMode == "section" ? "soft" : "ghost", ""))];
            var plane = PlantLabelCurrentPlane(sectionModel);
            // There is one area line per entry returned for the current plane. The line id is
            // keyed by the entry's first item, and every line repeats the plane's name.
            section.Lines = [.. PlantLabelSectionAreas(sectionModel, plane).Select(a => new DeskPlateLine(PlantLabelRoleName(a.Item1, sectionModel.Style), CadTexts.Format("PlantLabel.Section.AreaValue", new object[] { CadTexts["PlantLabel.Section." + plane.Id], PlArea(a.Item2) }), "Design.PlantLabel.Section.Area." + a.Item1))];
            section.Figure = PlantLabelSectionFigure(sectionModel, plane, out Geometry? sectionAccent);
            section.FigureAccent = sectionAccent;
            section.FigureCaption = CadTexts["PlantLabel.Section.FigureCaption"];
        }
        section.Notices = [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PlantLabel.Section.Rule"], "Design.PlantLabel.Section.Rule"), .. shared];
        vm.SetBlock("section-readout", section);

        var raw = PlantLabelRawInputs();
        var official = PlantLabelOfficialGeometry();
        // Each evidence kind maps to null when there is no source. When raw inputs or official
        // geometry exist, the state is computed by RecordState. Otherwise the records stored on
        // the model are used: "pr" maps to PrintRecord, "as" to AssemblyRecord, and any other kind
        // to UseRecord. The status block later looks up "pr", "as" and "ev", so EvidenceKinds must
        // contain all three keys.
        var evidence = PlantLabelTemplateDefinition.EvidenceKinds.ToDictionary(k => k, kind => source is null
            ? null
            : raw.Count > 0 || official is not null
                ? PlantLabelParameterResolver.RecordState(values, source.Facts, kind, raw, official)
                : kind switch
                {
                    "pr" => source.PrintRecord,
                    "as" => source.AssemblyRecord,
                    _ => source.UseRecord,
                }, StringComparer.Ordinal);
        // Linking also requires _pltEdit and its DraftErrors to be non-null. If either is null,
        // the comparison becomes null == 0, which is false.
        var canLink = source is { IsValid: true } && raw.Count == 0 && _pltEdit?.DraftErrors?.Count == 0;
        foreach (var kind in PlantLabelTemplateDefinition.EvidenceKinds)
        {
            var blockId = kind + "-record";
            var record = PltBlock(blockId);
            PltClear(record);
            // When the model is not an insert, the "as" record gets only a not-applicable notice
            // and skips the lines and actions below.
            if (kind == "as" && !PlantLabelParameterResolver.IsInsert(values))
            {
                record.Notices = [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PlantLabel.Record.as.na"], "Design.PlantLabel.Record.as.NotInsert")];
                vm.SetBlock(blockId, record);
                continue;
            }
            var linked = PlantLabelParameterResolver.E(values, kind + ".st") == "rec";
            // When no evidence exists, a placeholder is built. A linked kind gets "incomplete",
            // which counts as outdated below, and an unlinked kind gets "unverified".
            var state = evidence[kind] ?? new PlantLabelEvidence(kind, linked ? "incomplete" : "unverified", Array.Empty<PlantLabelEvidenceChange>(), Array.Empty<(string, string, string)>(), "", "");
            var recordLines = new List<DeskPlateLine>
            {
                new DeskPlateLine(CadTexts["PlantLabel.Record.Label." + kind], PlantLabelEvidenceText(state, true), "Design.PlantLabel.Record." + kind + ".State"),
            };
            if (linked)
            {
                var link = PlantLabelParameterResolver.T(values, kind + ".lk");
                if (!string.IsNullOrEmpty(link))
                    recordLines.Add(new DeskPlateLine(CadTexts["PlantLabel.Evidence.Link"], link, "Design.PlantLabel.Record." + kind + ".LinkInfo"));
                recordLines.Add(new DeskPlateLine(CadTexts["PlantLabel.Evidence.Snapshot"], PlantLabelArgumentText(PlantLabelParameterResolver.RecordConditionText(values, kind)), "Design.PlantLabel.Record." + kind + ".Snapshot"));
            }
            if (!string.IsNullOrEmpty(PlantLabelParameterResolver.T(values, kind + ".prev")))
                recordLines.Add(new DeskPlateLine(CadTexts["PlantLabel.Evidence.Prev"], CadTexts["PlantLabel.Evidence.PrevValue"], "Design.PlantLabel.Record." + kind + ".Prev"));
            record.Lines = recordLines;

            var outdated = state.State is "stale" or "incomplete";
            var recordActions = new List<DeskPlateAction>();
            // An unlinked kind gets Link plus a disabled Unlink. A linked, outdated kind gets
            // Relink plus Unlink. A linked, current kind gets only Unlink. When canLink is false,
            // Link and Relink get a null command and show the LinkDisabled text.
            if (!linked)
                recordActions.Add(new DeskPlateAction(CadTexts["PlantLabel.Record.LinkAction." + kind], canLink ? new RelayCommand(() => LinkPlantLabelRecord(kind)) : null, "Design.PlantLabel.Record." + kind + ".Link", "soft", CadTexts["PlantLabel.Evidence.LinkDisabled"]));
            else if (outdated)
                recordActions.Add(new DeskPlateAction(CadTexts["PlantLabel.Evidence.Relink"], canLink ? new RelayCommand(() => RelinkPlantLabelRecord(kind)) : null, "Design.PlantLabel.Record." + kind + ".Relink", "soft", CadTexts["PlantLabel.Evidence.LinkDisabled"]));
            recordActions.Add(new DeskPlateAction(CadTexts["PlantLabel.Evidence.Unlink"], linked ? new RelayCommand(() => UnlinkPlantLabelRecord(kind)) : null, "Design.PlantLabel.Record." + kind + ".Unlink", "ghost", CadTexts["PlantLabel.Evidence.UnlinkDisabled"]));
            record.Actions = recordActions;

            var recordNotices = new List<DeskPlateNotice>
            {
                new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PlantLabel.Record.Rule." + kind], "Design.PlantLabel.Record." + kind + ".Rule"),
            };
            // The RelinkHint warning is shown under the same stale-or-incomplete condition that
            // offers Relink.
            if (outdated)
                recordNotices.Add(new DeskPlateNotice(PpNoticeKind.Warning, CadTexts["PlantLabel.Evidence.RelinkHint"], "Design.PlantLabel.Record." + kind + ".RelinkHint"));
            record.Notices = recordNotices;
            vm.SetBlock(blockId, record);
        }

        var status = PltBlock("status-readout");
        PltClear(status);
        status.Lines = [.. PlantLabelStatusLines(source, shown, evidence["pr"], evidence["as"], evidence["ev"], "Design.PlantLabel.Check")];
        status.Notices = [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PlantLabel.Status.Rule"], "Design.PlantLabel.Check.Rule"), .. shared];
        vm.SetBlock("status-readout", status);

        var pose = PltBlock("pose-readout");
        PltClear(pose);
        // Pose lines exist only while an instance is shown: one line per output role, then a
        // device line. Unlike most other blocks, the pose block does not append the shared source
        // notice.
        if (shown is not null)
        {
            pose.Lines =
            [
                .. shown.Outputs.Select(o => new DeskPlateLine(PlantLabelRoleName(o.Role, PlantLabelStyleOf(shown)), PlantLabelPoseText(shown, o), "Design.PlantLabel.Pose." + o.Role)),
                new DeskPlateLine(CadTexts["PlantLabel.Status.Device"], PlantLabelDeviceText(shown), "Design.PlantLabel.Pose.Device"),
            ];
        }
        pose.Notices = [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PlantLabel.Pose.Rule"], "Design.PlantLabel.Pose.Rule")];
        vm.SetBlock("pose-readout", pose);
    }
}
