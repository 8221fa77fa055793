using System.Text.Json;
using TorviNia.AiClient;
using PriraFen.Modeling;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.Stencil;
using SkiaSharp;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Stencil 2D sketch editing: outer rings, artwork strokes, bridges and holes.
/// </summary>
public sealed partial class CadEditorViewModel
{
    // ------------------------------------------------------------------
    // 2D sketch editor.
    // ------------------------------------------------------------------

    private Func<string>? _stc2dNote;

    internal void Stencil2DFinishStroke()
    {
        var s = Stencil2DActive();
        if (s is not { Pts.Count: > 0 }) return;
        // The points are copied before the edits clear s.Pts, so each stored ring, item or bridge
        // keeps its own list.
        IReadOnlyList<CookieCutterPoint> pts = new List<CookieCutterPoint>(s.Pts);

        // Bridges are fitted to the stroke's first and last point.
        if (s.Mode == "bridge") { Stencil2DFinishBridge(s, pts); return; }

        // Outline strokes become rings. A replacing ring keeps the id of the one it
        // replaces; an appended ring gets the next free draw id.
        if (s.Mode == "outer")
        {
            if (pts.Count < 3) { Stencil2DSetNote(() => CadTexts["Design.Stencil.2D.Note.RingMin"]); return; }
            if (s.Tool == CookieCutterCanvasTool.Replace)
            {
                // Redrawing one outer must not destroy the others — preserve the rest
                var target = Stencil2DTarget(s, null);
                if (target is not { IsRing: true })
                {
                    Stencil2DSetNote(() => CadTexts["Design.Stencil.2D.Note.ReplaceNoSel"]);
                    return;
                }
                Stencil2DEdit(s, CadTexts.Format("Design.Stencil.2D.Edit.Replace", target.Id),
                    () => { s.Rings = [.. s.Rings.Select((r, i) => i == target.Index ? pts : r)]; s.Pts.Clear(); s.Node = null; });
                RefreshStencil2D();
            }
            else
            {
                // The id is worked out before the edit so the label, the note and the new
                // selection all use it.
                var id = StencilParameterResolver.NextDrawId(s.Ids);
                var before = s.Rings.Count;
                Stencil2DEdit(s, CadTexts.Format("Design.Stencil.2D.Edit.Append", id),
                    () => { s.Rings = [.. s.Rings, pts]; s.Ids = [.. s.Ids, id]; s.Pts.Clear(); s.Sel = id; s.Node = null; });
                // The note appears only when other rings already existed. With two rings before,
                // it reports ring 3.
                if (before > 0) _stc2dNote = () => CadTexts.Format("Design.Stencil.2D.Note.RingAppended", id, before + 1);
                RefreshStencil2D();
            }
            return;
        }

        // Fill needs three points; closed strokes need two.
        if (s.Tool == CookieCutterCanvasTool.Fill && pts.Count < 3)
        { Stencil2DSetNote(() => CadTexts["Design.Stencil.2D.Note.FillMin"]); return; }
        // The Line tool may finish with a single point; the Closed tool needs two.
        if (s.Tool != CookieCutterCanvasTool.Line && pts.Count < 2)
        { Stencil2DSetNote(() => CadTexts["Design.Stencil.2D.Note.LineMin"]); return; }

        // The item number is stored inside the edit, so an undo also rolls back the counter.
        var (itemId, itemNumber) = Stencil2DNewItemId(s);
        var item = s.Tool == CookieCutterCanvasTool.Fill
            ? CookieCutterItem.Fill(itemId, "draw", [pts], "nonzero")
            : CookieCutterItem.Line(itemId, "draw", pts,
                closed: s.Tool == CookieCutterCanvasTool.Closed && pts.Count >= 3);
        var label = CadTexts.Format(s.Tool == CookieCutterCanvasTool.Fill ? "Design.Stencil.2D.Edit.DrawFill" : "Design.Stencil.2D.Edit.DrawLine", itemId);
        Stencil2DEdit(s, label,
            () => { s.Items = [.. s.Items, item]; s.Pts.Clear(); s.Sel = itemId; s.N = itemNumber; s.Node = null; });
        RefreshStencil2D();
    }

