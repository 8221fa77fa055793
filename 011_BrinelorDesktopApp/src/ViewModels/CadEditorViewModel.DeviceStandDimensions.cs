/*
 * Builds the viewport dimension sets for a device-stand template item, and drives that item's card
 * and suite actions. BuildDeviceStandDimensions maps template-local points to world space through
 * TemplateWorldMapping and evaluates the stand model from the instance parameters. It then emits
 * linear dimensions, text notes and reference outlines for the requested group. The item card
 * wires edit, output and suite commands, and each suite command goes through
 * RunDeviceStandActionAsync. That method first calls EnsureDeviceStandReadyAsync, so an open stand
 * edit for the same instance is settled before any copy, detach or delete runs. After a completed
 * action it refreshes the tree, preview, card and dimensions.
 */
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Document;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Update.Core;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Importing;
using Clipper2Lib;
using SkiaSharp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Returns null when there is no mapping, the item is hidden, or the evaluated model has no
    /// geometry or pose. Otherwise it returns one set holding the group's label, dimensions and
    /// reference polylines.
    /// </summary>
    internal static ViewportDimensionSet? BuildDeviceStandDimensions(
        CadDocument document,
        Guid itemId,
        string group,
        bool assemblyView,
        string viewMode,
        bool referenceShown)
    {
        var map = TemplateWorldMapping.Create(document, itemId, assemblyView, "stands-holders.device-stand");
        if (map is null || !map.Item.IsVisible) return null;
        var instance = map.Instance;
        var item = map.Object;
        var local = map.Size;
        var model = DeviceStandParameterResolver.Evaluate(instance.Parameters);
        if (!model.HasGeometry || model.Pose is not { } pose) return null;
        var measurements = instance.Measurements;
        var current = item.Transform.Size;
        // Per-axis scale is the current transform size divided by the template-local size. For
        // example, local X 100 and current X 120 give 1.2.
        var scale = new Vector3(
            (float)(current.X / local.X),
            (float)(current.Y / local.Y),
            (float)(current.Z / local.Z));
        // A tolerance of 0.0001 per axis decides "scaled". Only scaled items append the template
        // value to each caption.
        var scaled = Math.Abs(scale.X - 1f) > 0.0001 || Math.Abs(scale.Y - 1f) > 0.0001 || Math.Abs(scale.Z - 1f) > 0.0001;
        var items = new List<ViewportDimension>();
        var references = new List<ViewportReference>();
        var envelope = model.Envelope;
        // Leader offset is 10% of the larger footprint side, clamped to 5..10. For example, width
        // 80 and depth 120 give 12, which clamps to 10, and width 30 with depth 20 gives 3, which
        // clamps to 5.
        var bridge = Math.Clamp(Math.Max(envelope.Width, envelope.Depth) * 0.1, 5, 10);
        // The fit, structure and charging groups apply only in assembled view mode. Every other
        // case falls through to the overall group.
        var assembled = viewMode == "assembled";
        // Each switch branch assigns label, so it is definitely assigned at the return.
        string label;
        // The label shows the measured length; when scaled it adds the template value.
        void add(
            string path,
            string caption,
            (double X, double Y, double Z) start,
            (double X, double Y, double Z) end,
            (double X, double Y, double Z) leader,
            double value)
        {
            // Endpoints are mapped to world space first, so the caption distance already includes
            // any scaling. The leader vector is the mapped start+leader minus the mapped start,
            // which keeps its direction in scaled world space.
            var from = Point(start);
            var to = Point(end);
            items.Add(new(
                ViewportDimensionKind.Linear,
                from,
                to,
                Point((start.X + leader.X, start.Y + leader.Y, start.Z + leader.Z)) - from,
                caption + " " + DsMm(Vector3.Distance(from, to)) + " mm"
                    + (scaled ? UiTexts.Format("Template.Dim.ScaledSuffix", DsMm(value)) : ""),
                path));
        }
        // A note is a Diameter-kind entry with a zero leader. It only connects an anchor to a text
        // position.
        void note(
            string path,
            (double X, double Y, double Z) anchor,
            (double X, double Y, double Z) at,
            string text) => items.Add(new(
                ViewportDimensionKind.Diameter,
                Point(anchor),
                Point(at),
                Vector3.Zero,
                text,
                path));
        (double X, double Y, double Z) OnPose(double x, double t, double s)
        {
            // t runs normal to the tilted support plane, s along it (the model's side view).
            var side = model.SupportPoint(t, s);
            // The side-view point's X becomes template Y (depth) and its Y becomes template Z
            // (height), while x stays across the width.
            return (x, side.X, side.Y);
        }
        // Model maps each local point through the template mapping. Point is the single-point form
        // used by add and note.
        Vector3[] Model(IEnumerable<(double X, double Y, double Z)> points) =>
            points.Select(p => map.Point(p.X, p.Y, p.Z)).ToArray();
        Vector3 Point((double X, double Y, double Z) point) => Model([point])[0];
        switch (group)
        {
            case "fit" when assembled:
                label = UiTexts["DeviceStand.Dim.Group.Fit"];
                // Half of the smaller of hl and the pose's S, at least 1. For example, hl 6 and S
                // 40 give 3, and hl 1 gives 0.5, which is raised to 1.
                var thickness = Math.Max(1, Math.Min(DeviceStandParameterResolver.N(instance.Parameters, "hl"), pose.S) / 2);
                // The caption's template value prefers the measured gap when the instance recorded
                // one. The drawn length still uses model.G.
                var envelopeG = measurements.TryGetValue("g.measured", out var measuredG) ? measuredG : model.G;
                add("fit.g", UiTexts["DeviceStand.Dim.Clearance"], OnPose(0, 0, thickness), OnPose(0, model.G, thickness), (0, 0, 0), envelopeG);
                var vertical = DeviceStandParameterResolver.E(instance.Parameters, "angMode") == "vert";
                var center = OnPose(0, 0, 0);
                // Arc radius is 25% of S, clamped to 10..30. For example, S 60 gives 15, and S 200
                // gives 50, which clamps to 30.
                var radius = Math.Clamp(pose.S * 0.25, 10, 30);
                // In vertical mode the arc sweeps from the model angle up to 90 and is labelled
                // beta = 90 − angle. Otherwise it sweeps 0..angle and is labelled alpha.
                var a0 = vertical ? model.Angle : 0;
                var a1 = vertical ? 90 : model.Angle;
                // 25 samples over 24 equal steps in the Y–Z plane around center. For example,
                // angle 60 in vertical mode gives 60..90 in 1.25° steps.
                var arc = Enumerable.Range(0, 25)
                    .Select(step => a0 + (a1 - a0) * step / 24d)
                    .Select(deg => (center.X, center.Y + radius * Math.Cos(deg * Math.PI / 180), center.Z + radius * Math.Sin(deg * Math.PI / 180)))
                    .ToArray();
                references.Add(new(Model(arc), false, UiTexts.Format(vertical ? "DeviceStand.Dim.Beta" : "DeviceStand.Dim.Alpha", DeviceStandParameterResolver.F(Math.Round(vertical ? 90 - model.Angle : model.Angle, 2)))));
                // A short reference tick 1.2 radii long marks the arc's base direction: along Z in
                // vertical mode, along Y otherwise.
                references.Add(new(Model([center, vertical ? (center.X, center.Y, center.Z + radius * 1.2) : (center.X, center.Y + radius * 1.2, center.Z)]), false, null));
                // Anchored mid-thickness on the plane origin, with the text placed 8 in front of
                // FrontY and 4 above the device bottom.
                note("fit.bottom", OnPose(0, pose.T / 2, 0), (0, model.FrontY - 8, model.DeviceBottom + 4), UiTexts.Format("DeviceStand.Dim.DeviceBottomValue", DeviceStandParameterResolver.F(Math.Round(model.DeviceBottom, 2))));
                break;
            case "structure" when assembled:
                label = UiTexts["DeviceStand.Dim.Group.Structure"];
                // The base width is symmetric about x = 0.
                var left = -model.TotalWidth / 2;
                var right = model.TotalWidth / 2;
                add("structure.width", UiTexts["DeviceStand.Dim.BaseWidth"], (left, model.FrontY, 0), (right, model.FrontY, 0), (0, -bridge, 0), model.TotalWidth);
                add("structure.depth", UiTexts["DeviceStand.Dim.BaseDepth"], (right, model.FrontY, 0), (right, model.RearY, 0), (bridge, 0, 0), model.Depth);
                var ls = DeviceStandParameterResolver.N(instance.Parameters, "Ls");
                // Support length runs along the tilted plane from s = 0 to Ls at the left edge,
                // with its leader pushed outward in −X.
                add("structure.ls", UiTexts["DeviceStand.Dim.SupportLength"], OnPose(left, 0, 0), OnPose(left, 0, ls), (-bridge * 0.8, 0, 0), ls);
                // A joint takes precedence, so at most one of the joint and strut notes is shown.
                if (model.Joint is { } joint)
                {
                    note("structure.joint", (0, joint.Pivot.X, joint.Pivot.Y), (bridge, joint.Pivot.X - 8, joint.Pivot.Y + 6), UiTexts.Format("DeviceStand.Dim.Joint", DeviceStandParameterResolver.F(Math.Round(joint.SlotNormal, 2)), DeviceStandParameterResolver.F(Math.Round(joint.Lins, 2)), DeviceStandParameterResolver.F(Math.Round(joint.DAlphaDeg, 2))));
                }
                else if (model.Strut is { } strut)
                {
                    note("structure.strut", (0, strut.FootY, 0), (bridge, strut.FootY + 8, 6), UiTexts.Format("DeviceStand.Dim.Strut", DeviceStandParameterResolver.F(Math.Round(strut.AngleDeg, 1))));
                }
                break;
            // When Charging is null this case does not match, and the group renders the overall
            // dimensions instead.
            case "charging" when assembled && model.Charging is { } charging:
                label = UiTexts["DeviceStand.Dim.Group.Charging"];
                // Datum is the first rigid part whose lowest vertex reaches LowZ within 1e-6,
                // falling back to the first rigid part. It is null only when Rigid is empty.
                var datum = charging.Rigid.FirstOrDefault(candidate => candidate.Box.Vertices().Min(v => v.Z) <= charging.LowZ + 1e-6) ?? charging.Rigid.FirstOrDefault();
                if (datum is not null)
                {
                    var low = datum.Box.Vertices().MinBy(v => v.Z);
                    note("charging.low", (low.X, low.Y, low.Z), (low.X + 8, low.Y - 8, low.Z - 4), UiTexts.Format("DeviceStand.Dim.Lowest", UiTexts["DeviceStand.Arg." + datum.Key], DeviceStandParameterResolver.F(Math.Round(charging.LowZ, 2))));
                }
                // Vertical lift from z 0 to DeviceBottom, drawn 4 beyond half the pose width so it
                // clears the part.
                add("charging.lift", UiTexts["DeviceStand.Dim.DeviceBottom"], (pose.X / 2 + 4, model.FrontY, 0), (pose.X / 2 + 4, model.FrontY, model.DeviceBottom), (bridge, 0, 0), model.DeviceBottom);
                foreach (var rigid in charging.Rigid)
                    references.AddRange(DeviceStandBoxEdges(rigid.Box, Model, UiTexts["DeviceStand.Arg." + rigid.Key]));
                // A bend path needs at least two points to form a polyline.
                if (charging.BendPoints.Count > 1)
                    references.Add(new(Model(charging.BendPoints.Select(p => (p.X, p.Y, p.Z))), false, UiTexts["DeviceStand.Arg.flex.bend"]));
                break;
            default:
                label = UiTexts["DeviceStand.Dim.Group.Overall"];
                // Overall dimensions prefer the measured env.x/env.y/env.z values as the template
                // value and fall back to the envelope size.
                add("overall.w", UiTexts["DeviceStand.Dim.Width"], (envelope.X0, envelope.Y0, 0), (envelope.X1, envelope.Y0, 0), (0, -bridge, 0), measurements.GetValueOrDefault("env.x", envelope.Width));
                add("overall.d", UiTexts["DeviceStand.Dim.Depth"], (envelope.X1, envelope.Y0, 0), (envelope.X1, envelope.Y1, 0), (bridge, 0, 0), measurements.GetValueOrDefault("env.y", envelope.Depth));
                add("overall.h", UiTexts["DeviceStand.Dim.Height"], (envelope.X0, envelope.Y1, 0), (envelope.X0, envelope.Y1, envelope.Z1), (-bridge * 0.8, 0, 0), measurements.GetValueOrDefault("env.z", envelope.Height));
                break;
        }
        // The device reference outlines are added on top of whichever group was built, but only in
        // assembled view with references shown.
        if (assembled && referenceShown && model.DeviceBox is { } device)
        {
            references.AddRange(DeviceStandBoxEdges(device, Model, UiTexts["DeviceStand.Dim.Reference"]));
            // The screen rectangle lies at normal offset pose.T, on the device face side of the
            // plane, and spans S0..S1 along it.
            if (model.Screen is { } screen)
                references.Add(new(Model([OnPose(screen.X0, pose.T, screen.S0), OnPose(screen.X1, pose.T, screen.S0), OnPose(screen.X1, pose.T, screen.S1), OnPose(screen.X0, pose.T, screen.S1)]), true, UiTexts["DeviceStand.Dim.Screen"]));
            if (model.CamBox is { } cam) references.AddRange(DeviceStandBoxEdges(cam, Model, UiTexts["DeviceStand.Dim.Cam"]));
        }
        return new(itemId, group, label, items, references, null);
    }

    /// <summary>
    /// Expects Vertices to yield eight corners, with 0–3 on one face and 4–7 on the opposite face,
    /// where i and i+4 correspond. Only the first face loop carries the label. The flag is true for
    /// the two four-point loops and false for the four connecting edges.
    /// </summary>
    private static IEnumerable<ViewportReference> DeviceStandBoxEdges(
        DeviceStandBox box,
        Func<IEnumerable<(double X, double Y, double Z)>, Vector3[]> loop,
        string? label)
    {
        // Converted to named tuples to match the loop function's element type.
        var vertices = box.Vertices().Select(p => ((X: p.X, Y: p.Y, Z: p.Z))).ToArray();
        // Order 0,1,3,2 walks the face around its perimeter instead of across a diagonal.
        yield return new(loop(new[] { vertices[0], vertices[1], vertices[3], vertices[2] }), true, label);
        yield return new(loop(new[] { vertices[4], vertices[5], vertices[7], vertices[6] }), true, null);
        for (var i = 0; i < 4; i++) yield return new(loop(new[] { vertices[i], vertices[i + 4] }), false, null);
    }

    private DeskPlateItemCardViewModel? DeviceStandItemCard(CadDesignItem item, CadPartSetTemplateInstance instance)
    {
        // A non-null block reason means the instance is locked. It disables editing and adds a
        // warning notice.
        var session = _session.GetPartSetBlockReason(instance.InstanceId) is { } reason ? PartSetBlockText(reason, "B-LOCKED-MEMBER") : null;
        // Single throws unless exactly one output belongs to this item.
        var member = instance.Outputs.Single(x => x.ItemId == item.Id);
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["DeskPlate.Card.Source"], CadTexts.Format("DeviceStand.Card.SourceValue", DeviceStandDetail(instance)), "Design.DeviceStand.Card.Source"),
            new(CadTexts["DeskPlate.Card.Role"], CadTexts.Format("DeviceStand.Card.RoleValue", DeviceStandRoleName(member.Role), member.Revision ?? 1), "Design.DeviceStand.Card.Role")
        };
        lines.AddRange(DeviceStandSummaryLines(instance));
        if (DeviceStandParameterResolver.FitFingerprint(instance.Parameters) is { } fit)
        {
            // The fingerprint is shortened to its first 8 characters.
            lines.Add(new(CadTexts["DeviceStand.Panel.FitFingerprint"], fit.Length >= 8 ? fit[..8] : fit, "Design.DeviceStand.Card.Fit"));
        }
        // The "N" format is 32 hex digits with no separators, and only the first 8 are shown.
        lines.Add(new(CadTexts["DeskPlate.Card.ItemId"], item.Id.ToString("N")[..8], "Design.DeviceStand.Card.ItemId"));
        var canEdit = session is null && !IsTemplateSettingsOpen;
        var notices = new List<DeskPlateNotice>();
        if (session is not null) notices.Add(new(PpNoticeKind.Warning, session, "Design.DeviceStand.Card.Blocked"));
        var multiple = instance.Outputs.Count > 1;
        // Disabled actions get a null command. The edit action carries the lock reason, or the
        // finish-session text when there is no lock.
        var primary = new List<DeskPlateAction>
        {
            new(CadTexts["Template.Card.EditTemplate"], canEdit ? new AsyncRelayCommand(() => EditDeviceStandAsync(instance, member.Role)) : null, "Design.DeviceStand.Card.EditTemplate", "soft", session ?? CadTexts["Template.Card.FinishSessionFirst"])
        };
        // Multi-output suites get an all-outputs action plus one per member. A single-output suite
        // gets one output action for this item.
        if (multiple)
        {
            primary.Add(new(CadTexts["DeviceStand.Card.OutputSuite"], CanModifyFormalDocument ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync(instance.Outputs.Select(o => o.ItemId).ToArray())) : null, "Output.Pick.All"));
            foreach (var output in instance.Outputs)
                primary.Add(new(CadTexts.Format("DeviceStand.Card.OutputMember", DeviceStandRoleName(output.Role)), CanModifyFormalDocument ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync([output.ItemId])) : null, output.Role == "plate" ? "Output.Pick.PlateOnly" : "Output.Pick.BaseOnly"));
        }
        else primary.Add(new(CadTexts["DeviceStand.Card.Output"], CanModifyFormalDocument ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync([item.Id])) : null, "Output.Pick.All"));
        return new()
        {
            Title = CadTexts.Format("DeviceStand.Card.Title", instance.SuiteName),
            Lines = lines,
            Members = [.. instance.Outputs.Select(o => new DeskPlateChip(DeviceStandRoleName(o.Role), "v" + (o.Revision ?? 1), "Design.DeviceStand.Card.Member." + o.Role, new RelayCommand(() =>
            {
                // A chip click selects that member and refreshes the tree, preview and card. The
                // last argument marks the chip of the current item.
                SelectDesignItems([o.ItemId]);
                RefreshObjectTree();
                SchedulePreviewRefresh(true);
                RefreshDeskPlateItemCard();
            }), o.ItemId == item.Id))],
            Notices = notices,
            PrimaryActions = primary,
            SuiteActions =
            [
                new(CadTexts["DeviceStand.Card.CopySuite"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunDeviceStandActionAsync("copy", instance, item.Id)) : null, "Design.DeviceStand.Card.Copy", "ghost"),
                new(CadTexts["DeskPlate.Card.CopyMemberConfirm"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunDeviceStandActionAsync("copy-geometry", instance, item.Id)) : null, "Design.DeviceStand.Card.CopyGeometry", "ghost"),
                new(CadTexts["DeskPlate.Card.Detach"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunDeviceStandActionAsync("detach", instance, item.Id)) : null, "Design.DeviceStand.Card.Detach", "ghost"),
                new(CadTexts["DeviceStand.Card.DeleteSuite"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunDeviceStandActionAsync("delete", instance, item.Id)) : null, "Design.DeviceStand.Card.Delete", "danger")
            ]
        };
    }

    /// <summary>
    /// Returns true at once when no stand edit is open for this instance or it can already output.
    /// Any answer other than revert cancels. With no committed result the edit is closed and the
    /// action cancelled. Otherwise the edit is reverted, and the result is whether it can output
    /// afterward, or true if the edit is gone.
    /// </summary>
    private async Task<bool> EnsureDeviceStandReadyAsync(Guid instanceId, string action)
    {
        if (_standEdit is not { } edit || edit.InstanceId != instanceId || edit.CanOutput) return true;
        if (await DeskPlateDialog.AskAsync(
            CadTexts["DeviceStand.Card.NotReadyTitle"],
            CadTexts.Format("DeviceStand.Card.NotReadyBody", action),
            "continue",
            CadTexts["Nameplate.Ui.HistoryDraft.Continue"],
            [("revert", edit.Committed == null ? CadTexts["Template.Host.DiscardPreview"] : CadTexts.Format("DoorSign.Card.RevertAndContinue", edit.Committed.ResultVersion), "danger")]) != "revert") return false;
        if (edit.Committed == null)
        {
            CloseDeviceStand();
            return false;
        }
        RevertDeviceStandToCommitted();
        return _standEdit?.CanOutput ?? true;
    }

    private async Task RunDeviceStandActionAsync(string action, CadPartSetTemplateInstance instance, Guid itemId)
    {
        try
        {
            // The dialog wording is chosen by action: delete, detach, or copy for both copy
            // variants.
            if (!await EnsureDeviceStandReadyAsync(instance.InstanceId, CadTexts[action switch { "delete" => "DeviceStand.Card.Action.Delete", "detach" => "Template.Card.DetachConfirm", _ => "DeskPlate.Card.Action.Copy" }])) return;
            // Re-reads the instance from the session, since the readiness step may have reverted
            // it. Falls back to the passed instance if it is no longer listed.
            instance = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == instance.InstanceId)?.Instance ?? instance;
            switch (action)
            {
                case "copy":
                    // The new suite gets the next free default name, and its first output is
                    // selected.
                    var copy = await _session.CopyPartSetAsync(instance.InstanceId, _session.NextPartSetName(CadTexts["Template.DefaultName.DeviceStand"]));
                    SelectDesignItems([copy.Outputs[0].ItemId]);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("DeviceStand.Card.Copied", copy.SuiteName), false);
                    break;
                case "copy-geometry":
                    var geometryCopy = await _session.CopyPartSetMemberAsGeometryAsync(itemId);
                    SelectDesignItems([geometryCopy]);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("Template.Card.CopiedGeometry"), false);
                    break;
                case "detach":
                    if (await DeskPlateDialog.AskAsync(CadTexts["DeskPlate.Card.DetachTitle"], CadTexts.Format("DeviceStand.Card.DetachBody", instance.SuiteName), "detach", CadTexts["Template.Card.DetachConfirm"], []) != "detach") return;
                    // An open edit of this instance is closed before the suite is detached or
                    // deleted.
                    if (_standEdit?.InstanceId == instance.InstanceId) CloseDeviceStand();
                    await _session.DetachPartSetAsync(instance.InstanceId);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("DeskPlate.Card.Detached"), false);
                    break;
                case "delete":
                    if (await DeskPlateDialog.AskAsync(CadTexts["DeviceStand.Card.DeleteTitle"], CadTexts.Format("DeviceStand.Card.DeleteBody", instance.SuiteName), "suite", CadTexts["DeviceStand.Card.DeleteSuite"], []) != "suite") return;
                    if (_standEdit?.InstanceId == instance.InstanceId) CloseDeviceStand();
                    await _session.DeletePartSetAsync(instance.InstanceId);
                    ClearDesignItemSelection();
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("DeviceStand.Card.Deleted"), false);
                    break;
            }
            // Refreshing runs only after an action completes. A declined confirmation returns
            // before reaching it.
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
            RefreshDeskPlateItemCard();
            RefreshViewportDimensions();
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            // Only these three exception types are shown as a status message. Any other exception
            // propagates.
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(ex)), false);
        }
    }
}
