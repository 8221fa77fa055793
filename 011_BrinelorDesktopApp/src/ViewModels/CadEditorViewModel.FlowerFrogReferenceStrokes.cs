/*
 * Gates leaving an unfinished cable-winder edit session behind a dialog, and lazily yields
 * reference outline strokes for a flower-frog model. The gate reads the shared `_windEdit` session
 * before and after awaiting the dialog, so a session that was replaced or closed in the meantime
 * decides the result instead of the stale one. Each stroke is a tuple of a point array, a closed
 * flag, an optional label and an optional brush tone. Strokes come in this order: vase, stem, then
 * obstacle box, with "danger" tones derived from model status and path hits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.FlowerFrog;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Returns true when the caller may go ahead with the action.
    /// </summary>
    async Task<bool> CableWinderConfirmLeaveAsync(Guid instanceId, string action)
    {
        // No prompt is needed when there is no session, the session belongs to another instance,
        // or the session can already output.
        if (_windEdit is not { } editSession
            || editSession.InstanceId != instanceId
            || editSession.CanOutput)
            return true;
        // "revert" discards the preview when nothing was committed, and otherwise reverts to the
        // committed result version; "finish" is only offered as a disabled entry.
        var choices = new List<(string key, string label, string tone)>
        {
            ("revert", editSession.Committed is null
                ? CadTexts["Template.Host.DiscardPreview"]
                : CadTexts.Format("CableWinder.Gate.RevertAll", action, editSession.Committed.ResultVersion), "danger"),
            ("finish", CadTexts.Format("CableWinder.Gate.FinishDisabled", action), "disabled")
        };
        string? decision = await DeskPlateDialog.AskAsync(
            CadTexts["CableWinder.Card.NotReadyTitle"],
            CadTexts.Format("CableWinder.Card.NotReadyBody", action),
            "continue",
            CadTexts["Nameplate.Ui.HistoryDraft.Continue"],
            choices);
        // While the dialog was open, the session may have been closed or replaced; then leaving is
        // allowed only if no session for this instance remains.
        if (!ReferenceEquals(editSession, _windEdit))
            return _windEdit is null || _windEdit.InstanceId != instanceId;
        // Any other answer, including a null decision, keeps the user in the session.
        if (decision != "revert")
            return false;
        // With nothing committed, the winder is closed but the action is still refused.
        if (editSession.Committed is null)
        {
            CloseCableWinder();
            return false;
        }
        RevertCableWinderToCommitted();
        // A session that no longer exists counts as ready to leave.
        return _windEdit?.CanOutput is not false;
    }

    /// <summary>
    /// Yields nothing when the model has no plate or no references.
    /// </summary>
    static IEnumerable<(CadVector3[] points, bool closed,
        string? label, string? labelBrush)>
        FlowerFrogReferenceStrokes(
            FlowerFrogModel model, int? progress)
    {
        if (model.Plate is not { } plate)
            yield break;
        if (model.References is not { } references)
            yield break;
        // Without progress there is no path pose, so `refs` is empty and only model status sets
        // the danger flags.
        var path = progress is { } p
            ? model.PathPose(p) : null;
        var refs = path?.Refs.Where(
            r => r.State == "hit").ToArray() ?? [];
        // A bad fit or support status, or any path hit on fit or support, turns every vase stroke
        // to danger.
        bool supportBad = model.Status["fit"].State == "bad"
            || model.Status["support"].State == "bad"
            || refs.Any(r => r.Obj is "fit" or "support");
        bool stemBad = model.Status["stem"].State == "bad"
            || refs.Any(r => r.Obj == "stem");
        // Only path hits mark the inner side as bad, and only the obstacle box uses this flag.
        bool innerBad = refs.Any(r => r.Obj == "inner");
        // The ring height counts only when the ring is on, and it only feeds the fallback neck
        // depth below.
        double height = plate.RingOn ? plate.Gh : 0;
        string? tone = supportBad ? "danger" : null;
        var vase = references.Vase;
        if (vase is { Usable: true } &&
            vase.Inner is { } inner &&
            vase.Outer is { } outer)
        {
            yield return (VaseBottom(inner, 0), true,
                vase.Square
                    ? UiTexts.Format(
                        "FlowerFrog.Ref.VaseSquare",
                        FgMm3(vase.Di),
                        FgMm3(vase.Do))
                    : UiTexts.Format(
                        "FlowerFrog.Ref.Vase",
                        FgMm3(vase.Di),
                        FgMm3(vase.Do)),
                tone);
            yield return (VaseBottom(outer, 0), true, null, tone);
            // A known positive neck depth is used as is; otherwise the depth is height + 8, e.g. 8
            // with the ring off, or 20 with a ring height of 12.
            double bottomDepth = vase.Lk is { } neck && neck > 0
                ? neck : height + 8;
            var vaseBottom = VaseBottom(
                inner, -bottomDepth);
            yield return (vaseBottom, true,
                vase.Lk is null
                    ? UiTexts["FlowerFrog.Ref.NeckUnknown"]
                    : null,
                tone);
            var bottomSeed = VaseBottom(inner, 0);
            // Four connector lines join the top and lower inner outlines at quarter indices; for
            // 48 points these are 0, 12, 24 and 36, and the same index is used in both outlines.
            for (int i = 0; i < 4; ++i)
            {
                int idx = i * bottomSeed.Length / 4;
                yield return (new[]
                {
                    bottomSeed[idx],
                    vaseBottom[idx],
                }, false, null, tone);
            }
        }
        // The stem is skipped when the path pose has no stem offset.
        if (FlowerFrogStemAxis(model) is { } axis &&
            references.Stem is { } stem &&
            (path is null || path.Stem is not null))
        {
            string? stemTone = stemBad
                ? "danger" : null;
            // The bottom is the stem depth below zero, shifted by the path's stem offset; the
            // drawn height is capped at Dep + T + 40, e.g. Dep 30, T 5 and L 200 give 75.
            double bottom = -stem.Dep + (path?.Stem ?? 0);
            double topZ = bottom + Math.Min(
                stem.L,
                stem.Dep + plate.T + 40);
            yield return (StemRing(stem.R, topZ),
                true,
                UiTexts.Format(
                    "FlowerFrog.Ref.Stem",
                    FgMm3(stem.D)),
                stemTone);
            yield return (StemRing(stem.R, bottom),
                true, null, stemTone);
            // Two vertical silhouette lines sit at ±R along x.
            yield return (new[]
            {
                new CadVector3(axis.Item1 - stem.R, axis.Item2, bottom),
                new CadVector3(axis.Item1 - stem.R, axis.Item2, topZ),
            }, false, null, stemTone);
            yield return (new[]
            {
                new CadVector3(axis.Item1 + stem.R, axis.Item2, bottom),
                new CadVector3(axis.Item1 + stem.R, axis.Item2, topZ),
            }, false, null, stemTone);
            // Node rings are placed at U1 and U0 above the stem bottom, and are skipped when the
            // node is flagged bad.
            if (stem.Node is { Bad: false } node)
            {
                yield return (StemRing(
                        node.R,
                        bottom + node.U1),
                    true,
                    UiTexts.Format(
                        "FlowerFrog.Ref.Node",
                        FgMm3(node.Dn)),
                    stemTone);
                yield return (StemRing(
                        node.R,
                        bottom + node.U0),
                    true, null, stemTone);
            }

            // Builds 48 points spaced 7.5° apart around the stem axis; the caller's closed flag
            // joins the last point to the first.
            CadVector3[] StemRing(double radius, double z)
            {
                var points = new CadVector3[48];
                for (int i = 0; i < points.Length; ++i)
                {
                    double angle = 2 * Math.PI * i / points.Length;
                    points[i] = new CadVector3(
                        axis.Item1 + radius * Math.Cos(angle),
                        axis.Item2 + radius * Math.Sin(angle),
                        z);
                }
                return points;
            }
        }
        // The box is drawn only when the obstacle is in use and has bounds, and its tone comes
        // from path hits on the inner side.
        if (references.Obstacle is { Use: true } obstacle &&
            obstacle.Box is { } box)
            foreach (var segment in FlowerFrogBox(
                box.X0, box.X1, box.Y0, box.Y1,
                box.Z0, box.Z1,
                UiTexts["FlowerFrog.Ref.Obstacle"],
                innerBad ? "danger" : null))
                yield return segment;
    }
}