    private void Stencil2DFinishBridge(Stencil2DSession s, IReadOnlyList<CookieCutterPoint> pts)
    {
        if (pts.Count < 2) { Stencil2DSetNote(() => CadTexts["Design.Stencil.2D.Note.BridgeSecond"]); return; }
        var a = pts[0];
        var z = pts[^1];
        // Drags shorter than 0.5 count as clicks. Only the last point is dropped, so the first
        // point stays down and the next press can finish the bridge.
        if (Math.Sqrt((z.X - a.X) * (z.X - a.X) + (z.Y - a.Y) * (z.Y - a.Y)) < 0.5)
        {
            // A click, not a drag — there is nothing to fit a bridge to
            s.Pts.RemoveAt(s.Pts.Count - 1);
            Stencil2DSetNote(() => CadTexts["Design.Stencil.2D.Note.BridgeTooShort"]);
            return;
        }
        // Ids and the bridge counter come from one resolver so a new bridge never reuses an id
        // already in the session.
        var (id, number) = StencilParameterResolver.NextBridgeId(Stencil2DIdValues(s));
        var width = StencilParameterResolver.N(StencilValues(), "br.w");
        // A missing, non-finite or non-positive default width falls back to 2.0; otherwise the
        // default is raised to at least the per-item floor, so a drawn bridge starts inside the
        // panel's range.
        var w = double.IsFinite(width) && width > 0 ? Math.Max(Stencil2DMinimum("br.items.*.w"), width) : 2.0;
        var bridge = Stencil2DBridgeFrom(StencilBridge.Create(id, 0, 0, 0, 0, w, "user", null), a, z);
        Stencil2DEdit(s, CadTexts.Format("Design.Stencil.2D.Edit.DrawBridge", id),
            () => { s.Bridges = [.. s.Bridges, bridge]; s.BridgeN = number; s.Pts.Clear(); s.Sel = id; s.Node = null; s.Tool = CookieCutterCanvasTool.Select; });
        // One bridge per stroke, then back to select; the mode stays.
        _stc2dNote = null;
        RefreshStencil2D();
    }

    /// <summary>The row's min and max, so a step still lands on a valid value.</summary>
    private static double Stencil2DMinimum(string key) => StencilTemplateDefinition.Fields.First(f => f.Key == key).Min;

    private static double Stencil2DMaximum(string key) => StencilTemplateDefinition.Fields.First(f => f.Key == key).Max;

    /// <summary>
    /// Write a bridge that spans the two sketched points: centre between them, angle along
    /// them, length between them. <c>Width</c> stays — the drag never set it — so the band
    /// keeps its own thickness.
    /// </summary>
    private static StencilBridge Stencil2DBridgeFrom(StencilBridge bridge, CookieCutterPoint a, CookieCutterPoint z)
    {
        // For a=(0,0), z=(3,4): centre (1.5,2), angle 53.1301°, length 5. The length is never
        // below 0.5.
        var length = Math.Sqrt((z.X - a.X) * (z.X - a.X) + (z.Y - a.Y) * (z.Y - a.Y));
        return bridge
            .WithNumber("cx", Math.Round((a.X + z.X) / 2, 4))
            .WithNumber("cy", Math.Round((a.Y + z.Y) / 2, 4))
            .WithNumber("ang", Math.Round(Math.Atan2(z.Y - a.Y, z.X - a.X) * 180 / Math.PI, 4))
            .WithNumber("len", Math.Round(Math.Max(0.5, length), 4));
    }

    /// <summary>
    /// The back end's placement is used only while its source JSON still equals the bridge's JSON;
    /// any edit since then falls back to the bridge's own numbers.
    /// </summary>
    private static StencilBridgePlacement Stencil2DPlace(Stencil2DSession s, StencilBridge b)
        => s.Placed.TryGetValue(b.Id, out var state) && state.Placement is { } p && state.Source.Json == b.Json
            ? p
            : new StencilBridgePlacement(b.Cx, b.Cy, b.Angle, b.Length, b.Width);

    /// <summary>
    /// A direct-manipulation edit on a bridge must also stamp the placement the back end
    /// already computed, so the authored parameters match what the editor shows. An
    /// anchored bridge also gets its frame re-resolved against the current values.
    /// </summary>
    private StencilBridge Stencil2DMaterialize(Stencil2DSession s, StencilBridge bridge)
    {
        var placed = Stencil2DPlace(s, bridge);
        // A bridge already sitting where it was placed is returned unchanged, so no edit rewrites
        // its numbers for nothing.
        if (Stencil2DSamePlace(bridge, placed)) return bridge;
        var stamped = bridge.WithNumber("cx", placed.Cx).WithNumber("cy", placed.Cy).WithNumber("ang", placed.Angle).WithNumber("len", placed.Length);
        if (bridge.Anchor is not { Island.Length: > 0 } anchor) return stamped;

        // Without a resolvable frame the stamped placement is kept as it is.
        var currentValues = StencilValues();
        var text = Stencil2DTextInputs(currentValues);
        // The frame is resolved from the current values, so an anchored bridge follows the island
        // as it is now and not the frame it was first anchored with.
        if (StencilBridges.FrameResolver(_ => text)(currentValues, anchor.Island) is not { } frame)
            return stamped;
        return stamped.WithAnchor(anchor with { Frame = frame });
    }

