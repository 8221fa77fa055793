/*
 * Rebuilds the hand-stamp mold panel's readout blocks on a settings view model from one evaluation
 * (`source`), the shown part set and the current parameter values. Each block is fetched or built,
 * filled with lines, notices and sometimes actions, then stored under a fixed id with `SetBlock`:
 * base, handle, paper, path, obstacle, status, section, pose, and one record block per evidence
 * kind. A single source notice, derived from `current`, `pending`, `source` and `shown`, is
 * computed first and appended to the base, paper, obstacle, status and section blocks. The same
 * notice is also handed to the handle and path helpers. A null `source` still yields every block,
 * with only its rule notices and whatever lines do not depend on the evaluation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.ViewModels
{
    public sealed partial class CadEditorViewModel : ObservableObject
    {

        /// <summary>
        /// Takes the values dictionary for flags and record choices, and the evaluation used for
        /// every measured line. `current` and `pending` are read only when building the source
        /// notice; `shown` supplies that notice and the pose lines.
        /// </summary>
        private void RefreshHandStampMoldBlocks(
            TemplateSettingsViewModel vm,
            IReadOnlyDictionary<string, TemplateParameterValue> values,
            HandStampEvaluation? current,
            bool pending,
            HandStampEvaluation? source,
            CadPartSetTemplateInstance? shown)
        {
            // A null result becomes an empty array, so the later `Concat(baseNotices)` calls add
            // nothing rather than a null entry.
            var baseNotice = HandStampSourceNotice(current, pending, source, shown, "mold");
            var baseNotices = baseNotice == null
                ? Array.Empty<DeskPlateNotice>()
                : new[] { baseNotice };
            var baseLines = new List<DeskPlateLine>();
            // Without dimensions, the chain, volume and face-status lines are all skipped, but the
            // base block is still set with its rule notice.
            var d = source?.Dims;
            if (d != null)
            {
                baseLines.Add(new DeskPlateLine(CadTexts["Design.HandStamp.Base.Chain"], CadTexts.Format("Design.HandStamp.Base.ChainValue", HstMm(d.T), HstMm(d.H), HstMm(d.TotalHeight), HstMm(d.Residual)), "Design.HandStamp.Base.Chain"));
                // `source!` holds here because `d` came from `source?.Dims` and is non-null. With
                // several members, one volume per role is joined by the reading separator, and a
                // role whose part is missing shows a volume of 0.
                if (source!.Members.Count > 1)
                {
                    var split = source.Spec.Body.Split;
                    baseLines.Add(new DeskPlateLine(CadTexts["Design.HandStamp.Base.MemberVolumes"], string.Join(CadTexts["Design.HandStamp.Arg.ReadingSeparator"], source.Members.Select(r => CadTexts.Format("Design.HandStamp.Base.MemberVolume", HandStampRoleName(r, split), HstMm3(source.Part(r)?.Volume ?? 0)))), "Design.HandStamp.Base.Volume"));
                }
                else if (source.Solid is { } srcSolid)
                {
                    // A single-member source falls back to the whole solid; if `Solid` is null, no
                    // volume line is added.
                    baseLines.Add(new DeskPlateLine(CadTexts["Design.HandStamp.Base.Volume"], HstMm3(srcSolid.Volume) + " mm³", "Design.HandStamp.Base.Volume"));
                }
                // `HstLayerLine` can return null, in which case the face status line is simply
                // omitted.
                var fgLine = HstLayerLine(source, "face", "Design.HandStamp.Base.Status");
                if (fgLine != null) baseLines.Add(fgLine);
            }
            // The rule notice always comes first, followed by the optional source notice.
            vm.SetBlock("base-readout", HstReadout("base-readout", baseLines,
                new[] { new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.HandStamp.Base.Rule"], "Design.HandStamp.Base.Rule") }.Concat(baseNotices).ToArray()));
            RefreshHandStampHandleBlock(vm, values, source, baseNotices);

            var paperLines = new List<DeskPlateLine>();
            var paperNotices = new List<DeskPlateNotice>
            {
                new(PpNoticeKind.Info, CadTexts["Design.HandStamp.Paper.Rule"], "Design.HandStamp.Paper.Rule"),
            };
            var rel = source?.Relations;
            if (rel != null)
            {
                var rp = rel.Paper;
                // Only a Known paper reference yields the face, material and coverage lines plus
                // the ink note. Any other state yields a single face line, which reads Off for
                // `Off` and Unknown for everything else.
                if (rp.State == HandStampReferenceScope.Known)
                {
                    paperLines.Add(new DeskPlateLine(CadTexts["Design.HandStamp.Paper.Face"],
                        CadTexts.Format("Design.HandStamp.Paper.FaceValue", HandStampPhrase.Fg(rp.Gap), HandStampRender(HandStampProcess.GapClassName(rp.Class)),
                            rp.ErrorZ > 0 ? CadTexts.Format("Design.HandStamp.Paper.FaceError", HandStampPhrase.Fg(rp.ErrorZ), HandStampPhrase.Fg(rp.GapLo), HandStampPhrase.Fg(rp.GapHi)) : "",
                            CadTexts[rp.FaceOver ? "Design.HandStamp.Paper.FaceOver" : "Design.HandStamp.Paper.FaceNotOver"]), "Design.HandStamp.Paper.FaceLine"));
                    paperLines.Add(new DeskPlateLine(CadTexts["Design.HandStamp.Paper.Material"], HandStampRender(HandStampProcess.PaperMaterialText(rp)), "Design.HandStamp.Paper.MaterialLine"));
                    // The coverage label key is built from the `Coverage` value's text, so every
                    // possible value needs a matching `Design.HandStamp.Paper.Cov.*` resource.
                    paperLines.Add(new DeskPlateLine(CadTexts["Design.HandStamp.Paper.Coverage"], CadTexts.Format("Design.HandStamp.Paper.CoverageValue", CadTexts[$"Design.HandStamp.Paper.Cov.{rp.Coverage}"], HstMm3(rp.InkArea)), "Design.HandStamp.Paper.Coverage"));
                    paperNotices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.HandStamp.Paper.InkNote"], "Design.HandStamp.Paper.InkNote"));
                }
                else
                {
                    paperLines.Add(new DeskPlateLine(CadTexts["Design.HandStamp.Paper.Face"], CadTexts[rp.State == HandStampReferenceScope.Off ? "Design.HandStamp.Paper.Off" : "Design.HandStamp.Paper.Unknown"], "Design.HandStamp.Paper.FaceLine"));
                }
            }
            vm.SetBlock("paper-readout", HstReadout("paper-readout", paperLines,
                paperNotices.Concat(baseNotices).ToArray()));
            RefreshHandStampPathBlock(vm, source, baseNotices);

            var obsLines = new List<DeskPlateLine>();
            var obsRel = source?.Relations;
            if (obsRel != null)
            {
                var row = obsRel.ObstacleRow;
                // Without an obstacle row, the text depends on whether the "ob" reference is
                // switched on in the values: on gives Unknown, off gives Off. No line appears when
                // `Relations` is null.
                var ot = row != null
                    ? HandStampRender(HandStampProcess.ObstacleText(row))
                    : CadTexts[(HandStampParameterResolver.RefOn(values, "ob") ? "Design.HandStamp.Obs.Unknown" : "Design.HandStamp.Obs.Off")];
                obsLines.Add(new DeskPlateLine(CadTexts["Design.HandStamp.Obs.Whole"], ot, "Design.HandStamp.Obs.Whole"));
            }
            var obsNotices = new List<DeskPlateNotice>
            {
                new(PpNoticeKind.Info, CadTexts["Design.HandStamp.Obs.Rule"], "Design.HandStamp.Obs.Rule"),
            };
            // The "hn.use" flag defaults to false, so the hand notice appears only when it is
            // explicitly set.
            if (HandStampParameterResolver.Flag(values, "hn.use", false))
            {
                obsNotices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.HandStamp.Obs.Hand"], "Design.HandStamp.Obs.Hand"));
            }
            vm.SetBlock("obs-readout", HstReadout("obs-readout", obsLines,
                obsNotices.Concat(baseNotices).ToArray()));

            var raw = HandStampRawInputs();
            var official = HandStampOfficialGeometry();
            // Builds one evidence entry per evidence kind, keyed with ordinal comparison. Each
            // entry is null without a source. When raw inputs or official geometry exist, the
            // entry is recomputed with `RecordState`; otherwise it is the evaluation's stored
            // evidence, which is null when that kind is absent.
            var evidence = HandStampTemplateDefinition.EvidenceKinds.ToDictionary(
                k => k,
                kind => source != null
                    ? (raw.Count > 0 || official != null
                        ? HandStampParameterResolver.RecordState(values, source.Facts, kind, raw, official?.Item1, official?.Item2)
                        : source.Evidence.GetValueOrDefault(kind))
                    : null,
                StringComparer.Ordinal);
            var statusRead = HstBlock("status-readout");
            // The status block is cleared before filling. `Caption` is assigned only when `Status`
            // is non-null; otherwise it keeps whatever `HstBlock` and `HstClear` leave.
            HstClear(statusRead);
            statusRead.Lines = new List<DeskPlateLine>(HandStampStatusLines(source, evidence, "Design.HandStamp.Check"));
            var statusState = source?.Status;
            if (statusState != null) statusRead.Caption = HandStampStatusLine(statusState);
            // The notice order is the status rule, then the unverified-real phrase (built with no
            // arguments), then the source notice.
            statusRead.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.HandStamp.Status.Rule"], "Design.HandStamp.Check.Rule"), new DeskPlateNotice(PpNoticeKind.Info, HandStampPhraseText("realUnverified", []), "Design.HandStamp.Check.RealUnverified"), }.Concat(baseNotices).ToArray();
            vm.SetBlock("status-readout", statusRead);

            var sectionRead = HstBlock("section-readout");
            HstClear(sectionRead);
            // Plane buttons appear only for a drawable source. The selected plane is styled "soft"
            // only while the view mode is also "section"; every other button is "ghost".
            if (source != null && source.Drawable)
            {
                var sc = source;
                sectionRead.Actions = new List<DeskPlateAction>(HandStampSection.PlaneIds.Select(id =>
                    new DeskPlateAction(CadTexts[$"Design.HandStamp.Section.{id}"], new RelayCommand(() => SetHandStampSection(id)), $"Design.HandStamp.Section.{id}", id == _hstSection && _hstViewMode == "section" ? "soft" : "ghost", "")));
                // `Plane` can return null for the stored `_hstSection`; the buttons then remain,
                // but no current-plane line or figure is shown.
                var sp = HandStampSection.Plane(sc, _hstSection);
                if (sp != null)
                {
                    sectionRead.Lines = new List<DeskPlateLine>
                    {
                        new DeskPlateLine(CadTexts["Design.HandStamp.Section.Current"],
                            CadTexts.Format("Design.HandStamp.Section.CurrentValue", CadTexts[$"Design.HandStamp.Section.{sp.Id}"], sp.Axis.ToString(), HstMm3(sp.SourceC)),
                            "Design.HandStamp.Section.CurrentLine"),
                    };
                    // The figure builder also returns the accent and muted colours used to draw
                    // it.
                    sectionRead.Figure = HandStampSectionFigure(sc, sp, out var fgColor, out var fbColor);
                    sectionRead.FigureAccent = fgColor;
                    sectionRead.FigureMuted = fbColor;
                    sectionRead.FigureCaption = CadTexts["Design.HandStamp.Section.FigureCaption"];
                }
            }
            sectionRead.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.HandStamp.Section.Rule"], "Design.HandStamp.Section.Rule") }.Concat(baseNotices).ToArray();
            vm.SetBlock("section-readout", sectionRead);

            var poseRead = HstBlock("pose-readout");
            HstClear(poseRead);
            var poseLines = new List<DeskPlateLine>();
            // One pose line is added per output of the shown instance; this block never receives
            // the source notice.
            if (shown != null)
            {
                foreach (var o in shown.Outputs)
                {
                    poseLines.Add(new DeskPlateLine(HandStampRoleName(shown, o.Role), HandStampPoseText(shown, o.Role), $"Design.HandStamp.Pose.{o.Role}"));
                }
            }
            if (source != null && source.Drawable)
            {
                var advice = HandStampAdviceText(source, "body");
                if (advice != null) poseLines.Add(new DeskPlateLine(CadTexts["Design.HandStamp.Pose.Advice"], advice, "Design.HandStamp.Pose.Advice"));
                // Handle advice is added only when the member list contains the exact string
                // "handle".
                if (source != null && source.Drawable && System.Linq.Enumerable.Contains(source.Members, "handle"))
                {
                    var hadvice = HandStampAdviceText(source, "handle");
                    if (hadvice != null) poseLines.Add(new DeskPlateLine(CadTexts["Design.HandStamp.Pose.HandleAdvice"], hadvice, "Design.HandStamp.Pose.HandleAdvice"));
                }
                var holeBridge = HandStampHoleBridgeText(source);
                if (holeBridge != null) poseLines.Add(new DeskPlateLine(CadTexts["Design.HandStamp.Pose.HoleBridge"], holeBridge, "Design.HandStamp.Pose.HoleBridge"));
                // The layout line appears only for more than one member, listing each print slot's
                // role and formatted size.
                if (source != null && source.Drawable && source.Members is { Count: > 1 })
                {
                    var lay = source;
                    poseLines.Add(new DeskPlateLine(CadTexts["Design.HandStamp.Pose.Layout"], string.Join(CadTexts["Design.HandStamp.Arg.ReadingSeparator"], HandStampPrintSlots(lay).Select(slot => CadTexts.Format("Design.HandStamp.Pose.LayoutSlot", HandStampRoleName(slot.Role, lay.Spec.Body.Split), HstT3(slot.Size)))), "Design.HandStamp.Pose.Layout"));
                }
            }
            // The device line is requested even when `source` is null; a null result is skipped.
            var devLine = HstLayerLine(source, "mfg", "Design.HandStamp.Pose.Device");
            if (devLine != null) poseLines.Add(devLine);
            poseRead.Lines = poseLines;
            poseRead.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.HandStamp.Pose.Rule"], "Design.HandStamp.Pose.Rule") };
            vm.SetBlock("pose-readout", poseRead);

            // `DraftErrors?.Count == 0` is false when `_hstEdit` or `DraftErrors` is null (null
            // compared with 0). Linking is therefore enabled only for a valid source, no raw
            // inputs and a draft known to have zero errors.
            var acceptable = source != null && source.IsValid && raw.Count == 0 && _hstEdit?.DraftErrors?.Count == 0;
            foreach (var kind in HandStampTemplateDefinition.EvidenceKinds)
            {
                var id = $"{kind}-record";
                var read = HstBlock(id);
                HstClear(read);
                // A kind counts as recorded only when its "{kind}.st" choice is exactly "rec".
                var isRecord = ChoiceText(values, $"{kind}.st") == "rec";
                // With no evidence entry, a placeholder is used: "incomplete" for a recorded kind
                // and "unverified" otherwise, with empty change and condition lists.
                var ev = evidence[kind] ?? new HandStampEvidence(kind, isRecord ? "incomplete" : "unverified", Array.Empty<HandStampEvidenceChange>(), Array.Empty<(string, string, string)>(), "", "", null);
                var lines = new List<DeskPlateLine>
                {
                    new(HandStampResolve(HandStampParameterResolver.ResourceKey($"rec.{kind}"), HandStampTemplateDefinition.RecordName(kind)), HandStampEvidenceText(ev, true), $"Design.HandStamp.Record.{kind}.State"),
                };
                if (isRecord)
                {
                    var linkInfo = HandStampParameterResolver.T(values, $"{kind}.lk");
                    // The link line is shown only when the link text is non-null and non-empty.
                    if (linkInfo != null && linkInfo.Length > 0) lines.Add(new DeskPlateLine(CadTexts["Design.HandStamp.Evidence.Link"], linkInfo, $"Design.HandStamp.Record.{kind}.LinkInfo"));
                }
                if (isRecord) lines.Add(new DeskPlateLine(CadTexts["Design.HandStamp.Evidence.Snapshot"], HandStampArgumentText(HandStampParameterResolver.RecordConditionText(values, kind)), $"Design.HandStamp.Record.{kind}.Snapshot"));
                read.Lines = lines;
                var actions = new List<DeskPlateAction>();
                // An unrecorded kind offers Link, while a recorded kind in stale, incomplete or
                // oldrule state offers Relink. Both commands are null unless `acceptable`, which
                // shows the disabled text. Unlink is always listed but has a command only for a
                // recorded kind.
                if (!isRecord)
                {
                    actions.Add(new DeskPlateAction(CadTexts["Design.HandStamp.Evidence.LinkAction"], acceptable ? new RelayCommand(() => LinkHandStampRecord(kind)) : null, $"Design.HandStamp.Record.{kind}.Link", "soft", CadTexts["Design.HandStamp.Evidence.LinkDisabled"]));
                }
                else if (ev.State is "stale" or "incomplete" or "oldrule")
                {
                    actions.Add(new DeskPlateAction(CadTexts["Design.HandStamp.Evidence.Relink"], acceptable ? new RelayCommand(() => RelinkHandStampRecord(kind)) : null, $"Design.HandStamp.Record.{kind}.Relink", "soft", CadTexts["Design.HandStamp.Evidence.LinkDisabled"]));
                }
                actions.Add(new DeskPlateAction(CadTexts["Design.HandStamp.Evidence.Unlink"], isRecord ? new RelayCommand(() => UnlinkHandStampRecord(kind)) : null, $"Design.HandStamp.Record.{kind}.Unlink", "ghost", CadTexts["Design.HandStamp.Evidence.UnlinkDisabled"]));
                read.Actions = actions;
                var notices = new List<DeskPlateNotice>
                {
                    new(PpNoticeKind.Info, CadTexts[$"Design.HandStamp.Record.Rule.{kind}"], $"Design.HandStamp.Record.{kind}.Rule"),
                };
                // The relink warning covers stale and incomplete only; oldrule offers Relink
                // without this warning.
                if (ev.State is "stale" or "incomplete")
                {
                    notices.Add(new DeskPlateNotice(PpNoticeKind.Warning, CadTexts["Design.HandStamp.Evidence.RelinkHint"], $"Design.HandStamp.Record.{kind}.RelinkHint"));
                }
                read.Notices = notices;
                vm.SetBlock(id, read);
            }
        }
    }
}
