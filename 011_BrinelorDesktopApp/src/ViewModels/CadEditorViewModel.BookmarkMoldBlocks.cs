/*
 * Rebuilds the mold-side readout blocks of the bookmark settings panel from the parameter values
 * and an evaluation, storing each finished block in the settings view model under a fixed id such
 * as "thin-readout" or "<kind>-record". Each block is a list of label/value lines plus notices,
 * built through the Bmk* formatting helpers. One optional source notice is appended to the thin,
 * slot, hole, relief, reference and pose blocks. The slot and hole blocks are set to null when
 * their variant does not apply. Action buttons get a command only when the edit draft has no
 * errors or the record state allows the action, and otherwise carry a disabled reason.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Templates;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using TorviNia.Geometry.Templates.Bookmark;
using TorviNia.HostContracts;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Every measured value is read from source; current, pending and shown are only passed on to
    /// BookmarkSourceNotice. Blocks are written in a fixed order (thin, slot, hole, relief,
    /// reference, status, pose, then one record block per evidence kind), and every id is set on
    /// every call, either to a readout or to null.
    /// </summary>
    private void RefreshBookmarkMoldBlocks(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        BookmarkEvaluation? current,
        bool pending,
        BookmarkEvaluation? source,
        CadPartSetTemplateInstance? shown)
    {
        // The "mold" notice may be null, so currentNotices holds zero or one entry and can be
        // spread into each notice list without a null check.
        var currentNotice = this.BookmarkSourceNotice(current, pending, source, shown, "mold");
        var currentNotices = currentNotice is null ? Array.Empty<DeskPlateNotice>() : new[] { currentNotice };
        // This is true only when an edit draft exists and its DraftErrors count is zero. A missing
        // draft gives false. It controls the link action and the gap suggestion.
        var canCancelRoute = this._bmkEdit?.DraftErrors is { Count: 0 };
        // This reason is shown on disabled actions whose state depends on the draft.
        var routeDisabled = BmkT("Design.Bookmark.Panel.DraftFirst");
        // Both ev and derived stay null when source is null. Every line below that needs them is
        // skipped in that case.
        var ev = source?.Dims;
        var derived = source?.Derived;
        var slip = BookmarkParameterResolver.IsS01(values);
        var slot = BookmarkParameterResolver.IsS03(values);

        // S01 thin: ramp to the neck.
        var thin = new List<DeskPlateLine>();
        // The ramp, join and neck lines appear only for non-S01 geometry, and only when both ramp
        // ends Y0 and Yj were derived. A missing Y0 or Yj drops all three lines.
        if (!slip && ev is not null && derived is not null
            && derived.Y0 is { } y0 && derived.Yj is { } yj)
        {
            thin.Add(new(BmkT("Design.Bookmark.Thin.Ramp"),
                BmkF("Design.Bookmark.Thin.RampValue",
                    BmkMm(y0), BmkMm(yj), BmkMm(ev.Ts), BmkMm(ev.Th)),
                "Design.Bookmark.Thin.Ramp"));
            if (ev.JoinArea is { } join)
            {
                thin.Add(new(BmkT("Design.Bookmark.Thin.Join"),
                    BmkF("Design.Bookmark.Thin.JoinValue", BmkMm(join)),
                    "Design.Bookmark.Thin.Join"));
            }
            if (derived.Neck is { } neck)
            {
                // The neck value uses the capped or the plain format depending on ev.NeckCapped.
                // Both formats receive the neck size and the rounded 4.0 figure.
                thin.Add(new(BookmarkDerivedName("d.neck"),
                    BmkF(ev.NeckCapped
                            ? "Design.Bookmark.Thin.NeckCapped"
                            : "Design.Bookmark.Thin.NeckValue",
                        BmkMm(neck), BookmarkParameterResolver.R(4.0)),
                    "Design.Bookmark.Thin.Neck"));
            }
        }

        // The total height line does not depend on the slip check, so it also appears for S01
        // whenever ZTop is known.
        if (ev?.ZTop is { } zTop)
        {
            thin.Add(new(BmkT("Design.Bookmark.Thin.Total"),
                BmkF("Design.Bookmark.Thin.TotalValue", BmkMm(zTop)),
                "Design.Bookmark.Thin.Total"));
        }

        // BmkLayerLine may return null. The status line is added only when it exists.
        var thinStatus = BmkLayerLine(source, "str", "Design.Bookmark.Thin.Status");
        if (thinStatus is not null)
        {
            thin.Add(thinStatus);
        }

        // The rule text switches with slip, but its id stays "Design.Bookmark.Thin.Rule", so the
        // notice keeps one identity across the variants.
        vm.SetBlock("thin-readout", BmkReadout("thin-readout", thin,
            [
                new DeskPlateNotice(PpNoticeKind.Info,
                    BmkT(slip
                        ? "Design.Bookmark.Thin.RuleSlip"
                        : "Design.Bookmark.Thin.Rule"),
                    "Design.Bookmark.Thin.Rule"),
                .. currentNotices,
            ]));

        // S03 slot: bar width, centres and tether.
        if (slot)
        {
            var slotLines = new List<DeskPlateLine>();
            // All five derived values must be present. If any one is null, the block shows only
            // the status line.
            if (derived is not null
                && derived.A is { } width
                && derived.Yu is { } yu
                && derived.Yl is { } yl
                && derived.Tip is { } tip
                && derived.Free is { } free)
            {
                // A non-finite width, such as NaN or infinity, suppresses all six slot lines, not
                // only the strip line.
                if (double.IsFinite(width))
                {
                    // Each value line pairs a derived measure with its limit from values, rounded
                    // by R. For example, the strip width is shown against u.amin and the tail
                    // against u.tmin.
                    slotLines.Add(new(BookmarkDerivedName("d.a"),
                        BmkF("Design.Bookmark.Slot.StripValue", BmkMm3(width),
                            BookmarkParameterResolver.R(
                                BookmarkParameterResolver.N(values, "u.amin"))),
                        "Design.Bookmark.Slot.Strip"));
                    slotLines.Add(new(BookmarkDerivedName("d.Yu"),
                        BmkF("Design.Bookmark.Plaque.YValue", BmkMm(yu)),
                        "Design.Bookmark.Slot.Yu"));
                    slotLines.Add(new(BookmarkDerivedName("d.Yl"),
                        BmkF("Design.Bookmark.Slot.TailValue", BmkMm(yl),
                            BookmarkParameterResolver.R(
                                BookmarkParameterResolver.N(values, "u.tmin"))),
                        "Design.Bookmark.Slot.Yl"));
                    slotLines.Add(new(BookmarkDerivedName("d.tip"),
                        BmkF("Design.Bookmark.Plaque.YValue", BmkMm(tip)),
                        "Design.Bookmark.Slot.Tip"));
                    slotLines.Add(new(BookmarkDerivedName("d.free"),
                        BmkF("Design.Bookmark.Slot.FreeValue", BmkMm(free),
                            BookmarkParameterResolver.R(
                                BookmarkParameterResolver.N(values, "u.Ls"))),
                        "Design.Bookmark.Slot.Free"));
                    slotLines.Add(new(BmkT("Design.Bookmark.Slot.TipGap"),
                        BmkF("Design.Bookmark.Slot.TipGapValue",
                            BookmarkParameterResolver.R(
                                BookmarkParameterResolver.N(values, "u.G"))),
                        "Design.Bookmark.Slot.TipGap"));
                }
            }

            var slotStatus = BmkLayerLine(source, "clip", "Design.Bookmark.Slot.Status");
            if (slotStatus is not null)
            {
                slotLines.Add(slotStatus);
            }

            // The slot block always carries the Pending warning before the rule, whether or not
            // any lines were built.
            vm.SetBlock("slot-readout", BmkReadout("slot-readout", slotLines,
                [
                    new DeskPlateNotice(PpNoticeKind.Warning,
                        BmkT("Design.Bookmark.Slot.Pending"),
                        "Design.Bookmark.Slot.Pending"),
                    new DeskPlateNotice(PpNoticeKind.Info,
                        BmkT("Design.Bookmark.Slot.Rule"),
                        "Design.Bookmark.Slot.Rule"),
                    .. currentNotices,
                ]));
        }
        else
        {
            // Null is passed instead of a readout, so a slot block from an earlier refresh is not
            // left showing for non-S03 values.
            vm.SetBlock("slot-readout", null);
        }

        // Through-hole edge margin (S01 only).
        if (!slip)
        {
            // The hole block exists only for S01. Other variants get null.
            vm.SetBlock("hole-readout", null);
        }
        else
        {
            var holeLines = new List<DeskPlateLine>();
            // The edge line needs the hole switched on and a measured HoleEdge. The value is
            // formatted with the rounded 1.5 figure.
            if (BookmarkParameterResolver.HoleOn(values) && ev?.HoleEdge is { } hEdge)
            {
                holeLines.Add(new(BmkT("Design.Bookmark.Hole.Edge"),
                    BmkF("Design.Bookmark.Hole.EdgeValue", BmkMm(hEdge),
                        BookmarkParameterResolver.R(1.5)),
                    "Design.Bookmark.Hole.Edge"));
            }

            vm.SetBlock("hole-readout", BmkReadout("hole-readout", holeLines,
                [
                    new DeskPlateNotice(PpNoticeKind.Info,
                        BmkT("Design.Bookmark.Hole.Rule"),
                        "Design.Bookmark.Hole.Rule"),
                    .. currentNotices,
                ]));
        }

        // Relief: negative polarity carries a residual floor.
        {
            // The polarity line is always present, so the relief block is never empty.
            var relief = new List<DeskPlateLine>
            {
                new(BmkT("Design.Bookmark.Relief.Polarity"),
                    BookmarkChoiceName("k.pol", BookmarkParameterResolver.Polarity(values)),
                    "Design.Bookmark.Relief.Polarity"),
            };
            // The residual floor is listed only for negative polarity, alongside the k.rmin limit.
            if (BookmarkParameterResolver.Neg(values) && derived?.Residual is { } resid)
            {
                relief.Add(new(BookmarkDerivedName("d.resid"),
                    BmkF("Design.Bookmark.Relief.ResidualValue", BmkMm3(resid),
                        BookmarkParameterResolver.R(
                            BookmarkParameterResolver.N(values, "k.rmin"))),
                    "Design.Bookmark.Relief.Residual"));
            }

            vm.SetBlock("relief-readout", BmkReadout("relief-readout", relief,
                [
                    new DeskPlateNotice(PpNoticeKind.Info,
                        BmkT(slip
                            ? "Design.Bookmark.Relief.RuleSlip"
                            : "Design.Bookmark.Relief.Rule"),
                        "Design.Bookmark.Relief.Rule"),
                    .. currentNotices,
                ]));
        }

        var reference = new List<DeskPlateLine>();
        // Reference lines need a drawable source with a status. Otherwise the block holds only
        // notices.
        if (source is not null && source.Drawable && source.Status is { } referenceStatus)
        {
            // The leads are listed in this fixed order. A lead that the status does not have is
            // skipped.
            string[] refLeads = { "str", "model", "tgt" };
            foreach (var lead in refLeads)
            {
                if (!referenceStatus.Has(lead))
                {
                    continue;
                }

                var detail = BookmarkStatusDetail(referenceStatus, lead);
                // For the target lead, cover text from the target layer is merged into the detail,
                // but only when the layer has a Top and the text is not empty.
                if (lead == "tgt"
                    && source.Relations?.Target is { } targetLayer
                    && targetLayer.Top is not null)
                {
                    var coverText = BookmarkReadout.CoverText(targetLayer);
                    if (!string.IsNullOrEmpty(coverText))
                    {
                        detail = BmkF("Design.Bookmark.Ref.TargetCover", detail,
                            BookmarkArgumentText(coverText));
                    }
                }

                // Each line id is "Design.Bookmark.Ref." followed by the lead, for example
                // "Design.Bookmark.Ref.tgt". WrapLabel lets long layer names wrap.
                reference.Add(new(BookmarkLayerName(lead), detail,
                    "Design.Bookmark.Ref." + lead)
                {
                    WrapLabel = true,
                });
            }

            // The thickness comes from source.Dims.Ts when it is available and falls back to the
            // b.ts parameter.
            if (derived.Cover is { } cover)
            {
                reference.Add(new(BookmarkDerivedName("d.cov"),
                    BmkF("Design.Bookmark.Ref.CoverValue",
                        BookmarkParameterResolver.G(cover),
                        BmkMm(source.Dims?.Ts
                            ?? BookmarkParameterResolver.N(values, "b.ts"))),
                    "Design.Bookmark.Ref.Cover"));
            }

            if (source.Relations is not null)
            {
                // The progress percentage is scaled to a fraction before lookup. For example, a
                // progress of 50 gives PathAtText(0.5).
                reference.Add(new(BmkT("Design.Bookmark.Ref.Now"),
                    BookmarkArgumentText(
                        source.PathAtText(this.BookmarkCurrentProgress / 100.0)),
                    "Design.Bookmark.Ref.Now"));
            }

            if (referenceStatus.Has("path"))
            {
                reference.Add(new(BookmarkLayerName("path"),
                    BookmarkStatusDetail(referenceStatus, "path"),
                    "Design.Bookmark.Ref.path")
                {
                    WrapLabel = true,
                });
            }

            if (referenceStatus.Has("real"))
            {
                reference.Add(new(BookmarkLayerName("real"),
                    BookmarkStatusDetail(referenceStatus, "real"),
                    "Design.Bookmark.Ref.real")
                {
                    WrapLabel = true,
                });
            }
        }

        // The rule notice always comes first. The checks below add demo, unknown-source,
        // clip-rigid or off notices depending on the "pg" reference settings.
        var referenceNotices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info,
                BmkT("Design.Bookmark.Ref.Rule"),
                "Design.Bookmark.Ref.Rule"),
        };
        if (BookmarkParameterResolver.RefOn(values, "pg")
            && BookmarkParameterResolver.Source(values, "pg") == "demo")
        {
            referenceNotices.Add(new(PpNoticeKind.Info,
                BmkT("Design.Bookmark.Ref.Demo"),
                "Design.Bookmark.Ref.Demo"));
        }

        // The demo check and this check can both fire when "demo" is not a known source. In that
        // case the Info and Warning notices both appear.
        if (BookmarkParameterResolver.RefOn(values, "pg")
            && !BookmarkParameterResolver.SourceKnown(
                BookmarkParameterResolver.Source(values, "pg")))
        {
            referenceNotices.Add(new(PpNoticeKind.Warning,
                BmkT("Design.Bookmark.Ref.Unknown"),
                "Design.Bookmark.Ref.Unknown"));
        }

        if (BookmarkParameterResolver.RefOn(values, "pg") && slot)
        {
            referenceNotices.Add(new(PpNoticeKind.Warning,
                BmkT("Design.Bookmark.Ref.ClipRigid"),
                "Design.Bookmark.Ref.ClipRigid"));
        }

        if (!BookmarkParameterResolver.RefOn(values, "pg"))
        {
            referenceNotices.Add(new(PpNoticeKind.Info,
                BmkT("Design.Bookmark.Ref.Off"),
                "Design.Bookmark.Ref.Off"));
        }

        // The source notice is placed after all reference notices.
        var referenceBlock = BmkReadout("ref-readout", reference,
            [.. referenceNotices, .. currentNotices]);

        // Because of short-circuit evaluation, GapSuggest is only called when the draft has no
        // errors.
        var canSuggest = canCancelRoute
            && BookmarkFixes.GapSuggest(values, this.BookmarkRawInputs()) is not null;

        // No action is offered while the "pg" reference is off or its source is unknown. Otherwise
        // there is one gap action: it is enabled when canSuggest is true, and its disabled text is
        // GapSuggestNone when the draft is fine or the draft reason when it is not.
        referenceBlock.Actions = !BookmarkParameterResolver.RefOn(values, "pg")
                || !BookmarkParameterResolver.SourceKnown(
                    BookmarkParameterResolver.Source(values, "pg"))
            ? Array.Empty<DeskPlateAction>()
            : new[]
            {
                new DeskPlateAction(
                    BmkT("Design.Bookmark.Ref.GapSuggest"),
                    canSuggest ? new AsyncRelayCommand(this.AskBookmarkGapSuggestionAsync) : null,
                    "Design.Bookmark.Ref.GapSuggest",
                    "soft",
                    canCancelRoute ? BmkT("Design.Bookmark.Ref.GapSuggestNone") : routeDisabled),
            };
        vm.SetBlock("ref-readout", referenceBlock);
        const string checkTitleKey = "Design.Bookmark.Check";
        // The status block does not include the source notice. It warns NoSolid whenever there is
        // no drawable source.
        var status = BmkReadout(
            "status-readout",
            this.BookmarkStatusLines(source, checkTitleKey),
            source is null || !source.Drawable
                ? new[]
                {
                    new DeskPlateNotice(PpNoticeKind.Warning,
                        BmkT("Design.Bookmark.Check.NoSolid"),
                        "Design.Bookmark.Check.NoSolid"),
                }
                : Array.Empty<DeskPlateNotice>());
        vm.SetBlock("status-readout", status);

        var poses = new List<DeskPlateLine>();
        // Pose advice and the envelope check need a drawable source with a mesh.
        if (source is not null && source.Drawable && source.Mesh is not null)
        {
            foreach (var advice in BookmarkOutput.Advice(source))
            {
                // Recommended poses are marked with a star before the pose name, and each line id
                // ends with the pose.
                poses.Add(new(
                    (advice.Recommended ? "★ " : "") + BookmarkPoseName(advice.Pose),
                    BookmarkArgumentText(BookmarkOutput.AdviceRow(advice)),
                    "Design.Bookmark.Pose.Advice." + advice.Pose));
            }

            // The envelope and the fit check use the same pose and out.rot rotation, so the shown
            // size matches the fits/out verdict. The device id is included in either message.
            var env = source.OutputEnvelope(
                BookmarkParameterResolver.Pose(values),
                BookmarkParameterResolver.N(values, "out.rot"));
            var device = this.BookmarkCurrentDevice();
            poses.Add(new(BmkT("Design.Bookmark.Pose.Envelope"),
                BmkF(source.FitsDevice(device,
                        BookmarkParameterResolver.Pose(values),
                        BookmarkParameterResolver.N(values, "out.rot"))
                    ? "Design.Bookmark.Pose.EnvelopeFits"
                    : "Design.Bookmark.Pose.EnvelopeOut",
                    BmkT3(env), device.Id),
                "Design.Bookmark.Pose.Envelope"));
        }

        // The pose rule notice takes its text from the "bmo.note" status entry rather than a
        // localization key, but keeps the Pose.Rule id.
        vm.SetBlock("pose-readout", BmkReadout(
            "pose-readout",
            poses,
            [
                new DeskPlateNotice(PpNoticeKind.Info,
                    BookmarkArgumentText(
                        BookmarkStatusText.T("bmo.note")),
                    "Design.Bookmark.Pose.Rule"),
                .. currentNotices,
            ]));

        // Catalog records: link, relink and unlink per kind.
        foreach (var k in BookmarkTemplateDefinition.EvidenceKinds)
        {
            // ev2 is null when there is no source or the source has no evidence for this kind. In
            // that case the state line is omitted.
            var ev2 = source?.Evidence.GetValueOrDefault(k);
            // The ".st" choice decides below whether unlinking is offered, independently of ev2.
            var state = ChoiceText(values, k + ".st");
            var lines = new List<DeskPlateLine>();
            if (ev2 is not null)
            {
                lines.Add(new(BmkT("Design.Bookmark.Record.State"),
                    BookmarkEvidenceText(ev2, true),
                    "Design.Bookmark.Record." + k + ".State"));
            }

            lines.AddRange(BookmarkRecordLines(values, k));
            // Record blocks do not include the source notice. Each carries its own rule notice,
            // with an id that contains the kind.
            var recordBlock = BmkReadout(
                k + "-record",
                lines,
                [
                    new DeskPlateNotice(PpNoticeKind.Info,
                        BmkT("Design.Bookmark.Record.Rule"),
                        "Design.Bookmark.Record." + k + ".Rule"),
                ]);
            // Each command lambda uses this per-kind copy, so every block's buttons act on their
            // own kind.
            var captured = k;
            // Link requires an error-free draft. Relink is enabled only for stale, incomplete or
            // oldrule evidence, and a null ev2 fails that pattern. Unlink is enabled only when the
            // state choice is "rec". Only the link action shows a disabled reason.
            recordBlock.Actions = new[]
            {
                new DeskPlateAction(
                    BmkT("Design.Bookmark.Record.LinkAction"),
                    canCancelRoute ? new RelayCommand(() => this.LinkBookmarkRecord(captured)) : null,
                    "Design.Bookmark.Record." + k + ".Link",
                    "soft",
                    routeDisabled),
                new DeskPlateAction(
                    BmkT("Design.Bookmark.Record.Relink"),
                    ev2?.State is "stale" or "incomplete" or "oldrule"
                        ? new RelayCommand(() => this.RelinkBookmarkRecord(captured))
                        : null,
                    "Design.Bookmark.Record." + k + ".Relink",
                    "ghost",
                    string.Empty),
                new DeskPlateAction(
                    BmkT("Design.Bookmark.Record.Unlink"),
                    state == "rec"
                        ? new RelayCommand(() => this.UnlinkBookmarkRecord(captured))
                        : null,
                    "Design.Bookmark.Record." + k + ".Unlink",
                    "ghost",
                    string.Empty),
            };
            vm.SetBlock(k + "-record", recordBlock);
        }
    }
}