    /// <summary>
    /// This is the inverse of Stencil2DBridgeFrom. Centre (1.5,2), angle 53.1301° and length 5 give
    /// back (0,0) and (3,4), up to rounding to 4 decimals.
    /// </summary>
    private static IReadOnlyList<CookieCutterPoint> Stencil2DEnds(StencilBridgePlacement q)
    {
        var r = q.Angle * Math.PI / 180d;
        var l = q.Length / 2;
        return
        [
            new(Math.Round(q.Cx - l * Math.Cos(r), 4), Math.Round(q.Cy - l * Math.Sin(r), 4)),
            new(Math.Round(q.Cx + l * Math.Cos(r), 4), Math.Round(q.Cy + l * Math.Sin(r), 4)),
        ];
    }

    /// <summary>
    /// Step the selected bridge's width or hole's diameter, clamped to the same floor and
    /// ceiling the panel uses.
    /// </summary>
    internal void Stencil2DWiden(double delta)
    {
        var s = Stencil2DActive();
        if (s is null) return;
        var target = Stencil2DTarget(s, null);
        if (target is null) return;
        if (target.Bridge is { } bridge)
        {
            // The wildcard key selects the per-item field row whose Min and Max bound every bridge
            // width.
            var k = "br.items.*.w";
            // Round to three decimals so repeated steps don't accumulate float noise.
            var next = Math.Max(Stencil2DMinimum(k), Math.Min(Stencil2DMaximum(k), Math.Round(bridge.Width + delta, 3)));
            // Materialize runs before the width is set, so the stamped placement and the new width
            // land in one undoable edit.
            var edited = Stencil2DMaterialize(s, bridge).WithNumber("w", next);
            Stencil2DEdit(s, CadTexts.Format("Design.Stencil.2D.Edit.BridgeWidth", target.Id, StencilParameterResolver.R(next, 3)),
                () => { s.Bridges = [.. s.Bridges.Select(b => b.Id == target.Id ? edited : b)]; });
        }
        else if (target.Hole is { } hole)
        {
            var k = "hole.items.*.d";
            // Diameters are rounded and clamped the same way as widths, against the hole row's own
            // limits.
            var next = Math.Max(Stencil2DMinimum(k), Math.Min(Stencil2DMaximum(k), Math.Round(hole.Diameter + delta, 3)));
            Stencil2DEdit(s, CadTexts.Format("Design.Stencil.2D.Edit.HoleDiameter", target.Id, StencilParameterResolver.R(next, 3)),
                () => { s.Holes = [.. s.Holes.Select(h => h.Id == target.Id ? h.WithNumber("d", next) : h)]; });
        }
        // Runs even when the target is neither a bridge nor a hole, so the view always redraws
        // after a step.
        RefreshStencil2D();
    }

    // --- Islands, re-anchor and stale feedback ------------------------

    private static bool Stencil2DSelectedStale(Stencil2DSession s)
        => s.Sel is { } id && s.Placed.TryGetValue(id, out var state) && state.Stale;

    /// <summary>
    /// Arm the next island click as the re-anchor target of the selected bridge. Only
    /// available while the selected bridge is stale and no stroke is in progress.
    /// </summary>
    internal void Stencil2DBeginReanchor()
    {
        var s = Stencil2DActive();
        // Re-anchoring is refused in any other mode, when the selected bridge is not stale, or
        // while points are down.
        if (s is not { Mode: "bridge" } || !Stencil2DSelectedStale(s) || s.Pts.Count > 0) return;
        s.Reanchor = s.Sel;
        s.Tool = CookieCutterCanvasTool.Bridge;
        // The id is captured now, so the note shows it even after the selection changes.
        var sel = s.Sel;
        Stencil2DSetNote(() => CadTexts.Format("Design.Stencil.2D.Note.ReanchorPick", sel));
    }

