/*
 * Fills the napkin ring settings panel from the latest evaluation and the current parameter
 * values. RefreshNapkinRingMoldBlocks rebuilds the full readout blocks: ring, root, relief,
 * reference, status, pose, and one record block per evidence kind. Several of those blocks get
 * their lines, notices and action buttons. RefreshNapkinRingGroupHints writes a one-line status
 * string for each group, using many of the same block ids. Both methods address blocks on the view
 * model by string id, so an id used in one method must match the id used in the other and in the
 * panel definition.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.NapkinRing;
using System;
using System.Collections.Generic;
namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Readout lines come from source and values. The current, pending and shown arguments are only
    /// used to build the shared source notice.
    /// </summary>
    private void RefreshNapkinRingMoldBlocks(TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values, NapkinRingEvaluation? current, bool pending,
        NapkinRingEvaluation? source, CadPartSetTemplateInstance? shown)
    {
        // The notice is computed once; okA is either empty or holds just that one notice. It is
        // appended to the ring, root, relief, reference and pose blocks, but not to the status or
        // record blocks.
        var srcNote = NapkinRingSourceNotice(current, pending, source, shown, "mold");
        var okA = srcNote is null ? Array.Empty<DeskPlateNotice>() : new[] { srcNote };
        // This is false when _nkrEdit is null, when DraftErrors is null, or when DraftErrors holds
        // any entry. It gates the bore suggestion and every Link action.
        bool okMold = (_nkrEdit?.DraftErrors is { Count: 0 });
        // This is the disabled-reason text shown on the Link and bore buttons while the draft
        // still has errors.
        var molWait = NkrT("Design.NapkinRing.Panel.DraftFirst");
        var molDm  = source?.Dims;
        var molRd  = new List<DeskPlateLine>();
        // The wall line needs both dims and a drawable source. Without them the block is still
        // set, with its rule notice and an empty line list.
        if (molDm is { } && source is { Drawable: true })
                molRd.Add(new(NkrT("Design.NapkinRing.Ring.Wall"),
                                NkrF("Design.NapkinRing.Ring.WallValue", NkrMm3(molDm.WallMeasured)),
                                "Design.NapkinRing.Ring.Wall"));
        vm.SetBlock("ring-readout", NkrReadout("ring-readout", molRd,
                [new DeskPlateNotice(PpNoticeKind.Info, NkrT("Design.NapkinRing.Ring.Rule"), "Design.NapkinRing.Ring.Rule"), .. okA]));

        var molRo  = new List<DeskPlateLine>();
        // In plain mode, or without dims, the root block keeps no lines; only its notice text
        // changes below.
        if (!NapkinRingParameterResolver.IsPlain(values) && molDm is { })
        {
            // NeckCapped only chooses the format key; both keys receive the same three arguments.
            if (molDm.Neck is { } nk) molRo.Add(new(
                NkrT("Design.NapkinRing.Root.Neck"),
                NkrF(molDm.NeckCapped ? "Design.NapkinRing.Root.NeckCapped"
                                 : "Design.NapkinRing.Root.NeckValue",
                     NkrMm(nk), NkrMm(NapkinRingParameterResolver.N(values, "q.rw")),
                    NapkinRingParameterResolver.R(4d, 2)),
                "Design.NapkinRing.Root.Neck"));
            if (molDm.NeckTop is { } nkt) molRo.Add(new(NkrT("Design.NapkinRing.Root.NeckTop"),
                                                       NkrF("Design.NapkinRing.Root.NeckTopValue", NkrMm(nkt)),
                                                       "Design.NapkinRing.Root.NeckTop"));
            // A join produces two lines: its own area and volume, then the witness area and volume
            // followed by the witness bounds X0, X1, Y0, Y1.
            if (molDm.Join is { } jp)
            {
                molRo.Add(new(NkrT("Design.NapkinRing.Root.Join"),
                                   NkrF("Design.NapkinRing.Root.JoinValue", NkrMm(jp.Area),
                                            NapkinRingParameterResolver.R(jp.Volume, 1)),
                                   "Design.NapkinRing.Root.Join"));
                molRo.Add(new(NkrT("Design.NapkinRing.Root.Witness"),
                                   NkrF("Design.NapkinRing.Root.WitnessValue", NkrMm(jp.WitnessArea),
                                            NapkinRingParameterResolver.R(jp.WitnessVolume, 1),
                                            NkrMm(jp.Witness.X0), NkrMm(jp.Witness.X1), NkrMm(jp.Witness.Y0), NkrMm(jp.Witness.Y1)),
                                   "Design.NapkinRing.Root.Witness"));
            }
            // The at-root wording is used only when ResidualRoot exists and sits more than 1e-7
            // below q.tp. For example, with q.tp = 2 and a root of 1.9999999, the root is not
            // below 1.9999999, so the plain residual value is shown.
            if (molDm.Residual is { } rs)
                molRo.Add(new(NkrT("Design.NapkinRing.Root.Residual"),
                    molDm.ResidualRoot is { } rr && rr < NapkinRingParameterResolver.N(values, "q.tp") - 1e-7
                        ? NkrF("Design.NapkinRing.Root.ResidualAtRoot", NkrMm(rs), NkrMm(rr))
                        : NkrF("Design.NapkinRing.Root.ResidualValue", NkrMm(rs)),
                    "Design.NapkinRing.Root.Residual"));
        }
        // When plain, the notice text switches to the dormant message while its tag stays the
        // root-rule key.
        vm.SetBlock("root-readout", NkrReadout("root-readout", molRo,
                [new DeskPlateNotice(PpNoticeKind.Info, NkrT(NapkinRingParameterResolver.IsPlain(values)
                        ? "Design.NapkinRing.Plaque.Dormant" : "Design.NapkinRing.Root.Rule"), "Design.NapkinRing.Root.Rule"),
                 .. okA]));

        // The polarity line is always present, even in plain mode. The residual line below is
        // added only when not plain and a residual exists.
        var molRr = new List<DeskPlateLine>{ new(
                NkrT("Design.NapkinRing.Relief.Polarity"),
                NapkinRingChoiceName("k.pol", NapkinRingParameterResolver.Polarity(values)),
                "Design.NapkinRing.Relief.Polarity") };
        if (!NapkinRingParameterResolver.IsPlain(values) && molDm?.Residual is { } r3)
            molRr.Add(new(NkrT("Design.NapkinRing.Relief.Residual"),
                NkrF("Design.NapkinRing.Relief.ResidualValue", NkrMm3(r3)),
                "Design.NapkinRing.Relief.Residual"));
        vm.SetBlock("relief-readout", NkrReadout("relief-readout", molRr,
                [new DeskPlateNotice(
                            PpNoticeKind.Info, NkrT("Design.NapkinRing.Relief.Rule"), "Design.NapkinRing.Relief.Rule"),
                 .. okA]));

        var molTr = new List<DeskPlateLine>();
        // Reference lines require a drawable source with a status. They are added in a fixed
        // order: model, target, the current-path line, then path and real.
        if (source is { Drawable: true } && source.Status is { } cur)
        {
            foreach (var jn in new[] { "model", "tgt" })
                if (cur.Has(jn))
                {
                    var det = NapkinRingStatusDetail(cur, jn);
                    // The target detail is wrapped with the gap text only when the target relation
                    // has a non-null Gap. NominalOnly chooses the nominal wording.
                    if (jn == "tgt" && source.Relations?.Target is { Gap: { } tg } tgs)
                        det = NkrF(tgs.NominalOnly ? "Design.NapkinRing.Ref.TargetGapNominal"
                                                   : "Design.NapkinRing.Ref.TargetGap",
                                   det, NapkinRingParameterResolver.G(tg));
                    molTr.Add(new(NapkinRingLayerName(jn), det, "Design.NapkinRing.Ref." + jn));
                }
            // NapkinRingCurrentProgress is scaled from percent to a fraction, so 50 becomes 0.5
            // for PathAtText.
            if (source.Relations is { })
                molTr.Add(new(NkrT("Design.NapkinRing.Ref.Now"),
                              NapkinRingArgumentText(source.PathAtText(NapkinRingCurrentProgress / 100.0, false)),
                              "Design.NapkinRing.Ref.Now"));
            if (cur.Has("path")) molTr.Add(new(NapkinRingLayerName("path"), NapkinRingStatusDetail(cur, "path"), "Design.NapkinRing.Ref.path"));
            if (cur.Has("real")) molTr.Add(new(NapkinRingLayerName("real"), NapkinRingStatusDetail(cur, "real"), "Design.NapkinRing.Ref.real"));
        }

        // The rule notice is always first. The demo and unknown-source notices apply only when the
        // "nk" reference is on, and the off notice only when it is off.
        var molNt = new List<DeskPlateNotice> { new(PpNoticeKind.Info, NkrT("Design.NapkinRing.Ref.Rule"), "Design.NapkinRing.Ref.Rule") };
        if (NapkinRingParameterResolver.RefOn(values, "nk")
                && NapkinRingParameterResolver.Source(values, "nk") == "demo")
            molNt.Add(new DeskPlateNotice(PpNoticeKind.Info, NkrT("Design.NapkinRing.Ref.Demo"), "Design.NapkinRing.Ref.Demo"));
        if (NapkinRingParameterResolver.RefOn(values, "nk")
                && !NapkinRingParameterResolver.SourceKnown(NapkinRingParameterResolver.Source(values, "nk")))
            molNt.Add(new DeskPlateNotice(PpNoticeKind.Warning, NkrT("Design.NapkinRing.Ref.Unknown"), "Design.NapkinRing.Ref.Unknown"));
        if (!NapkinRingParameterResolver.RefOn(values, "nk"))
            molNt.Add(new DeskPlateNotice(PpNoticeKind.Info, NkrT("Design.NapkinRing.Ref.Off"), "Design.NapkinRing.Ref.Off"));

        var molRef = NkrReadout("ref-readout", molTr, [.. molNt, .. okA]);
        // The bore button is always listed but gets a command only when the draft is error-free
        // and BoreSuggest returns a value. Its disabled reason tells apart "no suggestion" (draft
        // fine) from "draft first".
        bool molBore = okMold && NapkinRingFixes.BoreSuggest(values, null) is { };
        molRef.Actions = [new DeskPlateAction(NkrT("Design.NapkinRing.Ref.BoreSuggest"),
                    molBore ? new AsyncRelayCommand(AskNapkinRingBoreSuggestionAsync) : null,
                    "Design.NapkinRing.Ref.BoreSuggest", "soft",
                    okMold ? NkrT("Design.NapkinRing.Ref.BoreSuggestNone") : molWait)];
        vm.SetBlock("ref-readout", molRef);
        // The status block carries no source notice. It warns when source is null or not drawable,
        // and otherwise has no notices.
        vm.SetBlock("status-readout", NkrReadout("status-readout", NapkinRingStatusLines(source, "Design.NapkinRing.Check"),
                source is not { Drawable: true }
                    ? [new DeskPlateNotice(PpNoticeKind.Warning, NkrT("Design.NapkinRing.Check.NoSolid"), "Design.NapkinRing.Check.NoSolid")]
                    : Array.Empty<DeskPlateNotice>()));

        var molPz = new List<DeskPlateLine>();
        // Pose lines also require a mesh. A recommended advice row is marked with a leading star.
        if (source is { Drawable: true, Mesh: { } })
        {
            foreach (var ra in NapkinRingOutput.Advice(source))
                molPz.Add(new((ra.Recommended ? "★ " : "") + NapkinRingPoseName(ra.Pose),
                            NapkinRingArgumentText(NapkinRingOutput.AdviceRow(ra)),
                            "Design.NapkinRing.Pose.Advice." + ra.Pose));
            // The envelope and the device fit are both computed from the same pose and out.rot
            // values, so the fits/out wording matches the envelope shown.
            var env = source.OutputEnvelope(NapkinRingParameterResolver.Pose(values),
                        NapkinRingParameterResolver.N(values, "out.rot"));
            var dev = NapkinRingCurrentDevice();
            molPz.Add(new(NkrT("Design.NapkinRing.Pose.Envelope"),
                        NkrF(source.FitsDevice(dev, NapkinRingParameterResolver.Pose(values), NapkinRingParameterResolver.N(values, "out.rot"))
                                ? "Design.NapkinRing.Pose.EnvelopeFits" : "Design.NapkinRing.Pose.EnvelopeOut",
                             NkrT3(env), dev.Id),
                        "Design.NapkinRing.Pose.Envelope"));
        }
        // The rule notice text here comes from NapkinRingStatusText rather than NkrT, passed
        // through the argument formatter.
        vm.SetBlock("pose-readout", NkrReadout("pose-readout", molPz,
                [new DeskPlateNotice(PpNoticeKind.Info, NapkinRingArgumentText(NapkinRingStatusText.T("nko.note")), "Design.NapkinRing.Pose.Rule"),
                 .. okA]));

        // Each evidence kind gets a block with id evK + "-record". RefreshNapkinRingGroupHints
        // sets its hint under the same id.
        foreach (var evK in NapkinRingTemplateDefinition.EvidenceKinds)
        {
            // ev is null when there is no source or no evidence for this kind; in that case the
            // State line is left out.
            var ev = source?.Evidence.GetValueOrDefault(evK);
            var evSt = ChoiceText(values, evK + ".st");
            var evLines = new List<DeskPlateLine>();
            if (ev is { }) evLines.Add(new(NkrT("Design.NapkinRing.Record.State"),
                                            NapkinRingEvidenceText(ev, true),
                                            "Design.NapkinRing.Record." + evK + ".State"));
            evLines.AddRange(NapkinRingRecordLines(values, evK));
            var evBlock = NkrReadout(evK + "-record", evLines,
                    [new DeskPlateNotice(PpNoticeKind.Info, NkrT("Design.NapkinRing.Record.Rule"), "Design.NapkinRing.Record." + evK + ".Rule")]);
            // Relink is enabled only for the states stale, incomplete and oldrule. Unlink is
            // enabled only when the kind's ".st" choice is "rec", and Link only when okMold.
            bool evRelink = ev?.State is "stale" or "incomplete" or "oldrule";
            evBlock.Actions =
            [
                new DeskPlateAction(NkrT("Design.NapkinRing.Record.LinkAction"),
                    okMold ? new RelayCommand(() => LinkNapkinRingRecord(evK)) : null,
                    "Design.NapkinRing.Record." + evK + ".Link", "soft", molWait),
                new DeskPlateAction(NkrT("Design.NapkinRing.Record.Relink"),
                    evRelink ? new RelayCommand(() => RelinkNapkinRingRecord(evK)) : null,
                    "Design.NapkinRing.Record." + evK + ".Relink", "ghost", ""),
                new DeskPlateAction(NkrT("Design.NapkinRing.Record.Unlink"),
                    evSt == "rec" ? new RelayCommand(() => UnlinkNapkinRingRecord(evK)) : null,
                    "Design.NapkinRing.Record." + evK + ".Unlink", "ghost", ""),
            ];
            vm.SetBlock(evK + "-record", evBlock);
        }
    }

    /// <summary>
    /// Writes only short status strings. Unlike the readout method, it works mostly from values,
    /// and uses source only for the neck and evidence state.
    /// </summary>
    private void RefreshNapkinRingGroupHints(TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        NapkinRingEvaluation? source, CadPartSetTemplateInstance? shown)
    {
        bool ellipse = NapkinRingParameterResolver.IsEllipse(values);
        bool plain = NapkinRingParameterResolver.IsPlain(values);
        vm.SetBlockStatus("style-readout", NapkinRingStyleName(NapkinRingParameterResolver.Style(values)));
        // The first number is h.A for an ellipse and h.D for a circle. h.B and r.L are passed in
        // both cases; the chosen format key decides which numbers appear.
        vm.SetBlockStatus("bore-readout", NkrF(ellipse ? "Design.NapkinRing.Group.BoreEllipse" : "Design.NapkinRing.Group.BoreCircle",
            NapkinRingParameterResolver.R(NapkinRingParameterResolver.N(values, ellipse ? "h.A" : "h.D"), 2),
            NapkinRingParameterResolver.R(NapkinRingParameterResolver.N(values, "h.B"), 2),
            NapkinRingParameterResolver.R(NapkinRingParameterResolver.N(values, "r.L"), 2)));
        vm.SetBlockStatus("plaque-readout", plain ? NkrT("Design.NapkinRing.Group.Dormant")
            : NkrF("Design.NapkinRing.Group.Plaque", NapkinRingParameterResolver.R(NapkinRingParameterResolver.N(values, "q.W"), 2),
                                                     NapkinRingParameterResolver.R(NapkinRingParameterResolver.N(values, "q.H"), 2)));
        vm.SetBlockStatus("preset", NapkinRingMatchingPreset(values) ?? NkrT("Design.NapkinRing.Panel.Custom"));
        // Checks go in order: plain gives dormant, a disabled name gives name-off, non-empty text
        // gives name-on with that text, and otherwise name-empty.
        vm.SetBlockStatus("name-readout", plain ? NkrT("Design.NapkinRing.Group.Dormant")
            : !NapkinRingParameterResolver.NameEnabled(values) ? NkrT("Design.NapkinRing.Group.NameOff")
            : NapkinRingParameterResolver.NameText(values).Length > 0
                ? NkrF("Design.NapkinRing.Group.NameOn", NapkinRingParameterResolver.NameText(values))
                : NkrT("Design.NapkinRing.Group.NameEmpty"));
        vm.SetBlockStatus("lay-readout", NapkinRingChoiceName("lay", NapkinRingParameterResolver.Layout(values)));
        // A null item list counts as zero items rather than failing.
        vm.SetBlockStatus("art-source", plain ? NkrT("Design.NapkinRing.Group.Dormant")
            : NapkinRingParameterResolver.ArtOn(values) ? NkrF("Design.NapkinRing.Group.Items", (NapkinRingParameterResolver.Items(values) ?? Array.Empty<CookieCutterItem>()).Count) : NkrT("Design.NapkinRing.Group.Off"));
        vm.SetBlockStatus("trace-readout", NkrT(NapkinRingParameterResolver.Flag(values, "tr.use", false)
            ? "Design.NapkinRing.Group.TraceShown" : "Design.NapkinRing.Group.TraceHidden"));
        vm.SetBlockStatus("ring-readout", NapkinRingParameterResolver.RoundOn(values)
            ? NkrF("Design.NapkinRing.Group.RingRound", NapkinRingParameterResolver.R(NapkinRingParameterResolver.N(values, "r.t"), 2), NapkinRingParameterResolver.R(NapkinRingParameterResolver.N(values, "r.rf"), 2))
            : NkrF("Design.NapkinRing.Group.Ring", NapkinRingParameterResolver.R(NapkinRingParameterResolver.N(values, "r.t"), 2)));
        // When not plain and no neck has been computed, the hint is an empty string.
        vm.SetBlockStatus("root-readout", plain ? NkrT("Design.NapkinRing.Group.Dormant")
            : source?.Dims?.Neck is { } nk ? NkrF("Design.NapkinRing.Group.Neck", NkrMm(nk)) : "");
        // The depth shown is k.d for negative relief and k.h otherwise, rounded to three decimals.
        vm.SetBlockStatus("relief-readout", plain ? NkrT("Design.NapkinRing.Group.Dormant")
            : NkrF("Design.NapkinRing.Group.Relief", NapkinRingChoiceName("k.pol", NapkinRingParameterResolver.Polarity(values)),
                NapkinRingParameterResolver.R(NapkinRingParameterResolver.N(values, NapkinRingParameterResolver.Neg(values) ? "k.d" : "k.h"), 3)));
        vm.SetBlockStatus("ref-readout", !NapkinRingParameterResolver.RefOn(values, "nk") ? NkrT("Design.NapkinRing.Group.NotUsed")
            : NapkinRingChoiceName("nk.src", NapkinRingParameterResolver.Source(values, "nk")));
        vm.SetBlockStatus("proc-readout", NkrT("Design.NapkinRing.Group.Proc"));
        vm.SetBlockStatus("pose-readout", NapkinRingPoseName(NapkinRingParameterResolver.Pose(values)));
        foreach (var evK in NapkinRingTemplateDefinition.EvidenceKinds)
        {
            var ev = source?.Evidence.GetValueOrDefault(evK);
            // The hint key is built from the evidence state, so a state of "stale" reads
            // "Design.NapkinRing.Record.Hint.stale". Missing evidence leaves the hint empty.
            vm.SetBlockStatus(evK + "-record", ev is { } ? NkrT("Design.NapkinRing.Record.Hint." + ev.State) : "");
        }
        // The summary uses the shown instance's env.x, env.y and env.z measurements, not the
        // evaluation. A missing key gives the dictionary default, and no shown instance gives an
        // empty string.
        vm.SetBlockStatus("summary", shown is { }
            ? NkrT3([shown.Measurements.GetValueOrDefault("env.x"), shown.Measurements.GetValueOrDefault("env.y"),
                    shown.Measurements.GetValueOrDefault("env.z")])
            : "");
    }

}
