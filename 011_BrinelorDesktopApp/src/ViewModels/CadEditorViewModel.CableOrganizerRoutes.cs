/*
 * Builds the 2D schematic figures for a cable organizer template and handles editing of its routes
 * (cable slots): which route is selected, recovery from a pending count draft, the routes block of
 * the settings panel, and delete confirmation. The figure builders combine polygons from the
 * evaluated model with union and difference, then convert the main figure and its accent using one
 * shared offset so the two overlay exactly. A route can be selected from a panel row, from a
 * viewport hit mapped back into template-local coordinates, or by a step command. While the count
 * field "n" holds a pending draft, route actions are disabled and the block shows a warning.
 */
using Avalonia.Media;
using Clipper2Lib;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.CableOrganizer;
using TorviNia.Importing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.Slicing;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Id of the edited organizer item; a viewport hit is only used when its object's ItemId equals
    /// this value.
    /// </summary>
    private Guid _clipItemId;

    /// <summary>
    /// Front outline: the block profile, plus ear strips on both sides for a screw mount with a
    /// MountX, with a gap of MountHole width centred on ±mx. Example with W=60, mx=25, MountHole=4,
    /// BlockHalf=15 on the positive side: outer=30, back=2, so one strip spans 27..30 and the other
    /// 14.95..23, leaving the 23..27 hole gap. Both strips are EarThickness tall, and the union
    /// merges them with the block.
    /// </summary>
    private static Vector2[][] ClipFront(CableOrganizerModel model)
    {
        var parts = new List<Vector2[]>
        {
            CableOrganizerGeometry.BlockProfile(model).Select(p => ClipV(p.X, p.Y)).ToArray(),
        };
        if (model.IsScrew && model.MountX is { } mx)
        {
            foreach (var sign in new[] { -1, 1 })
            {
                var outer = sign * model.W / 2;
                // Set 0.05 inside BlockHalf, so the inner strip reaches slightly into the span up
                // to BlockHalf.
                var inner = sign * (model.BlockHalf - 0.05);
                var back = model.MountHole / 2;
                // Min and Max order the corners so one formula serves both signs.
                parts.Add(ClipRect(Math.Min(outer, sign * (mx + back)), 0, Math.Max(outer, sign * (mx + back)), model.EarThickness));
                parts.Add(ClipRect(Math.Min(sign * (mx - back), inner), 0, Math.Max(sign * (mx - back), inner), model.EarThickness));
            }
        }
        return NameplatePlanarGeometry.Union(parts);
    }

    /// <summary>
    /// Entry figure for one route: a vertical bar around the route clipped to the front outline.
    /// The accent holds the seat circle, two edge strokes from ZSeat up to ZTop, and a ring at
    /// First.Z when a first position exists. Both geometries use the bar's left and top as origin
    /// so they line up.
    /// </summary>
    private static Geometry CableOrganizerEntryFigure(CableOrganizerModel model, CableOrganizerRoute route, out Geometry accent)
    {
        // Example: OuterWidth 8, Hole 9, B 1 gives 9/2 + max(2, 1) = 6.5; at least 2 is always
        // added on each side.
        var halfWidth = Math.Max(route.Section.OuterWidth, route.Hole) / 2 + Math.Max(2, model.B);
        Vector2[] normalBar = ClipRect(route.X - halfWidth, -0.5, route.X + halfWidth, model.H + route.Diameter + 3);
        // A minus (A minus F) equals the intersection of A and F, so this keeps only the part of
        // the bar inside the front outline.
        var limitingBar = NameplatePlanarGeometry.Difference([normalBar], NameplatePlanarGeometry.Difference([normalBar], ClipFront(model)));
        // Stroke width grows with the bar, with a floor of 0.08; for halfWidth 6.5 it is 0.108.
        var stroke = Math.Max(0.08, halfWidth / 60);
        var p = route.Path;
        List<Vector2[]> accentParts =
        [
            ClipCircle(route.X, p.ZSeat, route.Diameter / 2, 40),
            ClipRect(route.X - route.Diameter / 2 - stroke / 2, p.ZSeat, route.X - route.Diameter / 2 + stroke / 2, p.ZTop),
            ClipRect(route.X + route.Diameter / 2 - stroke / 2, p.ZSeat, route.X + route.Diameter / 2 + stroke / 2, p.ZTop),
        ];
        if (p.First is not null)
        {
            accentParts.AddRange(Outline([ClipCircle(route.X, p.First.Z, route.Diameter / 2, 40)], stroke * 1.5));
        }
        var bounds = NameplatePlanarGeometry.Bounds([normalBar]);
        var x0 = bounds.Left; var y0 = bounds.Top;
        accent = FigureGeometry(NameplatePlanarGeometry.Union(accentParts), x0, y0);
        return FigureGeometry(limitingBar, x0, y0);
    }

    /// <summary>
    /// Arrange figure: the front outline, with an accent of thin vertical ridges from each route's
    /// section centre Zc up to H+2, plus a ring around the hole of the given slot.
    /// </summary>
    private static Geometry CableOrganizerArrangeFigure(CableOrganizerModel model, int slot, out Geometry accent)
    {
        var front = ClipFront(model);
        var strip = Math.Max(Stencil2DBridgeWidthStep, model.W / 260);
        var ridge = new List<Vector2[]>();
        foreach (var r in model.Routes)
        {
            ridge.Add(ClipRect(r.X - strip / 2, r.Section.Zc, r.X + strip / 2, model.H + 2));
        }
        // If no route has this slot, the ridges are drawn without a ring.
        if (model.Routes.FirstOrDefault(r => r.Slot == slot) is { } own)
        {
            ridge.AddRange(Outline([ClipCircle(own.X, own.Section.Zc, own.Hole / 2, 40)], strip * 2));
        }
        // The extra rectangle reaching H+2 puts the ridge tops inside the bounds; the origin adds
        // a margin of 1.
        var parts = front.Append(ClipRect(-model.W / 2, 0, model.W / 2, model.H + 2)).ToArray();
        var bounds = NameplatePlanarGeometry.Bounds(parts);
        var x0 = bounds.Left - 1; var y0 = bounds.Top + 1;
        accent = FigureGeometry(NameplatePlanarGeometry.Union(ridge), x0, y0);
        return FigureGeometry(front, x0, y0);
    }

    /// <summary>
    /// Mount figure seen from above: a W by Dp rounded rectangle, with two mount holes at ±mx cut
    /// out for a screw mount. The accent shows each route's diameter band across the full depth,
    /// and either screw head and thread rings or a pad outline when "pad.on" is set.
    /// </summary>
    private static Geometry CableOrganizerMountFigure(CableOrganizerModel model,
        IReadOnlyDictionary<string, TemplateParameterValue> values, out Geometry accent)
    {
        var hw = model.W / 2; var dh = model.Dp / 2;
        var strip = Math.Max(EmbossTool2DSeamMargin, model.W / 240);
        var outline = ClipRoundedRect(-hw, -dh, hw, dh, model.Rb, 8);
        var holes = model.IsScrew && model.MountX is { } mx
            ? new[] { ClipCircle(-mx, 0, model.MountHole / 2, 40), ClipCircle(mx, 0, model.MountHole / 2, 40) }
            : Array.Empty<Vector2[]>();
        var body = NameplatePlanarGeometry.Difference([outline], holes);
        List<Vector2[]> options = [];
        foreach (var r in model.Routes) options.Add(ClipRect(r.X - r.Diameter / 2, -dh - 2, r.X + r.Diameter / 2, dh + 2));
        if (model.IsScrew && model.MountX is { } m2)
        {
            // A head or thread ring is only drawn when its value is above zero.
            var head = CableOrganizerParameterResolver.N(values, "hd"); var thread = CableOrganizerParameterResolver.N(values, "td");
            foreach (var sign in new[] { -1, 1 })
            {
                if (head > 0) options.AddRange(Outline([ClipCircle(sign * m2, 0, head / 2, 40)], strip));
                if (thread > 0) options.AddRange(Outline([ClipCircle(sign * m2, 0, thread / 2, 40)], strip * 1.6));
            }
        }
        else if (CableOrganizerParameterResolver.B(values, "pad.on"))
        {
            var pw = CableOrganizerParameterResolver.N(values, "pad.w") / 2; var pl = CableOrganizerParameterResolver.N(values, "pad.l") / 2;
            options.AddRange(Outline([ClipRect(-pw, -pl, pw, pl)], strip * 1.5));
        }
        // The bounds include bands 2 beyond the depth so the route bands stay inside the figure.
        var bounds = NameplatePlanarGeometry.Bounds([outline, ClipRect(-hw, -dh - 2, hw, dh + 2)]);
        var x0 = bounds.Left - 1; var y0 = bounds.Top + 1;
        // With no options the accent is still built, from an empty polygon list.
        accent = FigureGeometry(options.Count > 0 ? NameplatePlanarGeometry.Union(options) : Array.Empty<Vector2[]>(), x0, y0);
        return FigureGeometry(body, x0, y0);
    }

    /// <summary>
    /// True while the count field has a draft error or a deferred draft.
    /// </summary>
    internal bool CableOrganizerCountPending =>
        (_clipEdit?.DraftErrors.ContainsKey("n") ?? false) || _clipDeferredDrafts.ContainsKey("n");

    /// <summary>
    /// Raw text typed into the count field, or null when there is no panel or no "n" field.
    /// </summary>
    internal string? CableOrganizerCountText =>
        _clipPanel is { } panel && panel.Fields.TryGetValue("n", out var @field) ? @field.RawDraftText : null;

    /// <summary>
    /// A non-empty draft gives the invalid message with the limit 8 and the committed count;
    /// otherwise the empty-field message with the committed count.
    /// </summary>
    internal string CableOrganizerCountReason()
    {
        var committed = CableOrganizerRoutes.Count(CableOrganizerValues());
        var bad = CableOrganizerCountText;
        return !string.IsNullOrEmpty(bad)
            ? CadTexts.Format("CableOrganizer.Host.CountInvalid", bad, 8, committed)
            : CadTexts.Format("CableOrganizer.Host.CountEmpty", committed);
    }

    /// <summary>
    /// Acts only while a count draft is pending. The draft is resolved and discarded while
    /// _clipUpdating is set, and the flag is cleared in finally even if either call throws. A
    /// rebuild is scheduled only when no draft errors remain and the edit is either not applied or
    /// RestoreCommittedIfUnchanged returns false. A given note replaces the default "restored"
    /// status.
    /// </summary>
    internal void RestoreCableOrganizerCount(Func<string>? note)
    {
        if (_clipEdit is not { } edit || _clipPanel is not { } panel || !CableOrganizerCountPending) return;
        _clipUpdating = true;
        try
        {
            edit.ResolveDraft("n");
            panel.DiscardDraft("n");
        }
        finally { _clipUpdating = false; }
        if (edit.DraftErrors.Count == 0 && (!edit.IsApplied || !RestoreCommittedIfUnchanged(edit, CableOrganizerValues(), edit.Committed?.Parameters)))
        {
            ScheduleCableOrganizerBuild();
        }
        // The count is read again after the draft is discarded, so the status shows the committed
        // value.
        var committed = CableOrganizerRoutes.Count(CableOrganizerValues());
        panel.SetLocalizedStatus(note ?? (() => CadTexts.Format("CableOrganizer.Host.CountRestored", committed)));
        UpdateCableOrganizerEligibility();
        RefreshCableOrganizerPanel();
        RefreshObjectTree();
    }

    /// <summary>
    /// Clamps the slot to 1..route count and does nothing if the slot is already current; otherwise
    /// it notifies, then refreshes the panel, the dimensions and the preview.
    /// </summary>
    public void SelectCableOrganizerRoute(int slot)
    {
        if (_clipEdit is null || _clipPanel is not { } panel) return;
        // Math.Clamp throws when max is below min, so the count is raised to at least 1. With 3
        // routes, slot 5 becomes 3 and slot 0 becomes 1.
        var routeCount = Math.Max(1, CableOrganizerRoutes.Count(CableOrganizerValues()));
        slot = Math.Clamp(slot, 1, routeCount);
        if (slot == _clipSlot) return;
        _clipSlot = slot;
        OnPropertyChanged(nameof(CableOrganizerSlot));
        panel.RefreshResolution();
        RefreshCableOrganizerPanel();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// Picks a route from a viewport hit, but only in the assembled or section view and only for an
    /// object of the edited item. Nothing happens if the pose matrix cannot be inverted.
    /// </summary>
    private void SelectCableOrganizerRouteAt(Guid objectId, WorkspacePoint3 hit)
    {
        if (_clipEdit is null || _clipPanel is not { } panel ||
            _clipViewMode is not ("assembled" or "section")) return;
        var document = _session.PreviewDocument;
        if (document.Objects.FirstOrDefault(o => o.Id == objectId)?.ItemId != _clipItemId
            || document.Items?.FirstOrDefault(i => i.Id == _clipItemId) is not { } item) return;
        var instance = CableOrganizerObservedInstance(document);
        if (instance is null
            || !Matrix4x4.Invert(PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse())), out var inverse)) return;
        // The inverse of the pose composed with the inverted source frame maps the world hit into
        // item space; the instance origin is then subtracted.
        var local = Vector3.Transform(new Vector3((float)hit.X, (float)hit.Y, (float)hit.Z), inverse);
        double x = local.X - instance.Origin.X;
        double z = local.Z - instance.Origin.Z;
        // A route qualifies when x is within half its outer width and z is at or above the section
        // bottom Zc - R, each with 0.001 tolerance; the route nearest in x wins.
        var route = CableOrganizerParameterResolver.Evaluate(instance.Parameters).Routes
            .Where(r => Math.Abs(x - r.X) <= r.Section.OuterWidth / 2 + 0.001 && z >= r.Section.Zc - r.Section.R - 0.001)
            .OrderBy(r => Math.Abs(x - r.X)).FirstOrDefault();
        if (route is not null) SelectCableOrganizerRoute(route.Slot);
    }

    /// <summary>
    /// Fills the routes block: one row per slot, the current-slot caption, footer, route actions
    /// limited to 8 routes and at least one, and a warning while the count is pending.
    /// </summary>
    private void RefreshCableOrganizerRoutesBlock(TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values, CableOrganizerModel model)
    {
        static string Mm(double y) => ClipMm(y);
        var routes = _clipRoutes;
        var count = CableOrganizerRoutes.Count(values);
        var shared = CableOrganizerParameterResolver.E(values, "dmode") == "equal";
        var slots = CableOrganizerRoutes.ReadAll(values);
        var rows = new List<CableOrganizerRouteRow>();
        for (var k = 1; k <= count; k++)
        {
            // Copied into a per-iteration local so each row's command captures its own slot; the
            // for variable k is shared by all iterations.
            int slotNumber = k;
            // slots is zero-based, hence slotNumber - 1.
            var slot = slots[slotNumber - 1];
            var (rx, ry, zc) = CableOrganizerParameterResolver.RouteValues(values, slotNumber);
            var route = model.Routes.FirstOrDefault(r => r.Slot == slotNumber);
            var position = route is null ? CadTexts["CableOrganizer.Route.NoPosition"] : CadTexts.Format("CableOrganizer.Route.Position", Mm(route.X));
            rows.Add(new CableOrganizerRouteRow(
                "C" + slotNumber.ToString(CultureInfo.InvariantCulture),
                CadTexts.Format("CableOrganizer.Route.Values", Mm(rx), Mm(ry), Mm(zc)),
                slot.Id, position,
                new RelayCommand(() => SelectCableOrganizerRoute(slotNumber)),
                "Design.CableOrganizer.Route." + slotNumber.ToString(CultureInfo.InvariantCulture))
            { Tag = CadTexts[slotNumber == _clipSlot ? "CableOrganizer.Route.TagCurrent" : shared ? "CableOrganizer.Route.TagShared" : "CableOrganizer.Route.TagOwn"], IsSelected = slotNumber == _clipSlot });
        }

        routes.SetRows(rows);
        // ElementAtOrDefault gives null for an out-of-range slot, and the caption then shows "—".
        var currentSlot = slots.ElementAtOrDefault(_clipSlot - 1);
        routes.Current = CadTexts.Format("CableOrganizer.Route.Current",
            "C" + _clipSlot.ToString(CultureInfo.InvariantCulture), currentSlot?.Id is { Length: > 0 } id ? id : "—");
        routes.Caption = CadTexts["CableOrganizer.Route.Caption"];
        routes.Footer = CadTexts.Format(shared ? "CableOrganizer.Route.FooterEqual" : "CableOrganizer.Route.FooterMixed", count);
        var pending = CableOrganizerCountPending;
        // A pending count takes priority over an open confirmation dialog as the blocking reason.
        var blocked = pending ? CadTexts["CableOrganizer.Route.BlockedByCount"]
            : _clipConfirming ? CadTexts["CableOrganizer.Route.BlockedByDialog"] : "";
        var full = CadTexts.Format("CableOrganizer.Route.MaxReached", 8);
        routes.SetActions(
        [
            RouteAction("Add", "soft", () => _ = StepCableOrganizerRoutesAsync("add"), count < 8, full),
            RouteAction("Copy", "ghost", () => _ = StepCableOrganizerRoutesAsync("copy"), count < 8, full),
            RouteAction("Delete", "danger", () => _ = StepCableOrganizerRoutesAsync("delete"), count > 1, CadTexts["CableOrganizer.Route.KeepOne"]),
            RouteAction("Up", "ghost", () => _ = StepCableOrganizerRoutesAsync("up"), _clipSlot > 1, CadTexts["CableOrganizer.Route.First"]),
            RouteAction("Down", "ghost", () => _ = StepCableOrganizerRoutesAsync("down"), _clipSlot < count, CadTexts["CableOrganizer.Route.Last"]),
        ]);
        routes.Notices = pending
            ? [new DeskPlateNotice(PpNoticeKind.Warning, CableOrganizerCountReason(), "Design.CableOrganizer.Route.CountPending")]
            : Array.Empty<DeskPlateNotice>();
        // Created only on the first refresh and reused afterwards; the step is added to the
        // current slot, and SelectCableOrganizerRoute clamps the result.
        routes.MoveSelectionCommand ??= new RelayCommand<int>(step => SelectCableOrganizerRoute(_clipSlot + step), _ => blocked.Length == 0);
        vm.SetBlock("routes", routes);

        // The command runs only when enabled and not blocked; the reason shown is the blocking
        // text first, then the action's own reason if it is disabled, else empty.
        DeskPlateAction RouteAction(string name, string variant, Action run, bool enabled, string reason) =>
            new(CadTexts["CableOrganizer.Route." + name],
                new RelayCommand(run, () => enabled && blocked.Length == 0),
                "Design.CableOrganizer.Route." + name, variant,
                blocked.Length > 0 ? blocked : enabled ? "" : reason);
    }

    /// <summary>
    /// Lists each slot to delete with its id, values and, if a connector is on, its sizes, followed
    /// by a line about what is kept. The title joins the slot labels.
    /// </summary>
    private async Task<bool> ConfirmCableOrganizerRouteDeleteAsync(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyList<int> slots)
    {
        var lines = slots.Select(k =>
        {
            var sl = CableOrganizerRoutes.Read(values, k);
            var (rx, ry, zc) = CableOrganizerParameterResolver.RouteValues(values, k);
            var conn = sl.ConnOn ? CadTexts.Format("CableOrganizer.Route.DeleteConn", ClipMm(sl.ConnW), ClipMm(sl.ConnH), ClipMm(sl.ConnBoot)) : "";
            return new DeskPlateLine("C" + k.ToString(CultureInfo.InvariantCulture) + (sl.Id.Length > 0 ? " · " + sl.Id : ""),
                CadTexts.Format("CableOrganizer.Route.Values", ClipMm(rx), ClipMm(ry), ClipMm(zc)) + conn,
                "Design.CableOrganizer.Route.Delete." + k.ToString(CultureInfo.InvariantCulture));
        }).Append(new DeskPlateLine(CadTexts["CableOrganizer.Route.DeleteKeptLabel"], CadTexts["CableOrganizer.Route.DeleteKept"],
            "Design.CableOrganizer.Route.Delete.Kept")).ToArray();
        var label = string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], slots.Select(k => "C" + k.ToString(CultureInfo.InvariantCulture)));
        var action = await AskCableOrganizerAsync(
            CadTexts.Format("CableOrganizer.Route.DeleteTitle", label),
            CadTexts["CableOrganizer.Route.DeleteBody"],
            "delete", CadTexts.Format("CableOrganizer.Route.DeleteConfirm", slots.Count),
            Array.Empty<(string Label, string Command, string Variant)>(), lines, true);
        // Only the "delete" action confirms; any other result returns false.
        return action == "delete";
    }
}