    /// <summary>
    /// Pick the island under a world point and rebuild the bridge's <c>anchor</c> against it.
    /// </summary>
    private void Stencil2DPickIsland(Stencil2DSession s, CookieCutterPoint world)
    {
        // Only reached while a re-anchor is armed, so Reanchor is set here.
        var id = s.Reanchor!;
        var values = StencilValues();
        // The islands of the 2D preview the pick was made on (CadEditorViewModel.Stencil2DRefresh.cs projects the same preview.Islands).
        IReadOnlyList<TorviNia.Geometry.Templates.Stencil.StencilIslandState> islands = Stencil2DPreview(s, values)?.Islands ?? [];
        // A contour containing the point wins; otherwise the nearest boundary within 2 mm.
        var island = islands.FirstOrDefault(i => CookieCutterPlanar.Contains(i.Region, world))
            ?? islands.Select(i => (i, d: CookieCutterPlanar.BoundaryDistance(i.Region, world)))
                      .Where(x => x.d < 2).OrderBy(x => x.d).Select(x => x.i).FirstOrDefault();
        if (island is null) { Stencil2DSetNote(() => CadTexts.Format("Design.Stencil.2D.Note.ReanchorMiss", id)); return; }

        // The bridge may have been removed after the pick was armed; that gets the same miss note
        // as clicking off every island.
        if (s.Bridges.FirstOrDefault(b => b.Id == id) is not { } bridge)
        {
            Stencil2DSetNote(() => CadTexts.Format("Design.Stencil.2D.Note.ReanchorMiss", id));
            return;
        }

        var text = Stencil2DTextInputs(values);
        // No frame resolved: keep the identity frame.
        var frame = StencilBridges.FrameResolver(_ => text)(values, island.Key) ?? StencilFrame.Identity;
        // An existing non-empty anchor target is kept; otherwise the target is "root". The pattern
        // always matches, so the null branch is never taken.
        var anchored = bridge.WithAnchor((bridge.Anchor?.To is { Length: > 0 } to ? to : "root")
            is var anchorTo
            ? new StencilAnchor(island.Key, anchorTo, frame) : null);

        var name = StencilArgumentText(island.Name);
        Stencil2DEdit(s, CadTexts.Format("Design.Stencil.2D.Edit.Reanchor", id, name),
            () => { s.Bridges = [.. s.Bridges.Select(b => b.Id == id ? anchored : b)]; s.Reanchor = null; s.Tool = CookieCutterCanvasTool.Select; s.Node = null; });
        Stencil2DSetNote(() => CadTexts.Format("Design.Stencil.2D.Note.Reanchored", id, name));
    }

    internal void SetStencil2DTool(string tool)
    {
        var s = Stencil2DActive();
        if (s is null) return;
        var t = tool switch
        {
            "line" => CookieCutterCanvasTool.Line,
            "closed" => CookieCutterCanvasTool.Closed,
            "fill" => CookieCutterCanvasTool.Fill,
            // Outline strokes replace the selected outer
            "replace" => CookieCutterCanvasTool.Replace,
            "bridge" => CookieCutterCanvasTool.Bridge,
            "hole" => CookieCutterCanvasTool.Hole,
            _ => CookieCutterCanvasTool.Select,
        };
        var meaningful = t switch
        {
            CookieCutterCanvasTool.Line or CookieCutterCanvasTool.Closed => s.Mode == "art",
            CookieCutterCanvasTool.Fill => s.Mode is "art" or "outer",
            CookieCutterCanvasTool.Replace => s.Mode == "outer",
            CookieCutterCanvasTool.Bridge => s.Mode == "bridge",
            CookieCutterCanvasTool.Hole => s.Mode == "hole",
            _ => true,
        };
        // A tool that does not fit the current mode is ignored without a note. Unknown names map
        // to Select, which always fits.
        if (!meaningful) return;
        // Switching tools with points down would strand a half-drawn, unrecorded stroke.
        if (s.Pts.Count > 0) { var n = s.Pts.Count; Stencil2DSetNote(() => CadTexts.Format("Design.Stencil.2D.Note.ToolStroke", n)); return; }
        if (t == CookieCutterCanvasTool.Replace)
        {
            var target = Stencil2DTarget(s, null);
            // Replace cannot be armed without a selected ring, which is the same rule
            // Stencil2DFinishStroke enforces when the stroke ends.
            if (target is not { IsRing: true })
            {
                Stencil2DSetNote(() => CadTexts["Design.Stencil.2D.Note.ReplaceNeedsSel"]);
                return;
            }
        }
        s.Tool = t;
        s.Node = null;
        // Armed re-anchor yields to what the user actually asked for
        s.Reanchor = null;
        _stc2dNote = null;
        RefreshStencil2D();
    }

    internal void Stencil2DSelect(string? target, int path, int node)
    {
        var s = Stencil2DActive();
        if (s is null) return;
        if (Stencil2DTarget(s, target) is not { } t) return;
        s.Sel = t.Id;
        // Keep the node only if it lies on the target's paths.
        s.Node = path < 0 || node < 0 || path >= t.Paths.Count || node >= t.Paths[path].Count ? null : new CookieCutterNodeRef(path, node);
        Stencil2DRememberSelection(s);
        RefreshStencil2D();
    }
}
