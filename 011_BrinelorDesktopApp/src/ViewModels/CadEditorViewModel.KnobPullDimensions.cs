/*
 * Builds the dimension overlay and the status banner for a knob or pull template piece, and starts
 * background resolving of its parameters when no resolved model is ready. BuildKnobPullDimensions
 * maps the piece to world space and takes the draft preview model or the resolver's cached one; if
 * neither is ready it calls the warm callback and returns null. It then adds linear and leader
 * dimensions for the chosen group or view mode, plus optional reference outlines, and moves every
 * point through the body matrix. WarmKnobPull skips a request whose input key equals the one
 * stored in _kplWarmKey.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    // Banner over the dimension overlay: null while the current result can be used;
    // otherwise a conflict, preview, committed-version or building notice.
    private string? KnobPullDimensionBanner()
    {
        // No session, or a session whose current result is usable, means no banner at all.
        var session = _kplEdit;
        if (session == null || session.CanUseCurrentResult) return null;
        // A stored diagnostic wins over the preview, committed and building notices once the
        // result is unusable.
        if (_kplDiagnostic.HasValue) return CadTexts["KnobPull.Dim.Banner.Conflict"];
        // Outside Building: a result with nothing committed shows the preview notice, a committed
        // result shows its version, and otherwise there is no banner.
        if (session.State != TemplateEditState.Building)
            return session.Committed == null && _kplResult != null
                ? CadTexts["KnobPull.Dim.Banner.Preview"]
                : session.Committed is { } committed
                    ? CadTexts.Format("KnobPull.Dim.Banner.Committed", committed.ResultVersion)
                    : null;
        // Reached only while the session is in the Building state.
        return CadTexts["KnobPull.Dim.Banner.Building"];
    }

    // Wraps a dimension label into lines of at most maxChars characters.
    internal static string KnobPullWrapLabel(string text, int maxChars = 40)
    {
        // Short text is returned unchanged, so an empty string gives an empty string.
        if (text.Length <= maxChars) return text;
        // Worked case with maxChars 6 and "abc defgh ij": "abc" starts a line, " defgh" would make
        // 9 characters so "abc" is flushed, and " ij" would make 8 so "defgh" is flushed; the
        // result is "abc\ndefgh\nij".
        var layout = new List<string>(); var current = new System.Text.StringBuilder();
        // A span is "space + following word": on a new line the leading space is dropped,
        // so the break falls where the space was.
        foreach (var span in SpacedSpans(text))
        {
            // The non-empty check keeps a first span that is too long from emitting an empty line
            // before it.
            if (current.Length > 0 && current.Length + span.Length > maxChars)
            { layout.Add(current.ToString().TrimEnd()); current.Clear(); }
            // The span without its leading whitespace is what starts a fresh line or gets hard
            // split.
            var rest = span.TrimStart();
            // A span longer than a line is split hard.
            while (rest.Length > maxChars)
            { layout.Add(rest[..maxChars]); rest = rest[maxChars..]; }
            // A fresh line takes the word without its space; a continuing line keeps the space as
            // the word separator.
            current.Append(current.Length == 0 ? rest : span);
        }
        // Whitespace-only text longer than maxChars has no spans, so the layout stays empty and
        // the result is "".
        if (current.Length > 0) layout.Add(current.ToString().TrimEnd());

        return string.Join('\n', layout);
    }

    /// <summary>
    /// Splits text into spans of leading whitespace plus the following word, e.g. "abc defgh ij"
    /// gives "abc", " defgh" and " ij"; trailing whitespace is dropped.
    /// </summary>
    private static IEnumerable<string> SpacedSpans(string text)
        => System.Text.RegularExpressions.Regex.Matches(text, @"\s*\S+").Select(match => match.Value);

    // The dimension overlay of the selected knob/pull template piece; null when the piece is
    // hidden or has no geometry. Points are mapped to world through the body matrix.
    internal static ViewportDimensionSet? BuildKnobPullDimensions(
        TorviNia.Core.Models.CadDocument document, System.Guid itemId,
        string group, bool assemblyView, string viewMode, int progress, int reference, string? section, string side,
        // Current edit preview: the draft model with the mesh and frame it was built from.
        // Otherwise the resolver's cached model is used, and warm is called when none is cached.
        KnobPullModel? draft = null, System.Action<System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue>>? warm = null,
        CadMeshData? draftMesh = null, TorviNia.Core.Models.CadRigidPose? draftFrame = null)
    {
        // The mapping is tied to the knob-pull template id. A null mapping or a hidden item yields
        // no overlay.
        var map = TemplateWorldMapping.Create(document, itemId, assemblyView, "home-hardware.furniture-knob-pull");
        if (map is null || !map.Item.IsVisible) return null;
        var instance = map.Instance;
        KnobPullModel model;
        CadMeshData? geometryMesh = null;
        CadRigidPose? geometryFrame = null;
        // A draft is used only when it has geometry, and its mesh and frame come with it. Without
        // a cached model, warm is asked to resolve the parameters and no overlay is returned for
        // now.
        if (draft is { HasGeometry: true }) { model = draft; geometryMesh = draftMesh; geometryFrame = draftFrame; }
        else if (KnobPullParameterResolver.TryCached(instance.Parameters) is { } cachedModel) model = cachedModel;
        else { warm?.Invoke(instance.Parameters); return null; }
        // Envelope and pocket are both required, even for groups that never read the pocket.
        if (!model.HasGeometry || model.Envelope is not { } env || model.Pocket is not { } pocket)
            return null;
        var scaled = map.IsScaled;
        // Without a body matrix, identity is used, so points stay in model coordinates.
        var own = KnobPullBodyMatrix(instance, model, viewMode, progress, geometryMesh, geometryFrame) ?? System.Numerics.Matrix4x4.Identity;
        var placement = model.Placement;
        var items = new System.Collections.Generic.List<ViewportDimension>();
        var references = new System.Collections.Generic.List<ViewportReference>();
        // The offset is 10% of the largest envelope extent, clamped to 5..10. Extents of 120, 70
        // and 40 give offsets of 10, 7 and 5.
        var off = System.Math.Clamp(System.Math.Max(env.Size[0], System.Math.Max(env.Size[1], env.Size[2])) * 0.1, 5, 10);
        // Print view: overall dimensions of the print mesh's bounding box.
        if (viewMode == "print" && (geometryMesh ?? instance.Output("body")?.Mesh) is { Vertices: { Length: > 0 } } printMesh)
        {
            var printTitle = UiTexts["KnobPull.Dim.Group.Print"];
            // Vertices are narrowed to float before the axis-aligned min and max are taken over
            // all of them.
            var pts = printMesh.Vertices.Select(v => new System.Numerics.Vector3((float)v.Position.X, (float)v.Position.Y, (float)v.Position.Z)).ToArray();
            var min = new System.Numerics.Vector3(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z));
            var max = new System.Numerics.Vector3(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z));
            var o = (float)off;
            // All three box edges start from min corners, and each offset pushes its line away
            // from the box.
            Box("print.x", UiTexts["KnobPull.Dim.X"], new(min.X, min.Y, min.Z), new(max.X, min.Y, min.Z), new(0f, -o, 0f));
            Box("print.y", UiTexts["KnobPull.Dim.Y"], new(max.X, min.Y, min.Z), new(max.X, max.Y, min.Z), new(o, 0f, 0f));
            Box("print.z", UiTexts["KnobPull.Dim.Z"], new(min.X, max.Y, min.Z), new(min.X, max.Y, max.Z), new(-o, 0f, 0f));
            // Returns early, so print view never gets reference outlines.
            return new ViewportDimensionSet(itemId, group, printTitle, items, references, null);
        }
        // Top and the envelope's far Z form the anchor that the path and process poses share.
        var origY = model.Top;
        var origZ = env.Z1;
        // Reference position: the selected side's position for a pull, the first one for a knob.
        var pos = model.Knob ? model.Positions[0] : (model.Position(side) ?? model.Positions[0]);
        // Any group name not listed falls back to the overall title, matching the default case
        // below.
        var groupTitle = UiTexts[group switch
        {
            "shape" => "KnobPull.Dim.Group.Shape",
            "mount" => "KnobPull.Dim.Group.Mount",
            "chain" => "KnobPull.Dim.Group.Chain",
            "process" => "KnobPull.Dim.Group.Process",
            _ => "KnobPull.Dim.Group.Overall"
        }];
        // Path view replaces the group dimensions with one pose, but the group title is still
        // used.
        if (viewMode == "path")
        {
            // A model without a path reports 0 samples.
            var label = UiTexts.Format("KnobPull.Dim.Path", progress, KnobPullPathLabel(model, progress), model.Path?.SampleCount ?? 0);
            Pose("path.pose", (env.X0, origY, origZ), (env.X0 - off, origY + off, origZ + off), label);
        }
        else switch (group)
        {
            // The knob-only guard has to precede the unguarded "shape" case further down.
            // Reversed, the unguarded case would subsume this one and the switch would not
            // compile.
            case "shape" when model.Knob:
            {
                // The head top sits at base height plus head thickness. The Hb and Th spans below
                // stack on the same X so they chain.
                var headTop = model.Hb + model.Th;
                // Style S02 with a grip gets a petal leader plus two grip spans; any other knob
                // gets a single head diameter span.
                if (model.Style == "S02" && model.Grip is { } pg)
                {
                    items.Add(new ViewportDimension(ViewportDimensionKind.Diameter, P(0, headTop, 0), P(model.Dm / 2, headTop, 0), System.Numerics.Vector3.Zero,
                        KnobPullWrapLabel(UiTexts.Format("KnobPull.Dim.Petal", KpMm(model.Dm), KpMm(model.Dv), KpInt(model.N)), 40), "shape.petal"));
                    Span("shape.spanX", UiTexts["KnobPull.Dim.SpanX"], (-pg.SpanX / 2, headTop, model.HeadRMax), (pg.SpanX / 2, headTop, model.HeadRMax), (0, 0, off * 0.6), pg.SpanX);
                    Span("shape.spanZ", UiTexts["KnobPull.Dim.SpanZ"], (model.HeadRMax, headTop, -pg.SpanZ / 2), (model.HeadRMax, headTop, pg.SpanZ / 2), (off * 0.6, 0, 0), pg.SpanZ);
                }
                else
                {
                    // The Z offset clears the head radius so the line sits outside the head.
                    Span("shape.head", UiTexts["KnobPull.Dim.Head"], (-model.D / 2, headTop, 0), (model.D / 2, headTop, 0), (0, 0, model.D / 2 + off * 0.6), model.D);
                }
                // Measured at half the base height and pushed toward -Z past the largest head
                // radius, opposite the head span.
                Span("shape.neck", UiTexts["KnobPull.Dim.Neck"], (-model.Dn / 2, model.Hb / 2, 0), (model.Dn / 2, model.Hb / 2, 0), (0, 0, -(model.HeadRMax + off * 0.6)), model.Dn);
                Span("shape.hb", UiTexts["KnobPull.Dim.Hb"], (model.HeadRMax, 0, 0), (model.HeadRMax, model.Hb, 0), (off * 0.6, 0, 0), model.Hb);
                Span("shape.th", UiTexts["KnobPull.Dim.Th"], (model.HeadRMax, model.Hb, 0), (model.HeadRMax, headTop, 0), (off * 0.6, 0, 0), model.Th);
                break;
            }
            case "mount":
            {
                // Channel (pocket).
                items.Add(new ViewportDimension(ViewportDimensionKind.Diameter, P(pos.X, 0, 0), P(pos.X + pocket.Dc / 2 * 0.7071, 0, pocket.Dc / 2 * 0.7071), System.Numerics.Vector3.Zero,
                    KnobPullWrapLabel(UiTexts.Format("KnobPull.Dim.Channel", KpMm(pocket.Dc)), 40), "mount.channel"));
                // The leader starts at the pocket's centre height on its outer Z face.
                Pose("mount.pocket", (pos.X, pocket.S + pocket.Hp / 2, pocket.Wp / 2), (pos.X + off, pocket.S + pocket.Hp / 2 + off, pocket.Wp / 2 + off),
                    UiTexts.Format("KnobPull.Dim.Pocket", KpMm3(pocket.Wp), KpMm3(pocket.Hp), KpMm3(pocket.We), KpMm(pocket.S)));
                // Board thickness, drawn beside the head (knob) or beyond the pull's end.
                if (model.Board is { } bd)
                {
                    // The line sits 6 units beyond the head radius for a knob, or beyond the
                    // pull's half length.
                    var sx = model.Knob ? model.HeadRMax + 6 : model.Length / 2 + 6;
                    // The board is drawn from -T up to 0, so it lies below the mounting plane.
                    Span("mount.board", UiTexts.Format("KnobPull.Dim.Board", KnobPullChoiceName("b.src", model.BoardSource)), (sx, -bd.T, 0), (sx, 0, 0), (off * 0.6, 0, 0), bd.T);
                }
                if (!model.Knob)
                {
                    // A pull needs both L and R positions. The null-forgiving access throws if
                    // either is absent.
                    var lx = model.Position("L")!.X;
                    var rx = model.Position("R")!.X;
                    // Edge distance at the outer end of the selected side.
                    if (pos.EdgeOut is { } edgeOut)
                    {
                        // Sign(pos.X) points to the selected side's outer end. A position at X = 0
                        // anchors at the centre.
                        Pose("mount.edge", (pos.X + System.Math.Sign(pos.X) * model.Fx / 2, model.Yu / 2, 0), (pos.X + System.Math.Sign(pos.X) * (model.Fx / 2 + off), model.Yu / 2 + off, off),
                            UiTexts.Format("KnobPull.Dim.Edge", KpMm(edgeOut)));
                    }
                    // P0 between the two holes and the pitch P, drawn in front of the pull.
                    if (model.Board is { P0: { } p0p } && model.Holes.Count == 2)
                    {
                        // Exactly two holes are required. The P0 span runs from the lower to the
                        // higher hole X.
                        var topX = model.Holes.Max(h => h.X);
                        var botX = model.Holes.Min(h => h.X);
                        // In front of the pull: past half its Z depth plus one offset.
                        var zP0 = -(model.Fz / 2 + off);
                        Span("mount.p0", UiTexts.Format("KnobPull.Dim.P0", KnobPullChoiceName("b.src", model.BoardSource)), (botX, 0, zP0), (topX, 0, zP0), (0, 0, -off * 0.6), p0p);
                        // Drawn one offset further out than P0 so the two lines do not overlap.
                        Span("mount.p", UiTexts["KnobPull.Dim.P"], (rx, 0, zP0 - off), (lx, 0, zP0 - off), (0, 0, -off * 0.6), model.P);
                        // Hole offset along X, checked against the hole clearance when known.
                        var off13 = System.Math.Abs(pos.Dx);
                        if (off13 > 0.0005)
                        {
                            // With a known clearance, a value above 0.0005 picks the pass text and
                            // anything else the mismatch text. An unknown clearance gets the
                            // unchecked text.
                            Pose("mount.offset", (pos.X, 0, 0), (pos.X + off, -off, -off),
                                pos.HoleClearance is { } he
                                    ? UiTexts.Format(he > 0.0005 ? "KnobPull.Dim.OffsetPass" : "KnobPull.Dim.OffsetMismatch", KpMm3(off13), KpMm3(he))
                                    : UiTexts.Format("KnobPull.Dim.OffsetUnchecked", KpMm3(off13)));
                        }
                    }
                }
                break;
            }
            case "chain":
                var ch = model.Chain;
                // The chain column sits beside the neck for a knob or the flange for a pull, one
                // offset out.
                var xc = pos.X + (model.Knob ? model.Dn / 2 + off : model.Fx / 2 + off);
                // An unknown chain gets only a pose listing its reasons, joined with the shared
                // name separator.
                if (!ch.Known)
                    Pose("chain.unknown", (pos.X, 0, 0), (pos.X + off, -off, off), UiTexts.Format("KnobPull.Dim.ChainUnknown", string.Join(UiTexts["StorageLabel.Rules.NameSeparator"], ch.Why.Select(KnobPullArgumentText))));
                else
                {
                    // T runs down from 0, and W stacks directly below it. W is skipped when it is
                    // effectively zero.
                    Span("chain.t", UiTexts["KnobPull.Dim.T"], (xc, -ch.T, 0), (xc, 0, 0), (off * 0.4, 0, 0), ch.T);
                    if (ch.W > 1e-9) Span("chain.w", UiTexts["KnobPull.Dim.W"], (xc, -ch.T - ch.W, 0), (xc, -ch.T, 0), (off * 0.4, 0, 0), ch.W);
                    // L is placed one offset further out, between the head and tip heights.
                    Span("chain.l", UiTexts["KnobPull.Dim.L"], (xc + off, ch.YHead, 0), (xc + off, ch.YTip, 0), (off * 0.4, 0, 0), ch.L);
                    // S and M stack upward from 0. Their negative offsets put them on the opposite
                    // side of the column from T.
                    Span("chain.s", UiTexts["KnobPull.Dim.S"], (xc, 0, 0), (xc, ch.S, 0), (-off * 0.4, 0, 0), ch.S);
                    Span("chain.m", UiTexts["KnobPull.Dim.M"], (xc, ch.S, 0), (xc, ch.S + ch.M, 0), (-off * 0.4, 0, 0), ch.M);
                    Span("chain.b", UiTexts["KnobPull.Dim.B"], (xc + 2 * off, 0, 0), (xc + 2 * off, ch.B, 0), (off * 0.4, 0, 0), ch.B);
                    // E is printed only when finite; otherwise the unchecked text stands in.
                    Pose("chain.tip", (pos.X, ch.YTip, 0), (pos.X - off, ch.YTip + off, off), UiTexts.Format("KnobPull.Dim.Tip", KpMm(ch.YTip), KpMm(ch.Clearance), double.IsFinite(ch.E) ? KpMm(ch.E) : UiTexts["KnobPull.Panel.Unchecked"], KpMm(ch.V1), KpMm(ch.V2)));
                }
                break;
            case "process":
                // Needs a body output. The overhang is read under "body.overhang." plus the body's
                // print pose, with the default value when no such measurement exists.
                if (instance.Output("body") is { } body)
                    Pose("process.pose", (env.X0, origY, origZ), (env.X0 - off, origY + off, origZ + off),
                        UiTexts.Format("KnobPull.Dim.Pose", UiTexts[KnobPullOutputPoseKey(instance, body)], KpArea(instance.Measurements.GetValueOrDefault("body.overhang." + body.PrintPose))));
                break;
            // Roller or edge pulls. Without a grip, this group adds nothing.
            case "shape":   // roller/edge
            {
                if (model.Grip is not { } g) break;
                var lxs = model.Position("L")!.X;
                var rxs = model.Position("R")!.X;
                var zTop = model.Fz / 2;
                // The pitch label depends on whether the hole basis is "match".
                Span("shape.pitch", UiTexts[model.HoleBasis == "match" ? "KnobPull.Dim.PitchMatch" : "KnobPull.Dim.PitchFree"], (rxs, model.Yu / 2, zTop), (lxs, model.Yu / 2, zTop), (0, 0, off * 0.6), model.P);
                Span("shape.length", UiTexts["KnobPull.Dim.Length"], (-model.Length / 2, origY, model.Bz / 2), (model.Length / 2, origY, model.Bz / 2), (0, 0, off), model.Length);
                Span("shape.opening", UiTexts["KnobPull.Dim.Opening"], (-model.Xi, model.Yu / 2, 0), (model.Xi, model.Yu / 2, 0), (0, 0, -(zTop + off * 0.6)), g.Opening);
                Span("shape.under", UiTexts["KnobPull.Dim.Under"], (0, 0, -model.Bz / 2), (0, model.Yu, -model.Bz / 2), (0, 0, -off * 0.6), g.Under);
                Pose("shape.straight", (0, model.Yu, -model.Bz / 2), (off, model.Yu - off, -model.Bz / 2 - off),
                    UiTexts.Format("KnobPull.Dim.Straight", KpMm(g.Straight), KpMm(g.UnderAtFillet)));
                break;
            }
            default:
                // Same edge and offset scheme as the print box, but taken from the envelope with
                // its own size values.
                Span("overall.x", UiTexts["KnobPull.Dim.X"], (env.X0, env.Y0, env.Z0), (env.X1, env.Y0, env.Z0), (0, -off, 0), env.Size[0]);
                Span("overall.y", UiTexts["KnobPull.Dim.Y"], (env.X1, env.Y0, env.Z0), (env.X1, env.Y1, env.Z0), (off, 0, 0), env.Size[1]);
                Span("overall.z", UiTexts["KnobPull.Dim.Z"], (env.X0, env.Y1, env.Z0), (env.X0, env.Y1, env.Z1), (-off * 0.8, 0, 0), env.Size[2]);
                break;
        }
        // Reference outlines need a positive reference mode and are not drawn in bare view. Print
        // view has already returned.
        if (reference > 0 && !(viewMode is "print" or "bare"))
        {
            // Reference mode 1 is the front face, where outline labels are suppressed.
            var frontFace = reference == 1;
            // Picks the plane whose normalized id matches case-insensitively, then the default
            // plane, then the first. An empty plane list makes the last fallback throw.
            var sectionPlane = viewMode == "section"
                ? KnobPullParameterResolver.SectionPlanes(model).FirstOrDefault(plane => string.Equals(plane.Id, KnobPullParameterResolver.NormalizeSectionPlaneId(section), System.StringComparison.OrdinalIgnoreCase))
                    ?? KnobPullParameterResolver.SectionPlanes(model).FirstOrDefault(plane => plane.Default)
                    ?? KnobPullParameterResolver.SectionPlanes(model)[0]
                : null;
                foreach (var item in KnobPullReferences(model, viewMode, progress, sectionPlane))
        {
                // On the front face or in a section, required reference items are left out.
                // (Required = the prism side edges, SegmentAccents, which collapse there.)
                if (!((frontFace || sectionPlane is not null) && item.SegmentAccents))
            references.Add(new ViewportReference(item.Points.Select(p => P(p.X, p.Y, p.Z)).ToArray(), item.Closed, frontFace || item.Label == null ? null : KnobPullWrapLabel(item.Label, 40)) { Tone = item.Tone });
        }
        }
        // The banner is not part of this set; it comes from KnobPullDimensionBanner.
        return new ViewportDimensionSet(itemId, group, groupTitle, items, references, null);

                // Appends the value in millimetres to the label. The offset goes through P just
                // like the endpoints.
                void Span(string id, string label, (double X, double Y, double Z) a, (double X, double Y, double Z) b, (double X, double Y, double Z) o, double value)
                    => items.Add(new ViewportDimension(ViewportDimensionKind.Linear, P(a.X, a.Y, a.Z), P(b.X, b.Y, b.Z), P(o.X, o.Y, o.Z), KnobPullWrapLabel($"{label} {KpMm(value)}"), id));
        // A leader from the anchor to the text point, drawn with the Diameter kind and zero
        // offset.
        void Pose(string id, (double X, double Y, double Z) a, (double X, double Y, double Z) o, string label)
                    => items.Add(new ViewportDimension(ViewportDimensionKind.Diameter, P(a.X, a.Y, a.Z), P(o.X, o.Y, o.Z), System.Numerics.Vector3.Zero, KnobPullWrapLabel(label), id));
        // Narrows to float and applies the body matrix, so every overlay point ends up in world
        // space.
        System.Numerics.Vector3 P(double x, double y, double z)                => System.Numerics.Vector3.Transform(new System.Numerics.Vector3((float)x, (float)y, (float)z), own);
        // Takes float vectors directly, and its label carries no value.
        void Box(string id, string label, System.Numerics.Vector3 a, System.Numerics.Vector3 b, System.Numerics.Vector3 o)
                    => items.Add(new ViewportDimension(ViewportDimensionKind.Linear, System.Numerics.Vector3.Transform(a, own), System.Numerics.Vector3.Transform(b, own), System.Numerics.Vector3.Transform(o, own), KnobPullWrapLabel(label), id));
    }

    private void WarmKnobPull(
        System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> parameters)
    {
        // The resolver's input key identifies this parameter set.
        var key = TorviNia.Core.Templates.KnobPullParameterResolver.InputKey(parameters);
        // The same key as the last request returns at once, so repeated overlay rebuilds do not
        // restart warming.
        if (key == _kplWarmKey) return;
        _kplWarmKey = key;
        // Copies the parameters into a new ordinal-keyed dictionary before handing them to the
        // async warm.
        var doc = parameters.ToDictionary(p => p.Key, p => p.Value, System.StringComparer.Ordinal);
        WarmKnobPullAsync(doc, key);
    }
}
