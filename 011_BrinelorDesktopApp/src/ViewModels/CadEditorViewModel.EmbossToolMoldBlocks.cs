/*
 * Builds the emboss-tool panel's readout blocks from one template evaluation and the current
 * parameter values. It hands each block to the settings view model under a string id.
 * RefreshEmbossToolMoldBlocks fills the yoke, hardware, fit, material, support, obstacle, status
 * and pose readouts, plus one record block per evidence kind, and appends one shared stale-source
 * notice to each readout when there is one. The yoke, hardware and fit blocks only exist for
 * roller values; otherwise they are set to null. RefreshEmbossToolSummary fills the summary block
 * from the shown instance, and RefreshEmbossToolGroupSummaries sets the one-line status text of
 * each group.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Update.Core;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.PenHolder;
using TorviNia.HostContracts;
using Brinelor.Desktop.Jobs;
using PriraFen.Modeling;
using File = System.IO.File;
using MathF = System.MathF;

namespace Brinelor.Desktop.App.ViewModels
{
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Every line and notice is read from source, except pose, records and material marks, which
    /// come from values; current, pending and shown are only passed on to EmbossToolSourceNotice to
    /// decide the stale notice.
    /// </summary>
    private void RefreshEmbossToolMoldBlocks(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, TorviNia.Geometry.Templates.EmbossTool.EmbossToolEvaluation? current, bool pending, TorviNia.Geometry.Templates.EmbossTool.EmbossToolEvaluation? source, CadPartSetTemplateInstance? shown)
    {
        // The notice is computed once and shared by every readout built below.
        var stale = EmbossToolSourceNotice(current, pending, source, shown, "mold");
        // Held as a zero- or one-element array so that each block can Concat it unconditionally
        // and get either nothing or exactly the one notice at its end.
        var staleNotices = stale is null ? Array.Empty<DeskPlateNotice>() : new[] { stale };
        // The roller flag gates the yoke, hardware and fit blocks; for non-roller values those
        // three blocks get null instead of a readout.
        var roller = EmbossToolParameterResolver.IsRoller(values);

        // Yoke — the yoke's dimensions and its measured part.
        var yokeLines = new List<DeskPlateLine>();
        // A roller without Dims still gets a yoke block, with no lines and only the rule and stale
        // notices.
        if (roller && source?.Dims is { } d)
        {
            yokeLines.Add(new DeskPlateLine(
                EmtT("Design.EmbossTool.Yoke.Width"),
                EmtF("Design.EmbossTool.Yoke.WidthValue", EmtMm3(d.G), EmtMm3(d.S)),
                "Design.EmbossTool.Yoke.Width"));
            yokeLines.Add(new DeskPlateLine(
                EmtT("Design.EmbossTool.Yoke.Depth"),
                EmtF("Design.EmbossTool.Yoke.DepthValue", EmtMm3(d.Yb), EmtMm3(d.Yk), EmtMm3(d.Yh)),
                "Design.EmbossTool.Yoke.Depth"));
            // The measured line appears only when the evaluation reports a part named "yoke".
            if (source.Part("yoke") is { } measured)
            {
                yokeLines.Add(new DeskPlateLine(
                    EmtT("Design.EmbossTool.Yoke.Measured"),
                    EmtF("Design.EmbossTool.Yoke.MeasuredValue", EmtT3(measured.Size), measured.Components),
                    "Design.EmbossTool.Yoke.Measured"));
            }
        }
        vm.SetBlock("yoke-readout", roller ? EmtReadout(
            "yoke-readout",
            yokeLines,
            new[] { new DeskPlateNotice(PpNoticeKind.Info, EmtT("Design.EmbossTool.Yoke.Rule"), "Design.EmbossTool.Yoke.Rule"), }
                .Concat(staleNotices).ToArray()) : null);

        // Hardware — the chain and the seats of the assembly.
        var assembly = source?.Assembly;
        var hwLines = new List<DeskPlateLine>();
        if (roller)
        {
            // Chain lines are added for every roller, even when the assembly is null; source
            // itself may be null here.
            hwLines.AddRange(EmbossToolChainLines(source));
        }
        if (roller && assembly is not null)
        {
            // With a seat, four lines follow in order: head seat, nut seat, head detail, nut
            // detail. The nut phrase gets the across-flats parameter and the outer diameter 2 *
            // ROut, so ROut 4.2 gives 8.4.
            if (assembly.Seat is { } s)
            {
                hwLines.Add(new DeskPlateLine(EmtT("Design.EmbossTool.Hw.SeatHead"),
                    EmbossToolArgumentText(TorviNia.Geometry.Templates.EmbossTool.EmbossToolSeat.Text(s.Head, EmbossToolParameterResolver.Phrase("seat.head", EmbossToolParameterResolver.G(EmbossToolParameterResolver.N(values, "hw.dh"))))),
                    "Design.EmbossTool.Hw.Head"));
                hwLines.Add(new DeskPlateLine(EmtT("Design.EmbossTool.Hw.SeatNut"),
                    EmbossToolArgumentText(TorviNia.Geometry.Templates.EmbossTool.EmbossToolSeat.Text(s.Nut, EmbossToolParameterResolver.Phrase("seat.nut", EmbossToolParameterResolver.G(EmbossToolParameterResolver.N(values, "hw.nf")), EmbossToolParameterResolver.G(2 * s.Nut.ROut)))),
                    "Design.EmbossTool.Hw.Nut"));
                hwLines.Add(new DeskPlateLine(EmtT("Design.EmbossTool.Hw.Head"),
                    EmbossToolArgumentText(TorviNia.Geometry.Templates.EmbossTool.EmbossToolSeat.Detail(s.Head)), "Design.EmbossTool.Hw.HeadDetail"));
                hwLines.Add(new DeskPlateLine(EmtT("Design.EmbossTool.Hw.Nut"),
                    EmbossToolArgumentText(TorviNia.Geometry.Templates.EmbossTool.EmbossToolSeat.Detail(s.Nut)), "Design.EmbossTool.Hw.NutDetail"));
            }
            else
            {
                // Without a seat a single state line is shown: the Unknown text when the assembly
                // is in use, the Off text when it is not.
                hwLines.Add(new DeskPlateLine(EmtT("Design.EmbossTool.Hw.State"),
                    EmtT(assembly.Use ? "Design.EmbossTool.Hw.Unknown" : "Design.EmbossTool.Hw.Off"), "Design.EmbossTool.Hw.State"));
            }
        }
        // These notices are built even for non-roller values, but are only used when roller is
        // true.
        var hwNotices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, EmtT("Design.EmbossTool.Hw.Rule"), "Design.EmbossTool.Hw.Rule"),
            new(PpNoticeKind.Info, EmtT("Design.EmbossTool.Hw.Separate"), "Design.EmbossTool.Hw.Separate"),
        };
        // Only an assembly that is in use but not known gets the warning; it is inserted at index
        // 0 so it precedes both info notices.
        if (assembly is { Use: true, Known: false })
        {
            hwNotices.Insert(0, new DeskPlateNotice(PpNoticeKind.Warning, EmtT("Design.EmbossTool.Hw.UnknownRule"), "Design.EmbossTool.Hw.UnknownRule"));
        }
        vm.SetBlock("hw-readout", roller ? EmtReadout("hw-readout", hwLines, hwNotices.Concat(staleNotices).ToArray()) : null);

        // Fit — the assembly's fit rows, the axial free dimension and the fit and
        // spin layer lines.
        var fitLines = new List<DeskPlateLine>();
        if (roller && assembly is not null)
        {
            // One line per fit row, each with its own key suffix taken from row.Id.
            foreach (var row in assembly.Rows)
            {
                fitLines.Add(new DeskPlateLine(
                    EmbossToolArgumentText(row.Name), EmbossToolFitRowText(row), "Design.EmbossTool.Fit." + row.Id));
            }
        }
        if (roller && assembly is not null)
        {
            // Shows the computed axial free dimension beside the y.ga parameter value.
            fitLines.Add(new DeskPlateLine(EmtT("Design.EmbossTool.Fit.AxFree"),
                EmtF("Design.EmbossTool.Fit.AxFreeValue", EmtMm3(assembly.AxFree),
                     EmtMm3(EmbossToolParameterResolver.N(values, "y.ga"))),
                "Design.EmbossTool.Fit.AxFree"));
        }
        // The fit and spin layer lines are added whenever EmtLayerLine yields one, regardless of
        // the roller flag, though the block only reaches the view for rollers.
        if (EmtLayerLine(source, "fit", "Design.EmbossTool.Fit.Status") is { } fitLine)
        {
            fitLines.Add(fitLine);
        }
        if (EmtLayerLine(source, "spin", "Design.EmbossTool.Fit.Spin") is { } spinLine)
        {
            fitLines.Add(spinLine);
        }
        var fitNotices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, EmtT("Design.EmbossTool.Fit.Rule"), "Design.EmbossTool.Fit.Rule"),
        };
        // A null assembly does not match this pattern, so the no-hardware notice appears only for
        // an assembly whose Use is false.
        if (assembly is { Use: false })
        {
            fitNotices.Insert(0, new DeskPlateNotice(PpNoticeKind.Info, EmtT("Design.EmbossTool.Fit.NoHardware"), "Design.EmbossTool.Fit.NoHardware"));
        }
        vm.SetBlock("fit-readout", roller ? EmtReadout("fit-readout", fitLines, fitNotices.Concat(staleNotices).ToArray()) : null);

        // Materials — the measured press state, with marks for unknown and
        // demonstration sources.
        var matLines = new List<DeskPlateLine>();
        if (EmtLayerLine(source, "press", "Design.EmbossTool.Mat.Status") is { } matLine)
        {
            matLines.Add(matLine);
        }
        var matNotices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, EmtT("Design.EmbossTool.Mat.Rule"), "Design.EmbossTool.Mat.Rule"),
            new(PpNoticeKind.Info, EmtT("Design.EmbossTool.Mat.Goal"), "Design.EmbossTool.Mat.Goal"),
        };
        // Both material marks require the "mt" reference to be on. The source value cannot be both
        // "unk"/"unrec" and "demo", so at most one of the two inserts at index 0 happens.
        if (EmbossToolParameterResolver.RefOn(values, "mt") && (EmbossToolParameterResolver.Source(values, "mt") is "unk" or "unrec"))
        {
            matNotices.Insert(0, new DeskPlateNotice(PpNoticeKind.Warning, EmtT("Design.EmbossTool.Mat.Unknown"), "Design.EmbossTool.Mat.Unknown"));
        }
        if (EmbossToolParameterResolver.RefOn(values, "mt") && EmbossToolParameterResolver.Source(values, "mt") == "demo")
        {
            matNotices.Insert(0, new DeskPlateNotice(PpNoticeKind.Info, EmtT("Design.EmbossTool.Mat.Demo"), "Design.EmbossTool.Mat.Demo"));
        }
        // From here on the blocks are set whatever the roller flag is.
        vm.SetBlock("mat-readout", EmtReadout("mat-readout", matLines, matNotices.Concat(staleNotices).ToArray()));

        // Support — the measured support state and its rule.
        var supLines = new List<DeskPlateLine>();
        if (EmtLayerLine(source, "rigid", "Design.EmbossTool.Sup.Status") is { } supLine)
        {
            supLines.Add(supLine);
        }
        vm.SetBlock("sup-readout", EmtReadout("sup-readout", supLines,
            new[]
            {
                new DeskPlateNotice(PpNoticeKind.Info, EmtT("Design.EmbossTool.Sup.Rule"), "Design.EmbossTool.Sup.Rule"),
                new DeskPlateNotice(PpNoticeKind.Info, EmtT("Design.EmbossTool.Sup.Exempt"), "Design.EmbossTool.Sup.Exempt"),
            }.Concat(staleNotices).ToArray()));

        // Obstacle — the relation overview.
        var obsLines = new List<DeskPlateLine>();
        // Without Relations the obstacle block keeps only its two rule notices and the stale
        // notice.
        if (source?.Relations is { } relations)
        {
            obsLines.Add(new DeskPlateLine(EmtT("Design.EmbossTool.Obs.Overview"),
                EmbossToolArgumentText(TorviNia.Geometry.Templates.EmbossTool.EmbossToolReadout.ObstacleText(relations)),
                "Design.EmbossTool.Obs.Overview"));
        }
        vm.SetBlock("obs-readout", EmtReadout("obs-readout", obsLines,
            new[]
            {
                new DeskPlateNotice(PpNoticeKind.Info, EmtT("Design.EmbossTool.Obs.Rule"), "Design.EmbossTool.Obs.Rule"),
                new DeskPlateNotice(PpNoticeKind.Info, EmtT("Design.EmbossTool.Obs.Error"), "Design.EmbossTool.Obs.Error"),
            }.Concat(staleNotices).ToArray()));

        // Status — the check lines of the whole result.
        var statusLines = EmbossToolStatusLines(source, "Design.EmbossTool.Check");
        vm.SetBlock("status-readout", EmtReadout("status-readout", statusLines,
            new[]
            {
                new DeskPlateNotice(PpNoticeKind.Info, EmtT("Design.EmbossTool.Status.Rule"), "Design.EmbossTool.Status.Rule"),
            }.Concat(staleNotices).ToArray()));

        // Pose — each member's pose and output size, its advice and whether it fits
        // the device.
        var poseLines = new List<DeskPlateLine>();
        // Pose lines need a drawable result. For each member they come in the order size, optional
        // advice, further advice lines, device fit, and every key ends with the member name so the
        // keys stay distinct.
        if (source is not null && source.Drawable)
        {
            foreach (var member in source.Members)
            {
                // The pose is resolved from the parameter values for each member, not from the
                // evaluation.
                var pose = EmbossToolParameterResolver.Pose(values, member);
                poseLines.Add(new DeskPlateLine(
                    EmbossToolRoleName(member),
                    EmtF("Design.EmbossTool.Pose.Size", EmbossToolPoseName(member, pose), EmtT3(source.OutputEnvelope(member))),
                    "Design.EmbossTool.Pose." + member));
                if (EmbossToolAdviceText(source, member) is { } advice)
                {
                    poseLines.Add(new DeskPlateLine(EmtT("Design.EmbossTool.Pose.Advice"), advice, "Design.EmbossTool.Pose.Advice." + member));
                }
                poseLines.AddRange(EmbossToolAdviceLines(source, member));
                poseLines.Add(new DeskPlateLine(EmtT("Design.EmbossTool.Pose.Device"),
                    EmtT(TorviNia.Geometry.Templates.EmbossTool.EmbossToolOutput.FitsDevice(source, member) ? "Design.EmbossTool.Pose.DeviceFits" : "Design.EmbossTool.Pose.DeviceOut"), "Design.EmbossTool.Pose.Device." + member));
            }
        }
        vm.SetBlock("pose-readout", EmtReadout("pose-readout", poseLines,
            new[]
            {
                new DeskPlateNotice(PpNoticeKind.Info, EmtT("Design.EmbossTool.Pose.Rule"), "Design.EmbossTool.Pose.Rule"),
                new DeskPlateNotice(PpNoticeKind.Info, EmtT("Design.EmbossTool.Pose.Scope"), "Design.EmbossTool.Pose.Scope"),
            }.Concat(staleNotices).ToArray()));

        // Records — the declared evidence records.
        foreach (var kind in EmbossToolTemplateDefinition.EvidenceKinds)
        {
            // The record block is fetched, cleared, and then its lines, notices and actions are
            // all replaced before it is set again.
            var block = EmtBlock(kind + "-record");
            EmtClear(block, false);
            var record = source?.Evidence.GetValueOrDefault(kind);
            // The state line exists only when the evaluation holds evidence for this kind; the
            // record lines derived from values are appended in either case.
            block.Lines = (record is null ? Array.Empty<DeskPlateLine>() : new[] { new DeskPlateLine(EmtT("Design.EmbossTool.Record.State"), EmbossToolEvidenceText(record, true), "Design.EmbossTool.Record." + kind + ".State") })
                .Concat(EmbossToolRecordLines(values, kind)).ToArray();
            // Every kind gets its conditions notice; only the "us" kind also gets the
            // separate-record notice.
            block.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info, EmbossToolArgumentText(EmbossToolParameterResolver.RecordConditionText(values, kind)), "Design.EmbossTool.Record." + kind + ".Conditions") }
                .Concat(kind == "us" ? new[] { new DeskPlateNotice(PpNoticeKind.Info, EmtT("Design.EmbossTool.Record.Separate"), "Design.EmbossTool.Record.Separate") } : Array.Empty<DeskPlateNotice>()).ToArray();
            // The source choice is the text value of kind + ".st" when that is non-empty,
            // otherwise the enum value stored under the same key, and "none" when neither applies.
            var source0 = EmbossToolParameterResolver.T(values, kind + ".st").Length > 0 ? EmbossToolParameterResolver.T(values, kind + ".st") : (values.TryGetValue(kind + ".st", out var selected) && selected is TemplateEnumValue choice ? choice.Value : "none");
            var captured = kind;
            // Link always has a command. Relink has one only for a record whose state is stale,
            // incomplete or oldrule. Unlink has one only when the source choice is "rec". The
            // other actions get a null command.
            block.Actions = new[]
            {
                new DeskPlateAction(EmtT("Design.EmbossTool.Record.Link"), new RelayCommand(() => LinkEmbossToolRecord(captured)), "Design.EmbossTool.Record." + kind + ".Link", "soft"),
                new DeskPlateAction(EmtT("Design.EmbossTool.Record.Relink"), record?.State is "stale" or "incomplete" or "oldrule" ? new RelayCommand(() => RelinkEmbossToolRecord(captured)) : null, "Design.EmbossTool.Record." + kind + ".Relink", "ghost"),
                new DeskPlateAction(EmtT("Design.EmbossTool.Record.Unlink"), source0 == "rec" ? new RelayCommand(() => UnlinkEmbossToolRecord(captured)) : null, "Design.EmbossTool.Record." + kind + ".Unlink", "ghost"),
            };
            vm.SetBlock(kind + "-record", block);
        }
    }

    /// <summary>
    /// Fills the summary block from the shown instance and compares the current values against that
    /// instance's input.
    /// </summary>
    private void RefreshEmbossToolSummary(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, TorviNia.Geometry.Templates.EmbossTool.EmbossToolEvaluation? model, bool pending, CadPartSetTemplateInstance? shown)
    {
        var summary = EmtBlock("summary");
        // With nothing shown, the block has no lines and no expected-result notice, only the two
        // fixed notices.
        summary.Lines = shown is null ? Array.Empty<DeskPlateLine>() : EmbossToolSummaryLines(shown);
        var summaryNotices = new List<DeskPlateNotice>();
        // The expected notice appears only when values differ from the shown instance's input.
        if (shown is not null && !EmbossToolSameInput(values, shown))
        {
            // The notice is a Warning with the Conflict text only when a model exists, is invalid
            // and nothing is pending; every other case is Info with the Pending text. The envelope
            // and result-version suffix is added only for a valid model with a three-entry
            // envelope and nothing pending.
            summaryNotices.Add(new DeskPlateNotice((model is not null && model.IsValid) || pending ? PpNoticeKind.Info : PpNoticeKind.Warning, CadTexts[model is not null && !model.IsValid && !pending ? "PenHolder.Panel.Expected.Conflict" : "PenHolder.Panel.Expected.Pending"] + (model is not null && model.IsValid && model.EnvelopeSize.Count == 3 && !pending ? CadTexts.Format("PenHolder.Panel.Expected.Value", EmtT3(model.EnvelopeSize), shown.ResultVersion) : ""), "Design.EmbossTool.Summary.Expected"));
        }
        // The default rule text is formatted with 90 passed through R with argument 2.
        summaryNotices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts.Format("PenHolder.Panel.DefaultRule", EmbossToolParameterResolver.R(90, 2)), "Design.EmbossTool.Summary.DefaultRule"));
        summaryNotices.Add(new DeskPlateNotice(PpNoticeKind.Info, EmtT("Design.EmbossTool.Panel.ReferenceNote"), "Design.EmbossTool.Summary.Reference"));
        summary.Notices = summaryNotices;
        // The caption is reset to empty on each refresh.
        summary.Caption = "";
        vm.SetBlock("summary", summary);
    }

    /// <summary>
    /// Sets only one-line status texts on existing blocks, without rebuilding their contents.
    /// </summary>
    private static void RefreshEmbossToolGroupSummaries(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // An enabled reference shows the name of its chosen source, looked up under reference +
        // ".src"; a disabled one shows the not-used text.
        string Use(string reference) => EmbossToolParameterResolver.RefOn(values, reference)
            ? EmbossToolChoiceName(reference + ".src", EmbossToolParameterResolver.Source(values, reference))
            : EmtT("Design.EmbossTool.Group.NotUsed");
        var roller = EmbossToolParameterResolver.IsRoller(values);
        vm.SetBlockStatus("pol-readout", EmtF("Design.EmbossTool.Group.Polarity", EmbossToolChoiceName("k.pol", EmbossToolParameterResolver.Polarity(values)), EmbossToolParameterResolver.R(EmbossToolParameterResolver.N(values, "k.a"), 2)));
        vm.SetBlockStatus("art-source", EmbossToolArgumentText(EmbossToolParameterResolver.ArtLabel(values)));
        // The array and cylinder statuses share one format key, with their counts passed through R
        // with 0. The cylinder status uses cy.nx and cy.nth, and each status is empty when its
        // feature is off.
        vm.SetBlockStatus("array-readout", EmbossToolParameterResolver.ArOn(values) ? EmtF("Design.EmbossTool.Group.Array", EmbossToolParameterResolver.R(EmbossToolParameterResolver.N(values, "ar.nx"), 0), EmbossToolParameterResolver.R(EmbossToolParameterResolver.N(values, "ar.ny"), 0)) : "");
        vm.SetBlockStatus("cyl-readout", EmbossToolParameterResolver.CyOn(values) ? EmtF("Design.EmbossTool.Group.Array", EmbossToolParameterResolver.R(EmbossToolParameterResolver.N(values, "cy.nx"), 0), EmbossToolParameterResolver.R(EmbossToolParameterResolver.N(values, "cy.nth"), 0)) : "");
        // The hardware status is empty unless the values describe a roller, matching the null
        // hardware block above.
        vm.SetBlockStatus("hw-readout", roller ? Use("hw") : "");
        vm.SetBlockStatus("mat-readout", Use("mt"));
        vm.SetBlockStatus("sup-readout", Use("sp"));
        vm.SetBlockStatus("obs-readout", Use("ob"));
        vm.SetBlockStatus("proc-readout", EmbossToolProcessName(EmbossToolParameterResolver.Process(values)));
    }

    /// <summary>
    /// Turns a relation class into display text via EmbossToolRelationClasses.Name and
    /// EmbossToolArgumentText.
    /// </summary>
    private static string EmbossToolRelationName(TorviNia.Core.Templates.EmbossToolRelationClass cls) => EmbossToolArgumentText(TorviNia.Core.Templates.EmbossToolRelationClasses.Name(cls));
}
}
