/*
 * Builds the text rows and reference outlines shown for an emboss tool template, and holds back
 * cable organizer actions until the organizer edit is ready. The two emboss builders only read the
 * instance parameters or an evaluated model, and they yield their results lazily. The 3D outline
 * builder first checks the view mode, then draws roller hardware, then the material, support and
 * obstacle references. The cable organizer gate reads the shared _clipEdit session, shows a
 * dialog, and checks the session again after the await, because it may have been replaced while
 * the dialog was open.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.EmbossTool;
using TorviNia.Importing;
using PriraFen.Core;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Yields exactly two rows, a content row and a structure row, each keyed by its resource name.
    /// </summary>
    private static IEnumerable<DeskPlateLine> BuildEmbossToolCardLines(TorviNia.Core.Templates.CadPartSetTemplateInstance instance)
    {
        IReadOnlyDictionary<string, TemplateParameterValue> values = instance.Parameters;
        // The source counts as kept when either the SVG reference or the SVG outline has Keep set;
        // a missing parameter counts as not kept.
        bool sourceKept = (EmbossToolParameterResolver.SvgReference(values)?.Keep ?? false)
            || (EmbossToolParameterResolver.SvgOutline(values)?.Keep ?? false);
        yield return new DeskPlateLine(
            EmtT("Design.EmbossTool.Card.Content"),
            EmtF("Design.EmbossTool.Card.ContentValue",
                EmbossToolArgumentText(EmbossToolParameterResolver.ArtLabel(values)),
                EmtT(sourceKept ? "Design.EmbossTool.Card.SourceKept" : "Design.EmbossTool.Card.SourceNotKept")),
            "Design.EmbossTool.Card.Content");

        // The structure row uses this only for rollers; when the "hw" reference is off, it shows
        // the not-used text instead of a source name.
        string hardware = EmbossToolParameterResolver.RefOn(values, "hw")
            ? EmbossToolChoiceName("hw.src", EmbossToolParameterResolver.Source(values, "hw"))
            : EmtT("Design.EmbossTool.Group.NotUsed");
        yield return new DeskPlateLine(
            EmtT("Design.EmbossTool.Card.Structure"),
            EmtF("Design.EmbossTool.Card.StructureValue",
                EmbossToolStyleName(EmbossToolParameterResolver.Style(values)),
                EmbossToolChoiceName("k.pol", EmbossToolParameterResolver.Polarity(values)),
                EmbossToolParameterResolver.R(EmbossToolParameterResolver.N(values, "k.a"), 2),
                EmbossToolParameterResolver.IsRoller(values) ? hardware : EmtT("Design.EmbossTool.Card.NoHardware")),
            "Design.EmbossTool.Card.Structure");
    }

    /// <summary>
    /// Each tuple is one polyline with its open flag, label and state; a null label or state means
    /// none. No 3D outlines are drawn for a model that isn't drawable, for "print" mode or for 2D
    /// views.
    /// </summary>
    private static IEnumerable<(CadVector3[] Points, bool Open, string Label, string State)> BuildEmbossToolPolylines(
        TorviNia.Geometry.Templates.EmbossTool.EmbossToolEvaluation model,
        string mode,
        int progress,
        int spin,
        IReadOnlyDictionary<string, TemplateParameterValue> shown)
    {
        if (!model.Drawable || model.Model == null || mode == "print" || IsEmbossTool2DView(mode))
        {
            yield break;
        }
        TorviNia.Core.Templates.EmbossToolSpec spec = model.Spec;
        TorviNia.Geometry.Templates.EmbossTool.EmbossToolRelationResult rel = model.Relations;
        // Roller hardware is drawn in every remaining mode except "apart"; the material, support
        // and obstacle references are drawn only in "use" and "path".
        if (spec.IsRoller && mode != "apart" && ShouldShowReference("hw", spec.Hardware.Show, shown))
        {
            TorviNia.Geometry.Templates.EmbossTool.EmbossToolAssemblyResult asm = model.Assembly;
            // Without a known assembly chain the hardware is skipped, but the other references
            // below still draw.
            TorviNia.Core.Templates.EmbossToolHwChain H = ((asm != null && asm.Known) ? asm.Chain : null);
            if (H != null)
            {
                TorviNia.Geometry.Templates.EmbossTool.EmbossToolPose pose = EmbossToolRollerPose(model, mode, progress, spin);
                TorviNia.Core.Templates.EmbossToolHardwareSpec hw = spec.Hardware;
                double cx = pose.Y;
                double cz = pose.Zc;
                double bolt = pose.Xo;
                // In "path" mode the bolt parts appear only when pose.Shaft is not false; other
                // modes always draw them.
                if (mode != "path" || pose.Shaft != false)
                {
                    // The shaft, thread and head are shifted along the axis by the pose's bolt
                    // offset, while the washers and nut below use the chain positions unshifted.
                    foreach (var p in ArcAroundRotInst(H.Xh + bolt, H.Xs + bolt, hw.Ds / 2.0, 20, cx, cz, EmtT("Design.EmbossTool.Ref.Shaft")))
                    {
                        yield return p;
                    }
                    foreach (var p in ArcAroundRotInst(H.Xs + bolt, H.Xe + bolt, hw.Ds / 2.0, 20, cx, cz, EmtT("Design.EmbossTool.Ref.Thread")))
                    {
                        yield return p;
                    }
                    foreach (var p in ArcAroundRotInst(H.Head.Lo + bolt, H.Head.Hi + bolt, hw.Dh / 2.0, 20, cx, cz, EmtT("Design.EmbossTool.Ref.Head")))
                    {
                        yield return p;
                    }
                }
                if (mode != "path" || pose.Nut != false)
                {
                    foreach (var p in ArcAroundRotInst(H.WL.Lo, H.WL.Hi, hw.Wd / 2.0, 24, cx, cz, EmtT("Design.EmbossTool.Ref.WasherL")))
                    {
                        yield return p;
                    }
                    foreach (var p in ArcAroundRotInst(H.WR.Lo, H.WR.Hi, hw.Wd / 2.0, 24, cx, cz, EmtT("Design.EmbossTool.Ref.WasherR")))
                    {
                        yield return p;
                    }
                    // A hexagon's corner radius is its across-flats size divided by √3, so six
                    // segments trace the nut; for example Nf = 13 gives a radius of about 7.51.
                    foreach (var p in ArcAroundRotInst(H.Nut.Lo, H.Nut.Hi, hw.Nf / Math.Sqrt(3.0), 6, cx, cz, EmtT("Design.EmbossTool.Ref.Nut")))
                    {
                        yield return p;
                    }
                }
            }
        }
        // All modes other than "use" and "path" stop here, after the hardware.
        switch (mode)
        {
            case "use":
            case "path":
                break;
            default:
                yield break;
        }
        if (rel == null)
        {
            yield break;
        }
        // In bench mode the material and support are hidden, but the obstacle is still checked.
        bool bench = EmbossToolBench(model, mode);
        if (!bench && ShouldShowReference("mt", spec.Material.Show, shown))
        {
            TorviNia.Geometry.Templates.EmbossTool.EmbossToolRect? mat = rel.MaterialRect;
            if (mat.HasValue)
            {
                EmbossToolRect r = mat.Value;
                // The material box runs from z = -Thickness up to 0, so its top face lies at z =
                // 0.
                foreach (var p in BoxPolyline(r.X0, r.X1, r.Y0, r.Y1, -spec.Material.Thickness, 0.0, EmtT("Design.EmbossTool.Ref.Material"), null))
                {
                    yield return p;
                }
            }
        }
        if (!bench && ShouldShowReference("sp", spec.Support.Show, shown))
        {
            TorviNia.Geometry.Templates.EmbossTool.EmbossToolRect? sup = rel.SupportRect;
            if (sup.HasValue)
            {
                EmbossToolRect r = sup.Value;
                double sz = spec.Support.Z;
                // The support is a single closed rectangle at the support height, with state
                // "sheet" and no thickness.
                yield return (new CadVector3[4]
                {
                    new CadVector3(r.X0, r.Y0, sz),
                    new CadVector3(r.X1, r.Y0, sz),
                    new CadVector3(r.X1, r.Y1, sz),
                    new CadVector3(r.X0, r.Y1, sz)
                }, true, EmtT("Design.EmbossTool.Ref.Support"), "sheet");
            }
        }
        if (!ShouldShowReference("ob", spec.Obstacle.Show, shown))
        {
            yield break;
        }
        TorviNia.Geometry.Templates.EmbossTool.EmbossToolBox obstacle = rel.ObstacleBox;
        if (obstacle == null)
        {
            yield break;
        }
        // The obstacle is flagged "danger" only in "path" mode, when a hit is found at the current
        // progress.
        string obstacleState = ((mode == "path" && EmbossToolObstacleHit(model, progress)) ? "danger" : null);
        foreach (var p in BoxPolyline(obstacle.X - obstacle.HalfX, obstacle.X + obstacle.HalfX, obstacle.Y - obstacle.HalfY, obstacle.Y + obstacle.HalfY, obstacle.Z - obstacle.HalfZ, obstacle.Z + obstacle.HalfZ, EmtT("Design.EmbossTool.Ref.Obstacle"), obstacleState))
        {
            yield return p;
        }
        // A second, unlabeled box widens each half-extent by its error; for example HalfX 10 with
        // ErrorX 2 spans X-12 to X+12. It is drawn only when an error exceeds the tolerance.
        if (obstacle.ErrorX > SplitCollarAxisRotationTolerance || obstacle.ErrorY > SplitCollarAxisRotationTolerance || obstacle.ErrorZ > SplitCollarAxisRotationTolerance)
        {
            foreach (var p in BoxPolyline(obstacle.X - obstacle.HalfX - obstacle.ErrorX, obstacle.X + obstacle.HalfX + obstacle.ErrorX, obstacle.Y - obstacle.HalfY - obstacle.ErrorY, obstacle.Y + obstacle.HalfY + obstacle.ErrorY, obstacle.Z - obstacle.HalfZ - obstacle.ErrorZ, obstacle.Z + obstacle.HalfZ + obstacle.ErrorZ, null, null))
            {
                yield return p;
            }
        }
    }

    /// <summary>
    /// Returns true when there is no edit session for this instance or when the session can already
    /// output. Otherwise it asks the user in a loop until one of the cases below returns.
    /// </summary>
    private async Task<bool> EnsureCableOrganizerReadyAsync(Guid instanceId, string action)
    {
        while (true)
        {
            TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance> session = _clipEdit;
            if (session is null || session.InstanceId != instanceId || session.CanOutput)
            {
                return true;
            }

            // The order of choices is restore-count (when a count change is pending), then revert,
            // then a disabled finish entry.
            List<(string Id, string Label, string Tone)> choices =
            [
            ];
            if (CableOrganizerCountPending)
            {
                choices.Add(("restore-count", CadTexts.Format("CableOrganizer.Gate.RestoreCount",
                    TorviNia.Core.Templates.CableOrganizerRoutes.Count(CableOrganizerValues()), action), "soft"));
            }

            // Without a committed version, this choice discards the preview instead of reverting.
            choices.Add(("revert", session.Committed is null
                ? CadTexts["Template.Host.DiscardPreview"]
                : CadTexts.Format("CableOrganizer.Gate.RevertAll", action, session.Committed.ResultVersion), "danger"));
            if (CableOrganizerCountPending)
            {
                choices.Add(("finish", CadTexts.Format("CableOrganizer.Gate.FinishDisabled", action), "disabled"));
            }

            string body = CableOrganizerCountPending
                ? CadTexts.Format("CableOrganizer.Gate.CountBody", CableOrganizerCountReason(), action)
                : CadTexts.Format("CableOrganizer.Card.NotReadyBody", action);
            // Picking "continue" or the disabled finish entry falls to the default case and
            // returns false.
            string choice = await DeskPlateDialog.AskAsync(
                CadTexts["CableOrganizer.Card.NotReadyTitle"],
                body,
                "continue",
                CadTexts["Nameplate.Ui.HistoryDraft.Continue"],
                choices);
            // If the session changed during the dialog, the action goes ahead only when no session
            // for this instance remains.
            if (!ReferenceEquals(session, _clipEdit))
            {
                return _clipEdit is null || _clipEdit.InstanceId != instanceId;
            }

            switch (choice)
            {
                case "restore-count":
                    RestoreCableOrganizerCount(null);
                    // Loops so the readiness check runs again after the count is restored.
                    continue;
                case "revert" when session.Committed is not null:
                    RevertCableOrganizerToCommitted();
                    // After reverting, the session's CanOutput decides the result; a session that
                    // is gone counts as ready.
                    return _clipEdit?.CanOutput ?? true;
                case "revert":
                    // With nothing committed, revert closes the organizer, and the action does not
                    // go ahead.
                    CloseCableOrganizer();
                    return false;
                default:
                    return false;
            }
        }
    }
}
