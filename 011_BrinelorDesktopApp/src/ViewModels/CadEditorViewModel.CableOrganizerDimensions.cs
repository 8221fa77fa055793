/*
 * Builds the viewport measurements for a cable organizer template item, its property card with
 * actions, and the copy, detach and delete handlers behind those actions.
 * BuildCableOrganizerDimensions evaluates the instance parameters into organizer geometry. It then
 * writes points in template-local millimetres and maps them to world space through one
 * TemplateWorldMapping. The card and the action handler share the session. Every finished action
 * refreshes the object tree, preview, card and viewport dimensions, so the card and dimensions
 * rebuild from the new session state.
 */
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using gVector3 = System.Numerics.Vector3;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Returns null when the item does not map to a cable organizer, is hidden, or evaluates to no
    /// geometry or no routes. The group chooses which set of dimensions to draw, and any unknown
    /// group draws the overall set. The slot picks the route that route-specific dimensions
    /// describe. referenceShown adds outline paths for cables, screws and pads. insertProgress
    /// animates the shown route's cable.
    /// </summary>
    internal static ViewportDimensionSet BuildCableOrganizerDimensions(CadDocument document, Guid itemId, string group,
        bool assemblyView, int slot, bool referenceShown, int? insertProgress)
    {
        // A null mapping means the item is not an instance of this template, so nothing is drawn.
        var map = TemplateWorldMapping.Create(document, itemId, assemblyView, "stands-holders.cable-organizer");
        if (map is null || !map.Item.IsVisible) return null!;
        var instance = map.Instance;
        var obj = map.Object;
        var natural = map.Size;
        var geometry = CableOrganizerParameterResolver.Evaluate(instance.Parameters);
        // Routes must hold at least one entry, because later steps read Routes[0] and Routes[^1]
        // without checking.
        if (!geometry.HasGeometry || geometry.Routes.Count == 0) return null!;
        // The default arm matches the default case of the switch below, so an unknown group gets
        // the overall title and the overall dimensions.
        string GroupTitle = group switch
        {
            "route" => UiTexts["CableOrganizer.Dim.Group.Route"],
            "arrange" => UiTexts["CableOrganizer.Dim.Group.Arrange"],
            "mount" => UiTexts["CableOrganizer.Dim.Group.Mount"],
            _ => UiTexts["CableOrganizer.Dim.Group.Overall"]
        };
        // Per-axis scale is the placed size divided by the template's natural size. For example, a
        // natural X of 100 placed at 150 gives 1.5, and an unscaled item gives 1 on every axis.
        var scale = new gVector3((float)(obj.Transform.Size.X / natural.X), (float)(obj.Transform.Size.Y / natural.Y), (float)(obj.Transform.Size.Z / natural.Z));
        // A tolerance of 0.0001 per axis decides whether the item counts as resized. Add uses this
        // flag to choose between the model value and the measured world distance.
        bool scaled = Math.Abs(scale.X - 1) > 0.0001 || Math.Abs(scale.Y - 1) > 0.0001 || Math.Abs(scale.Z - 1) > 0.0001;
        var items = new List<ViewportDimension>();
        var references = new List<ViewportReference>();
        // The leader offset grows with the larger footprint side but is clamped to 5..10. A
        // product of 3 gives 5, and a product of 14 gives 10.
        double hx = geometry.W / 2, hy = geometry.Dp / 2, offset = Math.Clamp(Math.Max(geometry.W, geometry.Dp) * Stencil2DBridgeWidthStep, 5, 10);
        // A slot with no matching route falls back to the first route rather than failing.
        var shown = geometry.Routes.FirstOrDefault(route => route.Slot == slot) ?? geometry.Routes[0];
        // Most dimensions sit on the front face at y = -hy, so they stay outside the solid.
        double y0 = -hy;
        // T binds the shared item list, scale and scaled flag, so each call in the switch only
        // passes the geometry.
        void T(string id, string label, (double X, double Y, double Z) from, (double X, double Y, double Z) to,
            (double X, double Y, double Z) outside, double value) => Add(items, id, label, from, to, outside, value, scale, scaled);
        switch (group)
        {
            case "route":
                {
                    var s = shown.Section;
                    // The hole diameter spans the section at its centre height Zc. Its outside
                    // offset pulls the label down to z = -0.6 × offset, below the block's base.
                    T("route.D", UiTexts.Format("CableOrganizer.Dim.Hole", shown.Label), (shown.X - s.R, y0, s.Zc), (shown.X + s.R, y0, s.Zc), (0, 0, -(s.Zc + offset * 0.6)), shown.Hole);
                    // zb is halfway between ZUp and Top - Re, or ZUp itself when that span is
                    // negative. For example, ZUp 10, Top 20 and Re 2 give 10 + 8 / 2 = 14.
                    double zb = s.ZUp + Math.Max(0, s.Top - s.Re - s.ZUp) / 2;
                    // The offset H - zb + 0.6 × offset lifts the entry-width label above the top
                    // face whatever zb is.
                    T("route.w", UiTexts.Format("CableOrganizer.Dim.Entry", shown.Label), (shown.X - s.A, y0, zb), (shown.X + s.A, y0, zb), (0, 0, geometry.H - zb + offset * 0.6), shown.Entry);
                    // The residual dimension runs vertically from the base to the section bottom.
                    // Its label is pushed left past the hole radius.
                    T("route.tb", UiTexts["CableOrganizer.Dim.Residual"], (shown.X, y0, 0), (shown.X, y0, s.Bottom), (-(s.R + offset * 0.5), 0, 0), s.Bottom);
                    Note("route.d", (shown.X, y0, s.Zc), (shown.X + s.R + 6, y0 - 6, s.Zc + 4), UiTexts.Format("CableOrganizer.Dim.DiameterNote", CableOrganizerParameterResolver.F(Math.Round(shown.Diameter, 3)), CableOrganizerParameterResolver.F(Math.Round(shown.Delta, 3)), CableOrganizerParameterResolver.F(Math.Round(s.Lip, 3))));
                    Note("route.direction", (shown.X, y0, geometry.H), (shown.X, y0 - 6, geometry.H + 8), UiTexts["CableOrganizer.Dim.EntryDirection"]);
                }
                break;
            case "arrange":
                {
                    double zc = geometry.H;
                    // Walks adjacent route pairs, so n routes give n - 1 centre dimensions and a
                    // single route gives none.
                    for (int i = 0; i + 1 < geometry.Routes.Count; i++)
                    {
                        var a = geometry.Routes[i]; var b = geometry.Routes[i + 1];
                        // Alternating 0.6 and 1.0 times the offset by index parity staggers
                        // neighbouring centre labels so they do not overlap.
                        T("arrange.center." + i, UiTexts["CableOrganizer.Dim.Center"], (a.X, y0, zc), (b.X, y0, zc), (0, 0, offset * (0.6 + 0.4 * (i % 2))), b.X - a.X);
                        double bb = Math.Min(a.Section.Zc, b.Section.Zc);
                        // A gap note is added only where RealGaps has an entry for this pair;
                        // fewer gaps than pairs is tolerated.
                        if (i < geometry.RealGaps.Count)
                            Note("arrange.gap." + i, ((a.X + b.X) / 2, y0, bb), ((a.X + b.X) / 2, y0 - 6, bb - 4), UiTexts.Format("CableOrganizer.Dim.Gap", CableOrganizerParameterResolver.F(Math.Round(geometry.RealGaps[i], 3))));
                    }
                    var first = geometry.Routes[0]; var last = geometry.Routes[^1];
                    // The end distances use 1.4 × offset, which is beyond the largest centre
                    // offset of 1.0. They run from the block edge at ±BlockHalf to the outer edge
                    // of the first or last route.
                    T("arrange.endLeft", UiTexts["CableOrganizer.Dim.End"], (-geometry.BlockHalf, y0, zc), (first.X - first.Section.OuterWidth / 2, y0, zc), (0, 0, offset * 1.4), geometry.EndLeft);
                    T("arrange.endRight", UiTexts["CableOrganizer.Dim.End"], (last.X + last.Section.OuterWidth / 2, y0, zc), (geometry.BlockHalf, y0, zc), (0, 0, offset * 1.4), geometry.EndRight);
                    Note("arrange.current", (shown.X, y0, shown.Section.Zc), (shown.X, y0 - 8, -4), UiTexts.Format("CableOrganizer.Dim.CurrentRoute", shown.Label, CableOrganizerParameterResolver.F(Math.Round(shown.X, 3))));
                }
                break;
            case "mount":
                // Screw-mount dimensions need both the screw flag and a hole position. Any other
                // combination falls to the surface note.
                if (geometry.IsScrew && geometry.MountX is double mx)
                {
                    double tb = geometry.EarThickness; double r = geometry.MountHole / 2;
                    // Hole spacing is measured across the ear top at height tb, and its value is 2
                    // × mx. The label is pushed in front of the block by hy + offset.
                    T("mount.spacing", UiTexts["CableOrganizer.Dim.Spacing"], (-mx, 0, tb), (mx, 0, tb), (0, -(hy + offset), 0), 2 * mx);
                    Note("mount.hole", (mx, 0, tb), (mx + 6, -hy - 6, tb + 4), UiTexts.Format("CableOrganizer.Dim.MountHole", CableOrganizerParameterResolver.F(Math.Round(geometry.MountHole, 3))));
                    if (geometry.MountEdge is double me)
                        Note("mount.edge", (mx + r, 0, tb), (mx + r + 6, hy + 4, tb + 4), UiTexts.Format("CableOrganizer.Dim.MountEdge", CableOrganizerParameterResolver.F(Math.Round(me, 3))));
                    // The head note reports the seat value under an OK or conflict text, depending
                    // on head.Ok.
                    if (geometry.Head is { } head) Note("mount.head", (-mx, 0, tb), (-mx - 6, hy + 6, tb + 6), UiTexts.Format(head.Ok ? "CableOrganizer.Dim.HeadOk" : "CableOrganizer.Dim.HeadConflict", CableOrganizerParameterResolver.F(Math.Round(head.Seat, 3))));
                    if (geometry.Tool is { } tool)
                        Note("mount.tool", (-mx, 0, tool.Z0), (-mx - 8, -hy - 6, tool.Z0 + 8), UiTexts[tool.Ok ? "CableOrganizer.Dim.ToolOk" : "CableOrganizer.Dim.ToolBlocked"]);
                    if (referenceShown)
                    {
                        // Head diameter, head height and tool diameter come straight from the
                        // parameters. A value of zero or less skips its outline.
                        double headD = CableOrganizerParameterResolver.N(instance.Parameters, "hd"),
                               headH = CableOrganizerParameterResolver.N(instance.Parameters, "hh"),
                               toolD = CableOrganizerParameterResolver.N(instance.Parameters, "td");
                        // Outlines are mirrored to both holes at ±mx, but only the left hole (side
                        // -1) carries labels, so each label appears once.
                        foreach (int side in new[] { -1, 1 })
                        {
                            // The screw axis is a straight line from the ear top down to z = -6.
                            // Straight lines pass false as the second argument, while the circles
                            // and the pad outline pass true.
                            references.Add(new(ReferencePath([(side * mx, 0, tb), (side * mx, 0, -6)]), false, side < 0 ? UiTexts["CableOrganizer.Dim.Screw"] : null));
                            if (headD > 0)
                            {
                                // The head outline sits on the ear top. A positive head height
                                // adds a second circle at the head's top.
                                references.Add(new(ReferencePath(HorizontalCircle(side * mx, 0, tb, headD / 2)), true, side < 0 ? UiTexts["CableOrganizer.Dim.ScrewHead"] : null));
                                if (headH > 0)
                                    references.Add(new(ReferencePath(HorizontalCircle(side * mx, 0, tb + headH, headD / 2)), true, null));
                            }
                            if (toolD > 0)
                                references.Add(new(ReferencePath(HorizontalCircle(side * mx, 0, tb + Math.Max(headH, 0) + 12, toolD / 2)), true,
                                    side < 0 ? UiTexts["CableOrganizer.Dim.Tool"] : null));
                        }
                    }
                }
                else
                {
                    // Non-screw mounts show only a surface note with the footprint W × Dp.
                    Note("mount.surface", (0, 0, 0), (0, -hy - 8, -4), UiTexts.Format("CableOrganizer.Dim.Surface", CableOrganizerParameterResolver.F(Math.Round(geometry.W, 3)),
                        CableOrganizerParameterResolver.F(Math.Round(geometry.Dp, 3))));
                    if (CableOrganizerParameterResolver.B(instance.Parameters, "pad.on") && referenceShown)
                    {
                        double pw = CableOrganizerParameterResolver.N(instance.Parameters, "pad.w") / 2, pl = CableOrganizerParameterResolver.N(instance.Parameters, "pad.l") / 2;
                        // The pad is a rectangle centred on the origin at z = 0, built from half
                        // its width and half its length.
                        references.Add(new(ReferencePath([(-pw, -pl, 0), (pw, -pl, 0), (pw, pl, 0), (-pw, pl, 0)]), true, UiTexts["CableOrganizer.Dim.Pad"]));
                    }
                }
                break;
            default:
                {
                    // The overall group measures length, depth and height. Screw mounts add the
                    // ear thickness.
                    T("overall.w", UiTexts["CableOrganizer.Dim.Length"], (-hx, y0, 0), (hx, y0, 0), (0, -offset, 0), geometry.W);
                    T("overall.d", UiTexts["CableOrganizer.Dim.Depth"], (hx, -hy, 0), (hx, hy, 0), (offset, 0, 0), geometry.Dp);
                    T("overall.h", UiTexts["CableOrganizer.Dim.Height"], (-geometry.BlockHalf, hy, 0), (-geometry.BlockHalf, hy, geometry.H), (-offset * 0.8, 0, 0), geometry.H);
                    if (geometry.IsScrew)
                        T("overall.te", UiTexts["CableOrganizer.Dim.Ear"], (hx, hy, 0), (hx, hy, geometry.EarThickness), (offset * 0.8, 0, 0), geometry.EarThickness);
                }
                break;
        }
        // Each route gets a cable outline: two circles 22 beyond the front and back faces, joined
        // by top and bottom lines, giving a side silhouette along Y.
        if (referenceShown)
        {
            foreach (var r in geometry.Routes)
            {
                double z = r.Path.ZSeat;
                // Only the first route is labelled, so the cable label appears once.
                string? label = r == geometry.Routes[0] ? UiTexts["CableOrganizer.Dim.Cable"] : null;
                string? tone = null;
                // The animation applies only to the shown route and only below 100 percent. At
                // 100, or with no progress, the cable rests at its seat height ZSeat.
                if (insertProgress is int progress && progress < 100 && r.Slot == shown.Slot)
                {
                    // InsertCenter gives the cable centre height at this progress. PenetrationAt
                    // checks the cable radius against the section at that height.
                    z = CableOrganizerModel.InsertCenter(r, progress);
                    var penetration = CableOrganizerParameterResolver.PenetrationAt(r.Section, r.Diameter / 2, z);
                    // A penetration above 0.01 colours all four paths of this cable as danger and
                    // replaces the label with the interference depth. Otherwise the label shows
                    // the progress percentage.
                    if (penetration.Item1 > 0.01)
                        tone = "danger";
                    label = penetration.Item1 > 0.01
                        ? UiTexts.Format("CableOrganizer.Dim.Interference", CableOrganizerParameterResolver.F(Math.Round(penetration.Item1, 3)))
                        : UiTexts.Format("CableOrganizer.Dim.InsertAt", progress);
                }
                double yMove = hy + 22;
                double diameterRadius=r.Diameter/2;
                references.Add(new(ReferencePath(Circle(r.X,-yMove,z,diameterRadius)),true,label){Tone=tone});
                references.Add(new(ReferencePath(Circle(r.X,yMove,z,diameterRadius)),true,null){Tone=tone});
                references.Add(new(ReferencePath([(r.X,-yMove,z+diameterRadius),(r.X,yMove,z+diameterRadius)]),false,null){Tone=tone});
                references.Add(new(ReferencePath([(r.X,-yMove,z-diameterRadius),(r.X,yMove,z-diameterRadius)]),false,null){Tone=tone});
            }
        }
        // The returned set carries the group title alongside the dimensions and reference paths.
        return new(itemId, group, GroupTitle, items, references, null);

        // The start, end and label tip are all mapped from local points, with the tip at from +
        // outside. The offset is handed over as tip - start in world space.
        void Add(List<ViewportDimension> list, string id, string label, (double X, double Y, double Z) from,
            (double X, double Y, double Z) to, (double X, double Y, double Z) outside, double value,
            gVector3 s, bool changedScale)
        {
            var start = map.Point(from.X, from.Y, from.Z);
            var end = map.Point(to.X, to.Y, to.Z);
            var tip = map.Point(from.X + outside.X, from.Y + outside.Y, from.Z + outside.Z);
            // A resized item shows the model value rather than the measured length. For example, a
            // 10 mm hole on an item scaled 1.5 spans 15 world units but is still labelled 10.
            var shown = changedScale ? value : gVector3.Distance(start, end);
            list.Add(new ViewportDimension(ViewportDimensionKind.Linear, start, end, tip - start,
                label + " " + UiTexts.Format("CableOrganizer.Dim.BadgeMm", CableOrganizerParameterResolver.F(Math.Round(shown, 3))), id));
        }
        void Note(string id, (double X, double Y, double Z) f, (double X, double Y, double Z) t, string text)
        {
            // Notes show fixed text on a leader, with no measured value.
            items.Add(new(ViewportDimensionKind.Diameter, map.Point(f.X, f.Y, f.Z), map.Point(t.X, t.Y, t.Z), gVector3.Zero, text, id));
        }
        // Converts local points to world points through the same mapping as the dimensions, so
        // outlines move with the item.
        gVector3[] ReferencePath(IEnumerable<(double X, double Y, double Z)> points)
            => points.Select(p => map.Point(p.X, p.Y, p.Z)).ToArray();

        static double Middle(double a, double b) => (a + b) / 2;
        // The circle lies in the XZ plane at a fixed y and is built from 48 points, one every 7.5
        // degrees. The first point is not repeated at the end.
        static IReadOnlyList<(double X, double Y, double Z)> Circle(double x, double y, double z, double radius)
            => Enumerable.Range(0, 48).Select(index =>
            {
                double angle = 2 * Math.PI * index / 48;
                return (x + radius * Math.Cos(angle), y, z + radius * Math.Sin(angle));
            }).ToArray();
        // A circle lying flat (in the XY plane) at height z.
        static IReadOnlyList<(double X, double Y, double Z)> HorizontalCircle(double x, double y, double z, double radius)
            => Enumerable.Range(0, 48).Select(index =>
            {
                double angle = 2 * Math.PI * index / 48;
                return (x + radius * Math.Cos(angle), y + radius * Math.Sin(angle), z);
            }).ToArray();
    }


    /// <summary>
    /// Builds the card for one output item of a cable organizer instance. Single throws unless
    /// exactly one output belongs to the item. Commands are null wherever the action is not
    /// allowed.
    /// </summary>
    private DeskPlateItemCardViewModel CableOrganizerItemCard(CadDesignItem item, CadPartSetTemplateInstance instance)
    {
        // A non-null block reason makes the instance read-only. The reason text is shown as a
        // warning notice and used as the edit button's hint.
        string? locked = _session.GetPartSetBlockReason(instance.InstanceId) is { } protection ? PartSetBlockText(protection, "B-LOCKED-MEMBER") : null;
        var output = instance.Outputs.Single(o => o.ItemId == item.Id);
        var geometry = CableOrganizerParameterResolver.Evaluate(instance.Parameters);
        var lines = new List<DeskPlateLine> {
            new(CadTexts["DeskPlate.Card.Source"], CadTexts.Format("CableOrganizer.Card.SourceValue", CableOrganizerDetail(instance)), "Design.CableOrganizer.Card.Source"),
            new(CadTexts["DeskPlate.Card.Role"], CadTexts.Format("CableOrganizer.Card.RoleValue", CableOrganizerRoleName(output.Role), output.Revision ?? 1), "Design.CableOrganizer.Card.Role"),
            new(CadTexts["CableOrganizer.Card.RouteIds"], string.Join(CadTexts["Template.Host.ListSeparator"], geometry.Routes.Select(r => r.Label + " " + r.Id)), "Design.CableOrganizer.Card.RouteIds")
        };
        lines.AddRange(CableOrganizerSummaryLines(instance));
        // The geometry fingerprint is shown only when it has at least 8 characters, and then only
        // its first 8. The item id is shortened the same way from its "N" form.
        if (output.GeometryFingerprint is { Length: >= 8 } fingerprint) lines.Add(new(CadTexts["CableOrganizer.Card.Geometry"], fingerprint[..8], "Design.CableOrganizer.Card.Geometry"));
        lines.Add(new(CadTexts["DeskPlate.Card.ItemId"], item.Id.ToString("N")[..8], "Design.CableOrganizer.Card.ItemId"));
        // Editing needs both an unblocked instance and a closed template settings panel. Otherwise
        // the hint is the block reason or the finish-session text.
        bool canEdit = locked is null && !IsTemplateSettingsOpen;
        var notices = new List<DeskPlateNotice>();
        if (locked is not null) notices.Add(new(PpNoticeKind.Warning, locked, "Design.CableOrganizer.Card.Blocked"));
        return new() {
            Title = CadTexts.Format("CableOrganizer.Card.Title", instance.SuiteName), Lines = lines, Notices = notices,
            PrimaryActions = [new(CadTexts["Template.Card.EditTemplate"], canEdit ? new AsyncRelayCommand(() => EditCableOrganizerAsync(instance)) : null, "Design.CableOrganizer.Card.EditTemplate", "soft", locked ?? CadTexts["Template.Card.FinishSessionFirst"]),
            new(CadTexts["CableOrganizer.Card.Output"], CanModifyFormalDocument ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync([item.Id])) : null, "Design.CableOrganizer.Card.Output", "soft", "")],
            SuiteActions = [new(CadTexts["CableOrganizer.Card.Copy"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunCableOrganizerActionAsync("copy", instance, item.Id)) : null, "Design.CableOrganizer.Card.Copy", "ghost", ""),
            new(CadTexts["DeskPlate.Card.CopyMemberConfirm"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunCableOrganizerActionAsync("copy-geometry", instance, item.Id)) : null, "Design.CableOrganizer.Card.CopyGeometry", "ghost", ""),
            new(CadTexts["DoorSign.Card.Detach"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunCableOrganizerActionAsync("detach", instance, item.Id)) : null, "Design.CableOrganizer.Card.Detach", "ghost", ""),
            new(CadTexts["Template.Card.Delete"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunCableOrganizerActionAsync("delete", instance, item.Id)) : null, "Design.CableOrganizer.Card.Delete", "danger", "")]
        };
    }


    /// <summary>
    /// Runs one card action after EnsureCableOrganizerReadyAsync agrees, passing it action-specific
    /// prompt text. A declined confirmation dialog returns before the refresh steps. Only the three
    /// listed exception types become a status message; other exceptions propagate.
    /// </summary>
    private async Task RunCableOrganizerActionAsync(string action, CadPartSetTemplateInstance instance, Guid itemId)
    {
        try
        {
            if (!await EnsureCableOrganizerReadyAsync(instance.InstanceId,
                action == "delete" ? CadTexts["DoorSign.Card.Action.Delete"] :
                action == "detach" ? CadTexts["Template.Card.DetachConfirm"] : CadTexts["DeskPlate.Card.Action.Copy"])) return;
            // Switches to the session's current instance with the same id, keeping the passed one
            // if the session no longer lists it.
            instance = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == instance.InstanceId)?.Instance ?? instance;
            if (action == "copy")
            {
                var copy = await _session.CopyPartSetAsync(instance.InstanceId, _session.NextPartSetName(CadTexts["Template.DefaultName.CableOrganizer"]));
                // Selects the first output of the new copy.
                SelectDesignItems([copy.Outputs[0].ItemId]);
                SetCadDisplayStatus(Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource("CableOrganizer.Host.Copied", copy.SuiteName), false);
            }
            else if (action == "copy-geometry")
            {
                var copied = await _session.CopyPartSetMemberAsGeometryAsync(itemId);
                SelectDesignItems([copied]);
                SetCadDisplayStatus(Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource("Template.Card.CopiedGeometry", Array.Empty<object>()), false);
            }
            else if (action == "detach")
            {
                if (await DeskPlateDialog.AskAsync(CadTexts["DeskPlate.Card.DetachTitle"],
                    CadTexts.Format("CableOrganizer.Card.DetachBody", instance.SuiteName), "detach", CadTexts["Template.Card.DetachConfirm"], []) != "detach") return;
                // Closes the open organizer editor when it edits this instance, before the
                // instance is detached.
                if (_clipEdit?.InstanceId == instance.InstanceId)
                    CloseCableOrganizer();
                await _session.DetachPartSetAsync(instance.InstanceId);
                SetCadDisplayStatus(Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource("DeskPlate.Card.Detached", Array.Empty<object>()), false);
            }
            else if (action == "delete")
            {
                if (await DeskPlateDialog.AskAsync(CadTexts["CableOrganizer.Card.DeleteTitle"],
                    CadTexts.Format("CableOrganizer.Card.DeleteBody", instance.SuiteName), "delete", CadTexts["CableOrganizer.Card.DeleteConfirm"], []) != "delete") return;
                // Closes the open organizer editor when it edits this instance, before the
                // instance is deleted.
                if (_clipEdit?.InstanceId == instance.InstanceId) CloseCableOrganizer();
                await _session.DeletePartSetAsync(instance.InstanceId);
                ClearDesignItemSelection();
                SetCadDisplayStatus(Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource("CableOrganizer.Card.Deleted", Array.Empty<object>()), false);
            }
            // Reached after every completed action, and also for any action name the branches
            // above do not match.
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
            RefreshDeskPlateItemCard();
            RefreshViewportDimensions();
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            SetCadDisplayStatus(Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(ex)), false);
        }
    }

    /// <summary>
    /// Blocks are cached by id, so repeated calls return the same view model. A new block gets the
    /// key "clip." plus the id.
    /// </summary>
    private DeskPlateBlockViewModel ClipBlock(string id)
    {
        if (_clipBlocks.TryGetValue(id, out var block)) return block;
        return _clipBlocks[id] = new DeskPlateBlockViewModel("clip." + id);
    }

    /// <summary>
    /// Clears every other part of the cached block, so it shows only this single notice.
    /// </summary>
    private DeskPlateBlockViewModel ClipNote(string id, PpNoticeKind kind, string message)
    {
        var vm = ClipBlock(id);
        vm.Lines = []; vm.Chips = []; vm.Actions = []; vm.Figure = null; vm.FigureAccent = null; vm.FigureCaption = "";
        vm.Caption = "";
        vm.Notices = [new(kind, message, "Design.CableOrganizer.Note." + id)];
        return vm;
    }

    private static string ClipMm(double value) => CableOrganizerParameterResolver.F(Math.Round(value, 3));
    /// <summary>
    /// Rounds to the given digits but formats with at most two decimals in the current culture. For
    /// example, 1.2345 with 3 digits becomes 1.235, then prints as "1.24" in a culture using a
    /// decimal point.
    /// </summary>
    private static string ClipNumber(double value, int digits = 2) => Math.Round(value, digits).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
    /// <summary>
    /// Joins three millimetre values as "x × y × z mm".
    /// </summary>
    private static string ClipT3(double x, double y, double z) => $"{ClipMm(x)} × {ClipMm(y)} × {ClipMm(z)} mm";

    internal static string CableOrganizerDetail(CadPartSetTemplateInstance instance)
    {
        var p = instance.Parameters;
        // Combines the route count, the display names of the dmode, entry and mount choices, and
        // the instance's result version into one localized line.
        return UiTexts.Format("CableOrganizer.Card.Detail", CableOrganizerRoutes.Count(p), CableOrganizerChoiceName("dmode", CableOrganizerParameterResolver.E(p, "dmode")), CableOrganizerChoiceName("entry", CableOrganizerParameterResolver.E(p, "entry")), CableOrganizerChoiceName("mount", CableOrganizerParameterResolver.E(p, "mount")), instance.ResultVersion);
    }
}
