/*
 * Builds the reference figures of a holiday pendant view at one pose: a rope and, when known, its
 * cap. The pose comes from the path at the progress step, or from its end point SB when there is
 * no step. The fit state of that pose sets the warning tone. Each figure is yielded from the tones
 * helper once its axis position is set.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Jobs;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HolidayPendant;
using TorviNia.Importing.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using Avalonia;
namespace Brinelor.Desktop.App.ViewModels;

// Left out of the build (011_remove.txt): moved unchanged from CadEditorViewModel.HeadphoneStandPose.cs; called nowhere, written
// against a reference-tone helper (EditorReferenceTones: Warn/X/Y/Ports) that no part has.
public sealed partial class CadEditorViewModel
{
    /// <summary>홀리데이 화면 현재 자세.</summary>
    private static IEnumerable<(CadVector3[] Pts, bool Tri, string? Cap, string Tone)> HolidayPendantPose(
        HolidayPendantModel model, int? progress)
    {
        var tones = new EditorReferenceTones();
        var path = model.Path;
        if (path is null || path.SA is null || path.SB is null)
            yield break;

        var rope = model.Rope;
        // Nothing is yielded unless the rope is in use, is known and has a diameter.
        if (rope is null || !rope.Use || !rope.Known || rope.D is not { } ropeDiameter)
            yield break;

        // SAt can give null for a step, and then the end point SB is used, as when there is no
        // progress.
        var sAt = progress is { } step
            ? HolidayPendantPaths.SAt(path, step) ?? path.SB.Value
            : path.SB.Value;
        var state = progress is { } current
            ? HolidayPendantPaths.At(path, current).State
            : model.Fit?.State ?? "ok";
        tones.Warn(state is "hit" or "bad");

        var axis = path.Axis;
        tones.X = axis.Item1;
        tones.Y = axis.Item2;

        var envelope = model.Envelope;
        // The rope runs from sAt + Lc up to 20 above the higher of the envelope top and that
        // start. For example, envelope top 50, sAt 10 and Lc 5 give 15 to 70.
        var upper = Math.Max(envelope.Max.Z, sAt + path.Lc) + 20;
        var lower = sAt + path.Lc;
        foreach (var item in tones.Ports(
                     ropeDiameter / 2,
                     lower,
                     upper,
                     UiTexts.Format("HolidayPendant.Ref.Rope", HpMm3(ropeDiameter))))
        {
            yield return item;
        }

        // The cap is drawn only when its kind is known and both diameter and length are set. It
        // spans from sAt to sAt plus its length.
        if (rope.CapKind == "known"
            && rope.CapD is { } capDiameter
            && rope.CapL is { } capLength)
        {
            foreach (var item in tones.Ports(
                         capDiameter / 2,
                         sAt,
                         sAt + capLength,
                         UiTexts.Format("HolidayPendant.Ref.Cap", HpMm3(capDiameter), HpMm3(capLength))))
            {
                yield return item;
            }
        }
    }
}
