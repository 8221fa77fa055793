/*
 * Computes cable winder view data and drives the editor's end selection for the cable winder
 * template. Cable paths from a `CableWinderModel` become viewport references: the full or
 * demo-trimmed path and the end tails, or only the kept half when the section view is on. Static
 * helpers split, trim, thin and offset polylines. Clicks in the viewport are mapped back to a clip
 * end and then go through `SelectCableWinderEnd`, which refreshes the panel, dimensions and
 * preview. The ends block and the item card are rebuilt from template parameter values and from
 * the cached model, which a background warm-up fills in when it is missing.
 */
using System.Globalization;
using Avalonia.Media;
using Avalonia.Threading;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Services;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Key of the warm-up still pending, if any; `WarmCableWinderAsync` clears it once its own
    /// evaluation finishes.
    /// </summary>
    private string? _windWarmKey;

    private async Task WarmCableWinderAsync(Dictionary<string, TemplateParameterValue> parameters, string key)
    {
        try
        {
            // Evaluation runs on the thread pool to fill the resolver cache. Errors of the three
            // caught types are dropped so the refresh below still runs.
            await Task.Run(() => CableWinderParameterResolver.EvaluateCached(parameters, default));
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.IO.InvalidDataException or ArgumentException)
        {
        }

        // Cleared only while it still holds this call's key, so a key stored later by a newer
        // warm-up is not erased.
        if (_windWarmKey == key)
        {
            _windWarmKey = null;
        }

        // Runs after the cache is filled, so dimensions and the item card can now read the cached
        // model.
        RefreshViewportDimensions();
        RefreshDeskPlateItemCard();
    }

    internal static IEnumerable<ViewportReference> CableWinderReferences(
        CableWinderModel model,
        Func<double, double, double, System.Numerics.Vector3> world,
        int? demoProgress,
        bool fullTails,
        bool section = false,
        IReadOnlyDictionary<string, TemplateParameterValue>? values = null)
    {
        // Maps each CAD point through the caller's `world` transform into an array of viewport
        // vectors.
        System.Numerics.Vector3[] W(IEnumerable<CadVector3> points) => points.Select(p => world(p.X, p.Y, p.Z)).ToArray();
        var path = model.Path?.Centerline() ?? [];
        if (section)
        {
            // The section view draws only the cable runs on the kept (Y >= 0) side of the cut.
            var lastSide = 0;
            // `lastSide` starts at 0 because the whole centerline is passed in one call, so no
            // earlier side is carried in.
            foreach (var part in CableWinderSectionSplit(path, ref lastSide).Parts)
            {
                yield return new ViewportReference(W(part), false, string.Empty) { Tone = "strong" };
            }

            yield break;
        }

        // In demo mode only the part of the cable wound so far (progress 0..100) is drawn.
        var shown = demoProgress is { } progress ? (int)Math.Round(progress * (path.Count - 1.0) / 100) + 1 : path.Count;
        // Example: a 101-point path at progress 50 shows round(50 × 100 / 100) + 1 = 51 points.
        // Progress 0 gives one point, and an empty path gives at most one, so nothing is drawn in
        // those cases.
        if (shown >= 2)
        {
            yield return new ViewportReference(W(path.Take(shown)), false, string.Empty) { Tone = "strong" };
        }

        foreach (var end in CableWinderTemplateDefinition.Ends)
        {
            // Each end's tail is drawn in the default tone, and only when it has at least two
            // points.
            if (model.Tail(end, fullTails) is { Points.Count: >= 2 } tail)
            {
                yield return new ViewportReference(W(tail.Points), false, string.Empty);
            }
        }
    }

    internal static (IReadOnlyList<IReadOnlyList<CadVector3>> Parts, IReadOnlyList<CadVector3> Cuts) CableWinderSectionSplit(
        IReadOnlyList<CadVector3> points, ref int lastSide)
    {
        // Points within 1e-6 of the Y = 0 plane count as on the plane (side 0), which keeps
        // near-zero noise from creating extra cuts.
        int Side(CadVector3 p) => p.Y > 1e-6 ? 1 : p.Y < -1e-6 ? -1 : 0;
        var parts = new List<IReadOnlyList<CadVector3>>();
        var cuts = new List<CadVector3>();
        List<CadVector3>? cur = null;
        for (var i = 0; i < points.Count; i++)
        {
            var p = points[i];
            var side = Side(p);
            if (i > 0)
            {
                var prev = points[i - 1];
                var prevSide = Side(prev);
                // A segment that jumps straight from one side to the other is cut where it meets Y
                // = 0. For example, prev.Y = 2 and p.Y = −2 give u = 0.5, so the cut is halfway
                // along.
                if (prevSide != 0 && side != 0 && prevSide != side)
                {
                    var u = prev.Y / (prev.Y - p.Y);
                    var cross = new CadVector3(prev.X + (p.X - prev.X) * u, 0d,
                        prev.Z + (p.Z - prev.Z) * u);
                    cuts.Add(cross);
                    if (prevSide > 0)
                    {
                        // `cur` cannot be null here, because the previous point was on the
                        // positive side and was appended to it.
                        cur!.Add(cross);
                        parts.Add(cur);
                        cur = null;
                    }
                    else
                    {
                        // The path is entering the kept side, so a new part starts at the crossing
                        // point.
                        cur = [cross];
                    }
                }
                else if (prevSide == 0 && side != 0 && lastSide != 0 && lastSide != side)
                {
                    cuts.Add(prev);
                }
            }

            // Points on the plane stay in the kept part. A negative point closes the current part.
            if (side >= 0)
            {
                (cur ??= []).Add(p);
            }
            else if (cur is not null)
            {
                parts.Add(cur);
                cur = null;
            }

            // `lastSide` is updated only for off-plane points and is passed by ref, so the last
            // real side survives runs of plane points and carries over to the next call.
            if (side != 0)
            {
                lastSide = side;
            }
        }

        if (cur is not null)
        {
            parts.Add(cur);
        }

        // Parts with fewer than two points cannot be drawn and are dropped. Cuts are returned
        // unfiltered.
        return (parts.Where(part => part.Count >= 2).ToArray(), cuts);
    }

    /// <summary>
    /// Returns the prefix of the polyline that is `length` long, ending on an interpolated point
    /// when the length runs out inside a segment.
    /// </summary>
    private static IReadOnlyList<CadVector3> CableWinderTruncate(IReadOnlyList<CadVector3> points, double length)
    {
        // A negative length is clamped to 0, which returns only the first point. At least one
        // input point is required.
        var remain = Math.Max(0, length);
        var kept = new List<CadVector3> { points[0] };
        for (var i = 1; i < points.Count && remain > 0; i++)
        {
            var a = points[i - 1];
            var b = points[i];
            var step = Math.Sqrt(
                (b.X - a.X) * (b.X - a.X) +
                (b.Y - a.Y) * (b.Y - a.Y) +
                (b.Z - a.Z) * (b.Z - a.Z));
            if (step <= remain)
            {
                kept.Add(b);
                remain -= step;
            }
            else
            {
                // Example: points (0,0,0), (10,0,0), (20,0,0) with length 15. The first step of 10
                // fits and leaves 5, so unit = 0.5 and the result ends at (15,0,0).
                var unit = remain / step;
                kept.Add(new CadVector3(
                    a.X + (b.X - a.X) * unit,
                    a.Y + (b.Y - a.Y) * unit,
                    a.Z + (b.Z - a.Z) * unit));
                break;
            }
        }

        return kept;
    }

    /// <summary>
    /// Thins a polyline: the two endpoints are always kept, and each interior point is kept only
    /// where the direction turns or the gap grows large.
    /// </summary>
    internal static IReadOnlyList<CadVector3> CableWinderSparse(IReadOnlyList<CadVector3> points)
    {
        if (points.Count <= 2)
        {
            // Inputs with two or fewer points are returned as the same instance.
            return points;
        }

        List<CadVector3> kept = [points[0]];
        const double Alpha = 3d * Math.PI / 180d;
        // cos 3° is about 0.99863. A dot-product cosine at or below it means the path turns by at
        // least 3 degrees.
        var threshold = Math.Cos(Alpha);
        for (var i = 1; i < points.Count - 1; i++)
        {
            // Measures from the last kept point rather than the previous raw point, so slow bends
            // add up until they reach 3 degrees.
            var previous = kept[kept.Count - 1];
            var current = points[i];
            var next = points[i + 1];
            var aX = current.X - previous.X;
            var aY = current.Y - previous.Y;
            var aZ = current.Z - previous.Z;
            var bX = next.X - current.X;
            var bY = next.Y - current.Y;
            var bZ = next.Z - current.Z;
            var aL = Math.Sqrt(aX * aX + aY * aY + aZ * aZ);
            var bL = Math.Sqrt(bX * bX + bY * bY + bZ * bZ);
            // On a straight run the angle test never passes, so a point is kept only once it is 8
            // or more from the last kept point. Both the incoming leg and, for the angle test, the
            // outgoing leg must reach `SplitCollarAxisRotationTolerance`.
            if (aL >= SplitCollarAxisRotationTolerance &&
                ((bL >= SplitCollarAxisRotationTolerance &&
                  (aX * bX + aY * bY + aZ * bZ) / (aL * bL) <= threshold) ||
                 aL >= 8))
            {
                kept.Add(current);
            }
        }

        kept.Add(points[points.Count - 1]);
        return kept;
    }

    /// <summary>
    /// Builds two copies of the polyline offset by `r` in the XY plane, one on each side; Z is
    /// unchanged.
    /// </summary>
    private static IEnumerable<CadVector3[]> CableWinderOutline(IReadOnlyList<CadVector3> points, double r)
    {
        var left = new CadVector3[points.Count];
        var right = new CadVector3[points.Count];
        for (var i = 0; i < points.Count; i++)
        {
            // Uses a central difference, clamped at the ends, to get each point's direction. The
            // first and last points use their single neighbour.
            var prev = points[Math.Max(0, i - 1)];
            var next = points[Math.Min(points.Count - 1, i + 1)];
            var dx = next.X - prev.X;
            var dy = next.Y - prev.Y;
            var len = Math.Sqrt(dx * dx + dy * dy);
            // The normal is (−dy, dx)/len, so for a path heading along +X the left copy is at +Y.
            // A zero-length direction falls back to the normal (1, 0).
            var nx = len < 1e-9 ? 1d : -dy / len;
            var ny = len < 1e-9 ? 0d : dx / len;
            var p = points[i];
            left[i] = new CadVector3(p.X + nx * r, p.Y + ny * r, p.Z);
            right[i] = new CadVector3(p.X - nx * r, p.Y - ny * r, p.Z);
        }

        yield return left;
        yield return right;
    }

    public void SelectCableWinderEnd(string end, bool showClipTab = false)
    {
        if (_windEdit is null || _windPanel is null ||
            end is not ("A" or "B"))
        {
            return;
        }

        // The clip tab is switched before the same-end check below, so a request to show the clip
        // tab still works when that end is already selected.
        if (showClipTab &&
            _windPanel.VisibleTabs.FirstOrDefault(t => t.Id == "clip") is { } clip &&
            _windPanel.SelectedTab != clip)
        {
            _windPanel.SelectedTab = clip;
        }

        if (end == _windEnd)
        {
            return;
        }

        _windEnd = end;
        OnPropertyChanged(nameof(CableWinderEnd));
        // The panel's resolution is refreshed before the panel rebuild, then dimensions and the
        // preview follow the new end.
        _windPanel.RefreshResolution();
        RefreshCableWinderPanel();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    private void SelectCableWinderEndAt(System.Guid objectId, Brinelor.Desktop.Workspace.WorkspacePoint3 hit)
    {
        // Picking by click works only while editing in the wound or section view.
        if (_windEdit is null || _windPanel is null ||
            _windViewMode is not ("wound" or "section"))
        {
            return;
        }

        var doc = _session.PreviewDocument;
        // The hit must lie on an object that belongs to the item being edited.
        if (doc.Objects.FirstOrDefault(o => o.Id == objectId)?.ItemId != _windItemId ||
            doc.Items?.FirstOrDefault(i => i.Id == _windItemId) is not { } item)
        {
            return;
        }

        var instance = CableWinderObservedInstance(doc);
        // Reads only the cached model, so a click made before evaluation finishes does nothing.
        if (instance is null || TorviNia.Core.Templates.CableWinderParameterResolver.TryCached(instance.Parameters) is not { } model)
        {
            return;
        }

        // Inverts the item's edit pose composed with its inverted source frame, which maps the
        // world-space hit back into template coordinates. A singular matrix aborts the pick.
        if (!System.Numerics.Matrix4x4.Invert(PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse())), out var inverse))
        {
            return;
        }

        var local = System.Numerics.Vector3.Transform(
            new System.Numerics.Vector3((float)hit.X, (float)hit.Y, (float)hit.Z), inverse);
        var x = local.X - instance.Origin.X;
        var y = local.Y - instance.Origin.Y;

        // Picks the nearest clip whose planar XY distance is within C + R + 1. For example, a
        // center at (10,0) with C = 2 and R = 3 gives a bound of 6, so a hit at (14,0), which is 4
        // away, selects that clip's end.
        var pick = model.Clips()
            .Select(ck => (ck.End, Distance: Math.Sqrt((x - ck.Center.X) * (x - ck.Center.X) + (y - ck.Center.Y) * (y - ck.Center.Y)),
                            Bound: ck.C + ck.R + 1d))
            .Where(p => p.Distance <= p.Bound)
            .OrderBy(p => p.Distance)
            .FirstOrDefault();
        // When no clip qualifies, the default tuple has a null `End`.
        if (pick.End is not null)
        {
            SelectCableWinderEnd(pick.End, true);
            _windPanel?.SetLocalizedStatus(() => CadTexts.Format("CableWinder.Host.EndPicked", pick.End));
        }
    }

    private void RefreshCableWinderEndsBlock(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CableWinderModel? source)
    {
        var block = _windEnds;
        var rows = new List<CableWinderEndRow>();
        foreach (var end in CableWinderTemplateDefinition.Ends)
        {
            var on = CableWinderParameterResolver.B(values, $"{end}.on");
            var style = CableWinderTemplateDefinition.StyleKey(
                CableWinderParameterResolver.E(values, "style"));
            var site = CableWinderParameterResolver.E(values, $"{style}.p{end}.site");
            // The core length is the shared `d` plus this end's `dl` offset. It is shown in mm
            // with the entry length in the summary.
            var core = CableWinderParameterResolver.N(values, "d") + CableWinderParameterResolver.N(values, $"{end}.dl");
            var entry = CableWinderParameterResolver.N(
                values, $"{end}.{CableWinderParameterResolver.EntryKey(values, end)}");
            var summary = on
                ? CadTexts.Format(
                    "CableWinder.End.Values", CableWinderChoiceName(end + ".type",
                        CableWinderParameterResolver.E(values, end + ".type")), WindMm(core),
                    WindMm(entry))
                : CadTexts["CableWinder.End.Off"];
            var detail = CadTexts.Format(
                "CableWinder.End.Detail", UiTexts["CableWinder.Arg.site." + site],
                CableWinderParameterResolver.T(values, end + ".id"));
            // A per-iteration copy is captured by the row's select command.
            var targetEnd = end;
            rows.Add(new CableWinderEndRow(CadTexts["CableWinder.End.Label." + end], summary, detail,
                new RelayCommand(() => SelectCableWinderEnd(targetEnd))
                {
                },
                "Design.CableWinder.End." + end)
            {
                // Tag precedence is current end first, then on, then off.
                Tag = CadTexts[end == _windEnd ? "CableWinder.End.TagCurrent" : on ? "CableWinder.End.TagOn" : "CableWinder.End.TagOff"],
                IsSelected = end == _windEnd,
            });
        }

        block.SetRows(rows);
        block.Current = CadTexts.Format(
            "CableWinder.End.Current", CadTexts["CableWinder.End.Label." + _windEnd],
            CableWinderParameterResolver.T(values, _windEnd + ".id"));
        // While a confirmation is pending, both copy actions get a null command and show the
        // confirming text instead.
        var confirm = _windConfirming ? CadTexts["CableWinder.End.Confirming"] : null;
        block.SetActions(
        [
            new DeskPlateAction(CadTexts["CableWinder.End.CopyAB"],
                confirm is null
                    ? new RelayCommand(() => CopyCableWinderSection("A", "B"))
                    : null,
                "Design.CableWinder.End.CopyAB", "ghost", confirm ?? ""),
            new DeskPlateAction(CadTexts["CableWinder.End.CopyBA"],
                confirm is null
                    ? new RelayCommand(() => CopyCableWinderSection("B", "A"))
                    : null,
                "Design.CableWinder.End.CopyBA", "ghost", confirm ?? ""),
        ]);

        // Created only once per block. A negative direction selects A and any other direction
        // selects B, and the command can run only when that means moving to the other end.
        block.MoveSelectionCommand ??= new RelayCommand<int>(
            dir => SelectCableWinderEnd(dir < 0 ? "A" : "B"),
            dir => _windEdit is not null && (dir < 0 ? _windEnd == "B" : _windEnd == "A"));

        // The plan block is reused across refreshes. Its figure is shown only when the source
        // model has geometry, and its lines, caption and notices are reset each time.
        var plan = block.Plan ?? WindBlock("plan");
        if (source?.HasGeometry == true)
        {
            plan.Figure = CableWinderPlanFigure(source, out var guide);
            plan.FigureAccent = guide;
            plan.FigureCaption = CadTexts["CableWinder.End.Plan.Caption"];
        }
        else
        {
            plan.Figure = null;
            plan.FigureAccent = null;
            plan.FigureCaption = "";
        }

        plan.Lines = Array.Empty<DeskPlateLine>();
        plan.Caption = "";
        plan.Notices = Array.Empty<DeskPlateNotice>();
        block.Plan = plan;
        block.Notices =
        [
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["CableWinder.End.Rule"],
                "Design.CableWinder.End.Rule"),
        ];
        block.Footer = CadTexts["CableWinder.End.Footer"];
        vm.SetBlock("ends", block);
    }

    private DeskPlateItemCardViewModel CableWinderItemCard(
        CadDesignItem item,
        CadPartSetTemplateInstance instance)
    {
        var blocked = _session.GetPartSetBlockReason(instance.InstanceId) is { } reason
            ? PartSetBlockText(reason, "B-LOCKED-MEMBER")
            : null;
        // `Single` throws unless exactly one output of the instance belongs to this item.
        var output = instance.Outputs.Single(o => o.ItemId == item.Id);
        // When the model is not cached yet, a warm-up is started and the card is still built now
        // from the parameters alone.
        if (CableWinderParameterResolver.TryCached(instance.Parameters) is null)
        {
            WarmCableWinder(instance.Parameters);
        }

        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["DeskPlate.Card.Source"], CadTexts.Format(
                "CableWinder.Card.SourceValue", CableWinderDetail(instance)),
                "Design.CableWinder.Card.Source"),
            new(CadTexts["DeskPlate.Card.Role"], CadTexts.Format(
                "CableWinder.Card.RoleValue", CableWinderRoleName(output.Role),
                output.Revision ?? 1),
                "Design.CableWinder.Card.Role"),
            new(CadTexts["CableWinder.Card.ClipIds"], CadTexts.Format(
                "CableWinder.Card.ClipIdsValue",
                CableWinderParameterResolver.T(instance.Parameters, "A.id"),
                CableWinderParameterResolver.T(instance.Parameters, "B.id")),
                "Design.CableWinder.Card.ClipIds"),
        };
        lines.AddRange(CableWinderSummaryLines(instance));
        // The geometry fingerprint is shown as its first 8 characters, and only when it has at
        // least 8.
        if (output.GeometryFingerprint is { Length: >= 8 } fingerprint)
        {
            lines.Add(new DeskPlateLine(CadTexts["CableWinder.Card.Geometry"],
                fingerprint[..8], "Design.CableWinder.Card.Geometry"));
        }

        // The "N" format gives 32 hex digits with no dashes, of which the first 8 are shown.
        lines.Add(new DeskPlateLine(CadTexts["DeskPlate.Card.ItemId"],
            item.Id.ToString("N")[..8], "Design.CableWinder.Card.ItemId"));

        // Editing is enabled only when the instance is not blocked and template settings are
        // closed. Otherwise the action carries the block reason or the finish-session text.
        var readable = blocked is null && !IsTemplateSettingsOpen;
        var notices = new List<DeskPlateNotice>();
        if (blocked is not null)
        {
            notices.Add(new DeskPlateNotice(PpNoticeKind.Warning, blocked,
                          "Design.CableWinder.Card.Blocked"));
        }

        return new DeskPlateItemCardViewModel
        {
            Title = CadTexts.Format("CableWinder.Card.Title", instance.SuiteName),
            Lines = lines,
            Notices = notices,
            PrimaryActions =
            [
                new DeskPlateAction(
                    CadTexts["Template.Card.EditTemplate"],
                    readable
                        ? new AsyncRelayCommand(() => EditCableWinderAsync(instance, default))
                        : null,
                    "Design.CableWinder.Card.EditTemplate", "soft",
                    blocked ?? CadTexts["Template.Card.FinishSessionFirst"]),
                new DeskPlateAction(
                    CadTexts["CableWinder.Card.Output"],
                    CanModifyFormalDocument
                        ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync([item.Id], default))
                        : null,
                    "Design.CableWinder.Card.Output", "soft"),
            ],
            SuiteActions =
            [
                new DeskPlateAction(CadTexts["CableWinder.Card.Copy"],
                    CanModifyFormalDocument
                        ? new AsyncRelayCommand(() => RunCableWinderActionAsync(
                            "copy", instance, item.Id))
                        : null, "Design.CableWinder.Card.Copy", "ghost"),
                new DeskPlateAction(CadTexts["DeskPlate.Card.CopyMemberConfirm"],
                    CanModifyFormalDocument
                        ? new AsyncRelayCommand(() => RunCableWinderActionAsync(
                            "copy-geometry", instance, item.Id))
                        : null, "Design.CableWinder.Card.CopyGeometry", "ghost"),
                new DeskPlateAction(CadTexts["DoorSign.Card.Detach"],
                    CanModifyFormalDocument
                        ? new AsyncRelayCommand(() => RunCableWinderActionAsync(
                            "detach", instance, item.Id))
                        : null, "Design.CableWinder.Card.Detach", "ghost"),
                new DeskPlateAction(CadTexts["Template.Card.Delete"],
                    CanModifyFormalDocument
                        ? new AsyncRelayCommand(() => RunCableWinderActionAsync(
                            "delete", instance, item.Id))
                        : null, "Design.CableWinder.Card.Delete", "danger"),
            ],
        };
    }

    /// <summary>
    /// The wait also ends when the edit session moves to another instance or closes. The method
    /// returns true once it stops waiting.
    /// </summary>
    private async Task<bool> EnsureCableWinderReadyAsync(Guid instanceId, string action)
    {
        // Polls every 20 ms until the winder's queued build for this instance is no longer pending.
        // There is no timeout.
        while (_windEdit?.InstanceId == instanceId && (CableWinderQueueBusy || _windCommitting))
        {
            await Task.Delay(TimeSpan.FromMilliseconds(20));
        }

        return true;
    }
}
