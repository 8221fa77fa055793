/*
 * Builds the readout rows for one reference axis of a plant-clip model, the plant or the stake,
 * chosen by kind. It picks the axis reference and fit check that match kind, then yields rows
 * lazily, each with a localized caption, a value text and a key under Design.PlantClip.Plant or
 * Design.PlantClip.Stake. A missing reference yields no rows, and an unused one yields only the
 * Use row. Otherwise the rows for source, known coverage, minimum gap, seat, goal (plant only) and
 * status each appear only when their data is present.
 */
using System.Collections.Generic;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PlantClip;

namespace Brinelor.Desktop.App.ViewModels;

// Moved unchanged from CadEditorViewModel.PlantQueueFields.Unused.cs: the plant/stake readout rows that
// RefreshPlantClipMountBlocks (CadEditorViewModel.PlantClipMountCheckBlocks.cs) reads (the decompiled call named it pgp).
public sealed partial class CadEditorViewModel
{
    private IEnumerable<DeskPlateLine> PlantClipReferenceLines(PlantClipModel model, string kind)
    {
        PlantClipReferences references = model.References;
        PlantClipAxisReference? item;
        // Any kind other than "plant" counts as the stake for the reference, the fit check and the
        // key prefix alike, while text keys built from kind itself keep the given string.
        if (!(kind == "plant"))
        {
            item = references?.Stake;
        }
        else
        {
            item = references?.Plant;
        }

        PlantClipAxisReference? reference = item;
        PlantClipFitCheck fit = ((!(kind == "plant")) ? model.Stake : model.Plant);
        string prefix = "Design.PlantClip." + (kind == "plant" ? "Plant" : "Stake");
        // References may be null on the model, so a null reference ends the sequence before any
        // row is produced.
        if (reference == null)
        {
            yield break;
        }

        if (!reference.Use)
        {
            yield return new DeskPlateLine(CadTexts["PlantClip.Ref.Use"], CadTexts["PlantClip.Ref.NotUsed." + kind], prefix + ".Use");
            yield break;
        }

        // The source's display name comes from the "r.src" choice list for the plant and from
        // "k.src" for the stake.
        yield return new DeskPlateLine(CadTexts["PlantClip.Ref.Source"], PlantClipChoiceName((kind == "plant") ? "r.src" : "k.src", reference.Source), prefix + ".Source");
        PlantClipCoverage coverage = fit.Coverage;
        if (coverage != null)
        {
            yield return new DeskPlateLine(CadTexts["PlantClip.Ref.Known"], PlantClipArgumentText(PlantClipReferences.KnownText(coverage, kind)), prefix + ".Known");
        }

        PlantClipGapMin current = fit.Current;
        if (current != null)
        {
            yield return new DeskPlateLine(CadTexts["PlantClip.Ref.MinGap"], CadTexts.Format("PlantClip.Ref.MinGapValue", PcMm4(current.Gap), PlantClipArgumentText(current.At)), prefix + ".MinGap");
        }

        PlantClipSeat seat = fit.Seat;
        if (seat != null)
        {
            // seat.Out picks the SeatOut text over SeatIn, and both format the gap and the offset
            // through PcMm4.
            yield return new DeskPlateLine(CadTexts[(kind == "plant") ? "PlantClip.Ref.Seat.plant" : "PlantClip.Ref.Seat.stake"], CadTexts.Format(seat.Out ? "PlantClip.Ref.SeatOut" : "PlantClip.Ref.SeatIn", PcMm4(seat.Gap), PcMm4(seat.Offset)), prefix + ".Seat");
        }

        (string displayed, string meaning, bool binding)? goal;
        PlantClipStatus status;
        // Only the plant axis gets a goal row, and only when GoalText returns a value; only its
        // displayed text is shown.
        if (kind == "plant")
        {
            goal = PlantClipStatusBuilder.GoalText(fit, reference);
            if (goal.HasValue)
            {
                (string, string, bool) valueOrDefault = goal.GetValueOrDefault();
                yield return new DeskPlateLine(CadTexts["PlantClip.Ref.Goal"], PlantClipArgumentText(valueOrDefault.Item1), prefix + ".Goal");
            }
        }

        // Both axes read the same model status, and kind selects the caption key and is passed on
        // to the detail text.
        status = model.Status;
        if (status != null)
        {
            yield return new DeskPlateLine(CadTexts["PlantClip.Arg.layer." + kind], PlantClipStatusDetail(status, kind), prefix + ".Status");
        }
    }
}
