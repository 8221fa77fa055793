/*
 * Builds the viewport annotations for hand-stamp template items and the identity and migration
 * text for hand-stamp instances. BuildHandStampDimensions maps the item into world space and takes
 * either a drawable draft or a cached evaluation. It then picks linear dimensions and leader notes
 * by view mode and group, and adds reference wireframes from HandStampReferenceShapes. Every
 * template-frame point goes through the same path: add the frame origin, apply the body or handle
 * observation matrix, then apply the item's world mapping. The identity helpers all start from one
 * HandStampIdentityState and turn it into a migration decision, display text or a problem message.
 */
using System.Collections;
using System.IO;
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.HostContracts;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Returns null when the item can't be mapped, is hidden, has no evaluation yet, is not
    /// drawable, or is shown in imprint, face or section mode. Otherwise it fills one item list and
    /// one reference list and returns them with the group's localized name.
    /// </summary>
    internal static ViewportDimensionSet? BuildHandStampDimensions(
        CadDocument document,
        Guid itemId,
        string group,
        bool assemblyView,
        string viewMode,
        int progress,
        int reference,
        HandStampDevice? device,
        HandStampEvaluation? draft = null,
        Action<CadPartSetTemplateInstance>? warm = null)
    {
        // The mapping is created for the hand-stamp template id; a null mapping ends the build
        // with no dimensions.
        var map = TemplateWorldMapping.Create(document, itemId, assemblyView, "craft.hand-stamp");
        if (map is null || !map.Item.IsVisible)
        {
            return null;
        }
        var instance = map.Instance;
        // A draft is used only when it is drawable; otherwise the cached evaluation of the saved
        // inputs for this device is looked up.
        var model = draft is not null && draft.Drawable
            ? draft
            : HandStampEvaluator.TryCached(HandStampSavedInputs(instance), device);
        if (model is null)
        {
            // On a cache miss the optional warm callback gets the instance, and null is returned
            // for this call.
            warm?.Invoke(instance);
            return null;
        }
        // All four parts must be present; the pattern also binds geometry and dims, which the
        // group cases below read.
        if (!model.Drawable || model.Model is not { } geometry || model.Dims is not { } dims || model.Solid is null)
        {
            return null;
        }
        if (viewMode is "imprint" or "face" or "section")
        {
            return null;
        }
        var items = new List<ViewportDimension>();
        var references = new List<ViewportReference>();
        var scaled = map.IsScaled;
        var frame = HandStampGenerator.TemplateFrame(model);
        // When the model has no handle member, handle-flagged points reuse the body matrix.
        var observe = HandStampMemberMatrix(model, "body", observability("body"), viewMode, progress);
        var observeHandle = model.Members.Contains("handle")
            ? HandStampMemberMatrix(model, "handle", observability("handle"), viewMode, progress)
            : observe;
        // The template-frame origin is added to every point before the member matrix is applied.
        var origin = new Vector3((float)frame.Origin.X, (float)frame.Origin.Y, (float)frame.Origin.Z);
        // Offset length for dimension lines and leader labels: 8% of the largest envelope side,
        // clamped to 3–8. A 50 mm side gives 4.0, 120 mm gives 9.6 clamped to 8, and 20 mm gives
        // 1.6 raised to 3.
        var handleExtra = Math.Clamp(
            Math.Max(model.EnvelopeSize[0], Math.Max(model.EnvelopeSize[1], model.EnvelopeSize[2])) * 0.08,
            3.0,
            8.0);
        // Falls back to the solid's own box when the model has no envelope box.
        var envelope = model.EnvelopeBox ?? model.Solid.Box;
        // The envelope top is the plane on which face, content, paper, output and outline
        // annotations are drawn.
        var zNear = envelope.Z1;
        // True only when the handle member is listed and its solid exists; this picks the
        // two-member print layout and the flange and joint dimensions.
        var handleAssembly = model.Members.Contains("handle") && model.HandleSolid is not null;
        var splitBody = model.Spec.Body.Split;
        string groupName;
        // Print mode returns before the group switch, so it never yields group dimensions or
        // reference shapes.
        if (viewMode == "print")
        {
            groupName = UiTexts["Design.HandStamp.Dim.Group.Output"];
            var box = model.Solid!.Box;
            if (!handleAssembly)
            {
                // Width along X at the box's minimum Y and Z, with its label line pushed toward
                // negative Y.
                addLinear("print.x", UiTexts["Design.HandStamp.Dim.X"],
                    (box.X0, box.Y0, box.Z0), (box.X1, box.Y0, box.Z0), (0, -handleExtra, 0),
                    box.X1 - box.X0);
                add("print.size", (box.X1, box.Y1, box.Z1), (box.X1 + handleExtra, box.Y1 + handleExtra, box.Z1 + handleExtra),
                    UiTexts.Format("Design.HandStamp.Dim.OutputSize",
                        HstT3(HandStampOutput.Envelope(model))));
            }
            else
            {
                // With a handle, body and handle each get a leader with their own member envelope
                // instead of one overall size.
                add("print.size", (box.X1, box.Y1, box.Z1), (box.X1 + handleExtra, box.Y1 + handleExtra, box.Z1 + handleExtra),
                    UiTexts.Format("Design.HandStamp.Dim.MemberOutputSize",
                        HandStampRoleName("body", splitBody),
                        HstT3(HandStampOutput.MemberEnvelope(model, "body"))));
                // The handle box is shifted by HandleOffset in the template frame; handleAssembly:
                // true then routes these points through the handle matrix.
                var handleBox = model.HandleSolid!.Box;
                var handleOffset = model.HandleOffset;
                add("print.handle",
                    (handleBox.X1 + handleOffset.X, handleBox.Y1 + handleOffset.Y, handleBox.Z1 + handleOffset.Z),
                    (handleBox.X1 + handleOffset.X + handleExtra, handleBox.Y1 + handleOffset.Y + handleExtra, handleBox.Z1 + handleOffset.Z + handleExtra),
                    UiTexts.Format("Design.HandStamp.Dim.MemberOutputSize",
                        HandStampRoleName("handle", splitBody),
                        HstT3(HandStampOutput.MemberEnvelope(model, "handle"))),
                    handleAssembly: true);
            }
            return new ViewportDimensionSet(itemId, group, groupName, items, references, null);
        }
        // A case whose when-guard fails falls through to default. An empty face or content region,
        // or a paper relation that is not Known, therefore shows the outline dimensions.
        switch (group)
        {
            case "face" when RectExtent(geometry.I) is { } innerFace:
                groupName = UiTexts["Design.HandStamp.Dim.Group.Face"];
                // Width of the inner region I, drawn along its lower edge.
                addLinear("face.i", UiTexts["Design.HandStamp.Dim.FaceI"],
                    (innerFace.u0, innerFace.v0, zNear), (innerFace.u1, innerFace.v0, zNear), (0, -handleExtra, 0),
                    innerFace.u1 - innerFace.u0);
                // The allowed-region leader lists its size, border, gap and margin; a missing
                // border or gap is shown as a dash.
                if (RectExtent(geometry.A) is { } allowedFace)
                {
                    add("face.a", (allowedFace.u1, allowedFace.v1, zNear),
                        (allowedFace.u1 + handleExtra, allowedFace.v1 + handleExtra, zNear + handleExtra),
                        UiTexts.Format("Design.HandStamp.Dim.Allowed",
                            HstT2(new double[]
                            {
                                allowedFace.u1 - allowedFace.u0,
                                allowedFace.v1 - allowedFace.v0
                            }),
                            dims.Border is { } border ? HstMm(border) : "—",
                            dims.Gap is { } gap ? HstMm(gap) : "—",
                            HstMm(dims.Margin)));
                }
                break;
            case "body":
            {
                groupName = UiTexts["Design.HandStamp.Dim.Group.Body"];
                var centerY = (envelope.Y0 + envelope.Y1) / 2;
                // Vertical dimension along Z at the envelope's maximum X and mid Y. When scaled,
                // its suffix shows dims.TotalHeight as the nominal value.
                addLinear("body.total", UiTexts["Design.HandStamp.Dim.Total"],
                    (envelope.X1, centerY, envelope.Z0), (envelope.X1, centerY, envelope.Z1), (handleExtra, 0, 0),
                    dims.TotalHeight);
                // Leader anchored at Z = 0 on the envelope's minimum-X side; missing handle
                // height, root diameter or grip diameter is shown as a dash.
                add("body.chain",
                    (envelope.X0, centerY, 0), (envelope.X0 - handleExtra, centerY, handleExtra),
                    UiTexts.Format("Design.HandStamp.Dim.Chain",
                        HstMm(dims.T), HstMm(dims.H), HstMm(dims.Residual),
                        dims.HandleHeight is { } handleHeight ? HstMm(handleHeight) : "—",
                        dims.RootDiameter is { } rootDiameter ? HstMm(rootDiameter) : "—",
                        dims.GripDiameter is { } gripDiameter ? HstMm(gripDiameter) : "—"));
                // Flange and joint dimensions need the handle assembly plus both a flange diameter
                // and a thread clearance.
                if (handleAssembly
                    && dims.FlangeDiameter is { } flangeDiameter
                    && dims.ThreadClearance is { } clearance)
                {
                    var mirroredCenter = model.Spec.Body.MirroredCenter;
                    // The flange plane sits at Z = -T, below the body's zero plane.
                    var flangeZ = -dims.T;
                    var radius = flangeDiameter / 2;
                    // Spans the flange diameter across the mirrored center along X; a 20 mm flange
                    // runs from center.X - 10 to center.X + 10.
                    addLinear("body.flange", UiTexts["Design.HandStamp.Dim.Flange"],
                        (mirroredCenter.X - radius, mirroredCenter.Y, flangeZ), (mirroredCenter.X + radius, mirroredCenter.Y, flangeZ),
                        (0, -handleExtra, 0), flangeDiameter, handleAssembly: true);
                    // The joint leader is anchored half a flange thickness below the flange plane,
                    // treating a missing thickness as 0.
                    add("body.joint",
                        (mirroredCenter.X + radius, mirroredCenter.Y, flangeZ - (dims.FlangeThickness ?? 0) / 2),
                        (mirroredCenter.X + radius + handleExtra, mirroredCenter.Y, flangeZ - handleExtra),
                        HandStampThreadDimText(dims, clearance), handleAssembly: true);
                }
                break;
            }
            case "content" when RectExtent(geometry.G) is { } content:
                groupName = UiTexts["Design.HandStamp.Dim.Group.Content"];
                // Width of content region G along its lower edge.
                addLinear("content.x", UiTexts["Design.HandStamp.Dim.Content"],
                    (content.u0, content.v0, zNear), (content.u1, content.v0, zNear), (0, -handleExtra, 0),
                    content.u1 - content.u0);
                // Stroke note: the k.w value followed by each dims.Text entry, ordered by key and
                // joined with " · ", so the order stays stable.
                add("content.stroke", (content.u1, content.v1, zNear), (content.u1 + handleExtra, content.v1 + handleExtra, zNear + handleExtra),
                    UiTexts.Format("Design.HandStamp.Dim.Stroke",
                        HstMm(HandStampParameterResolver.N(model.Values, "k.w")),
                        string.Join(" · ", dims.Text.OrderBy(p => p.Key).Select(p => HstT2(p.Value)))));
                break;
            case "paper" when model.Relations?.Paper is { State: HandStampReferenceScope.Known } paper:
                groupName = UiTexts["Design.HandStamp.Dim.Group.Paper"];
                // The paper leader shows the gap phrase and its rendered gap class.
                add("paper.gap", (envelope.X1, envelope.Y1, zNear), (envelope.X1 + handleExtra, envelope.Y1 + handleExtra, zNear + handleExtra),
                    UiTexts.Format("Design.HandStamp.Dim.Paper",
                        HandStampPhrase.Fg(paper.Gap), HandStampRender(HandStampProcess.GapClassName(paper.Class))));
                break;
            case "output":
                groupName = UiTexts["Design.HandStamp.Dim.Group.Output"];
                add("output.size", (envelope.X1, envelope.Y1, zNear), (envelope.X1 + handleExtra, envelope.Y1 + handleExtra, zNear + handleExtra),
                    UiTexts.Format("Design.HandStamp.Dim.OutputSize",
                        HstT3(HandStampOutput.Envelope(model))));
                break;
            default:
            {
                // Covers "outline", any unlisted group and every case whose guard failed.
                groupName = UiTexts["Design.HandStamp.Dim.Group.Outline"];
                if (RectExtent(geometry.Q) is { } printed)
                {
                    // Printed region Q: X along its lower edge, Y along its right edge, both on
                    // the top plane.
                    addLinear("outline.x", UiTexts["Design.HandStamp.Dim.FaceX"],
                        (printed.u0, printed.v0, zNear), (printed.u1, printed.v0, zNear), (0, -handleExtra, 0),
                        printed.u1 - printed.u0);
                    addLinear("outline.y", UiTexts["Design.HandStamp.Dim.FaceY"],
                        (printed.u1, printed.v0, zNear), (printed.u1, printed.v1, zNear), (handleExtra, 0, 0),
                        printed.v1 - printed.v0);
                }
                // The envelope leader goes out from the minimum-X, maximum-Y corner.
                add("outline.envelope", (envelope.X0, envelope.Y1, zNear), (envelope.X0 - handleExtra, envelope.Y1 + handleExtra, zNear + handleExtra),
                    UiTexts.Format("Design.HandStamp.Dim.Envelope", HstT3(model.EnvelopeSize)));
                break;
            }
        }
        // Reference shapes appear only for a positive reference level in use or path mode. Level 2
        // is emphasized: it drops labels and leaves tone unset, while other levels default the
        // tone to "strong".
        if (reference > 0 && viewMode is "use" or "path")
        {
            var emphasized = reference == 2;
            foreach (var (corners, measured, label, tone) in HandStampReferenceShapes(model))
            {
                // Corners go through observePoint, so reference shapes always follow the body
                // matrix, never the handle matrix.
                references.Add(new ViewportReference(corners.Select(observePoint).ToArray(), measured,
                    emphasized || label is null ? null : PlantLabelWrapLabel(label, 40))
                {
                    Tone = tone ?? (emphasized ? null : "strong")
                });
            }
        }
        return new ViewportDimensionSet(itemId, group, groupName, items, references, null);

        // The print frame stored on the member's output, as the observed preview uses it.
        CadRigidPose observability(string role) =>
            instance.Outputs.FirstOrDefault(o => o.Role == role)?.PrintFrame ?? CadRigidPose.Identity;

        // Template-frame points follow the observed body (or handle) into the item's world.
        Vector3 observeAt(double x, double y, double z, bool handle)
        {
            // Translate into the frame origin first; the member matrix is then applied to the
            // offset point.
            var p = new Vector3((float)x, (float)y, (float)z) + origin;
            if ((handle ? observeHandle : observe) is { } m)
            {
                // A null member matrix leaves the point untransformed before the world mapping.
                p = Vector3.Transform(p, m);
            }
            return map.Point(p.X, p.Y, p.Z);
        }

        Vector3 observePoint(CadVector3 p) => observeAt(p.X, p.Y, p.Z, false);

        // The label shows the measured length; when scaled it adds the nominal value.
        void addLinear(string key, string label, (double X, double Y, double Z) a, (double X, double Y, double Z) b,
            (double X, double Y, double Z) offset, double value, bool handleAssembly = false)
        {
            // The tip is the start point plus the offset, transformed the same way, so tip - start
            // gives the label direction in world space.
            var start = observeAt(a.X, a.Y, a.Z, handleAssembly);
            var end = observeAt(b.X, b.Y, b.Z, handleAssembly);
            var tip = observeAt(a.X + offset.X, a.Y + offset.Y, a.Z + offset.Z, handleAssembly);
            // The shown length is the world distance between the transformed ends, so item scaling
            // changes it; the nominal value appears only in the scaled suffix.
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, start, end, tip - start,
                label + " " + HstMm(Vector3.Distance(start, end))
                    + (scaled ? UiTexts.Format("Template.Dim.ScaledSuffix", HstMm(value)) : ""), key));
        }

        // A leader from the anchor to the label point, carrying a note.
        void add(string key, (double X, double Y, double Z) anchor, (double X, double Y, double Z) labelAt, string text,
            bool handleAssembly = false) =>
            items.Add(new ViewportDimension(ViewportDimensionKind.Diameter, observeAt(anchor.X, anchor.Y, anchor.Z, handleAssembly),
                observeAt(labelAt.X, labelAt.Y, labelAt.Z, handleAssembly), Vector3.Zero, PlantLabelWrapLabel(text, 40), key));
    }

    /// <summary>Millimetre extent (u0, v0, u1, v1) of a planar region; null when it is empty.</summary>
    private static (double u0, double v0, double u1, double v1)? RectExtent(Clipper2Lib.Paths64 region)
    {
        // Flattens every ring into one point list; the extent is a bounding box, so (0,0) and
        // (10,5) give (0,0,10,5).
        var points = HandStampRings(region).SelectMany(r => r).ToArray();
        return points.Length == 0
            ? null
            : (points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));
    }

    /// <summary>A box's wireframe: bottom and top rings and the four upright edges; the label
    /// rides on the bottom ring only.</summary>
    private static IEnumerable<(CadVector3[] corners, bool measured, string? label, string? tone)> CurveFrameShapes(
        double x0, double x1, double y0, double y1, double z0, double z1, string? label, string? tone)
    {
        // Corners run (x0,y0), (x1,y0), (x1,y1), (x0,y1); the uprights pair bottom[i] with top[i],
        // so both rings must keep this order.
        CadVector3[] Ring(double z) => [new(x0, y0, z), new(x1, y0, z), new(x1, y1, z), new(x0, y1, z)];
        var bottom = Ring(z0);
        var top = Ring(z1);
        // Six shapes are produced: the two rings are flagged measured and the four upright edges
        // are not.
        yield return (bottom, true, label, tone);
        yield return (top, true, null, tone);
        for (var i = 0; i < 4; i++)
        {
            yield return ([bottom[i], top[i]], false, null, tone);
        }
    }

    /// <summary>
    /// Joint note: thread label, engagement, clearance, hole depth and hole ceiling; a missing
    /// depth or ceiling is shown as a dash.
    /// </summary>
    internal static string HandStampThreadDimText(HandStampDims dims, double clearance) =>
        UiTexts.Format("Design.HandStamp.Dim.Joint",
            HandStampDims.ThreadLabel,
            HandStampParameterResolver.RoundTrip(2),
            HstMm(HandStampDims.ThreadEngagement),
            HstMm(clearance),
            dims.HoleDepth is { } holeDepth ? HstMm(holeDepth) : "—",
            dims.HoleCeiling is { } holeCeiling ? HstMm(holeCeiling) : "—");

    internal static IEnumerable<(TorviNia.Core.Models.CadVector3[] corners, bool measured, string? label, string? tone)>
        HandStampReferenceShapes(HandStampEvaluation model)
    {
        var values = model.Values;
        // The paper sheet needs both the reference switch and its dimensions. Width and depth are
        // halved into half-extents around the center, so pp.w 210 spans cx ± 105 as one flat ring
        // at pp.z.
        if (HandStampParameterResolver.RefOn(values, "pp") && HandStampParameterResolver.RefDims(values, "pp"))
        {
            var (cx, cy, w, d, z) = (
                HandStampParameterResolver.N(values, "pp.x"),
                HandStampParameterResolver.N(values, "pp.y"),
                HandStampParameterResolver.N(values, "pp.w") / 2,
                HandStampParameterResolver.N(values, "pp.d") / 2,
                HandStampParameterResolver.N(values, "pp.z"));
            yield return ([
                new(cx - w, cy - d, z), new(cx + w, cy - d, z),
                new(cx + w, cy + d, z), new(cx - w, cy + d, z)],
                true, UiTexts["Design.HandStamp.Ref.Paper"], "sheet");
        }
        // The obstacle also needs known w, h and d. Here h sets the Y extent and d the Z extent,
        // giving a box of cx ± w, cy ± h and cz ± d.
        if (HandStampParameterResolver.RefOn(values, "ob") && HandStampParameterResolver.RefDims(values, "ob")
            && HandStampParameterResolver.Known(values, "ob.w") && HandStampParameterResolver.Known(values, "ob.h") && HandStampParameterResolver.Known(values, "ob.d"))
        {
            var (w, h, d, cx, cy, cz) = (
                HandStampParameterResolver.N(values, "ob.w") / 2,
                HandStampParameterResolver.N(values, "ob.h") / 2,
                HandStampParameterResolver.N(values, "ob.d") / 2,
                HandStampParameterResolver.N(values, "ob.x"),
                HandStampParameterResolver.N(values, "ob.y"),
                HandStampParameterResolver.N(values, "ob.z"));
            foreach (var shape in CurveFrameShapes(
                cx - w, cx + w, cy - h, cy + h, cz - d, cz + d,
                UiTexts["Design.HandStamp.Ref.Obstacle"], null))
            {
                yield return shape;
            }
        }
        // The hand clearance box is drawn only when hn.use is set (default false) and a handle and
        // solid exist. Its X is the negated handle center X and its half-width is grip radius plus
        // 10.
        if (HandStampParameterResolver.Flag(values, "hn.use", false)
            && model.Model?.Handle is { } handle && model.Solid is not null)
        {
            var envelope = model.EnvelopeBox ?? model.Solid.Box;
            var r = handle.GripRadius + 10;
            // The envelope height plus 2 is used as an absolute Z. With Z0 = 0 and Z1 = 30 the box
            // spans Z 32 to 57.
            var height = envelope.Z1 - envelope.Z0 + 2;
            var cx = -handle.Center.X;
            var cy = handle.Center.Y;
            foreach (var shape in CurveFrameShapes(cx - r, cx + r, cy - r, cy + r,
                height, height + 25, UiTexts["Design.HandStamp.Ref.Hand"], null))
            {
                yield return shape;
            }
        }
    }

    /// <summary>
    /// True only when a migration is recorded and both its instance id and token match.
    /// </summary>
    private bool HandStampMigrationInFlight(Guid instance, string token) =>
        _hstMigrationInFlight is var (id, key) && id == instance && key == token;

    /// <summary>
    /// Instances of other templates get a synthetic "normal" state carrying their generator
    /// version, empty strings, empty ordinal maps and no rule details.
    /// </summary>
    internal HandStampIdentityState HandStampIdentityOf(CadPartSetTemplateInstance instance) =>
        instance.TemplateId == "craft.hand-stamp"
            ? HandStampGenerator.Identity(instance)
            : new HandStampIdentityState("normal", instance.GeneratorVersion, "", "", false,
                new Dictionary<string, string>(StringComparer.Ordinal),
                new Dictionary<string, string>(StringComparer.Ordinal), null);

    /// <summary>
    /// Pending and unknown states always migrate. An invalid state migrates only when it was judged
    /// under a rule other than the current one.
    /// </summary>
    internal static bool HandStampNeedsMigration(HandStampIdentityState state) =>
        state.State is "pending" or "unknown" ||
        (state.State == "invalid" && state.Rule != HandStampGeometryRules.Current);

    /// <summary>
    /// A rule of 0 or less is reported as missing; positive rules are named as known or unknown.
    /// </summary>
    private static string HandStampRuleName(int rule) => rule > 0
        ? (HandStampGeometryRules.IsKnown(rule) ? UiTexts.Format("Design.HandStamp.Identity.Rule", rule) : UiTexts.Format("Design.HandStamp.Identity.RuleUnknown", rule))
        : UiTexts["Design.HandStamp.Identity.RuleMissing"];

    /// <summary>
    /// An empty reason yields an empty string instead of argument text.
    /// </summary>
    internal static string HandStampIdentityReason(HandStampIdentityState state) =>
        state.Reason.Length == 0 ? "" : HandStampArgumentText(HandStampParameterResolver.IdentityWhy(state));

    internal static string HandStampIdentityText(HandStampIdentityState state)
    {
        // Ready states show only the rule name.
        if (state.Ready)
        {
            return UiTexts.Format("Design.HandStamp.Identity.NormalValue", HandStampRuleName(state.Rule));
        }
        // The state label comes from its resource key; the phrase table is the fallback, and the
        // raw state string is used last.
        var label = HandStampResolve(
            HandStampParameterResolver.ResourceKey("id.state." + state.State),
            HandStampParameterResolver.Phrases.GetValueOrDefault("id.state." + state.State, state.State));
        var invalid = state.State == "invalid";
        // Invalid and blocked states use different templates but take the same four arguments:
        // label, reason, the state's rule and the current rule.
        var text = UiTexts.Format(invalid ? "Design.HandStamp.Identity.InvalidValue" : "Design.HandStamp.Identity.BlockedValue",
            label,
            HandStampIdentityReason(state),
            HandStampRuleName(state.Rule),
            HandStampRuleName(HandStampGeometryRules.Current));
        // Pending states get the preview clause appended, but only when that phrase exists.
        if (state.State == "pending" && HandStampParameterResolver.Phrases.ContainsKey("id.preview"))
        {
            text += UiTexts["Design.HandStamp.Arg.ClauseSeparator"] + HandStampPhraseText("id.preview", []);
        }
        return text;
    }

    /// <summary>
    /// Returns null for ready instances. Invalid ones report their first evaluation error when one
    /// can be found; every other case falls back to the identity text.
    /// </summary>
    internal string? HandStampCurrentProblemText(CadPartSetTemplateInstance instance)
    {
        var state = HandStampIdentityOf(instance);
        if (state.Ready)
        {
            return null;
        }
        if (state.State == "invalid")
        {
            // Uses the device-less cached evaluation first, then the saved model.
            var model = HandStampEvaluator.TryCached(HandStampSavedInputs(instance)) ?? HandStampSavedModel(instance);
            if (model?.Errors.FirstOrDefault() is { } issue)
            {
                return CadTexts.Format("Design.HandStamp.Identity.CurrentBlocked", HandStampIssueText(issue));
            }
        }
        return HandStampIdentityText(state);
    }

    /// <summary>
    /// Returns null for other templates and for instances without a member problem; otherwise the
    /// message names the instance's suite.
    /// </summary>
    internal string? HandStampSaveProblemText(CadPartSetTemplateInstance instance)
    {
        if (instance.TemplateId != "craft.hand-stamp")
        {
            return null;
        }
        if (CadDesignSession.HandStampMemberProblem(_session.Document, instance) is not { } problem)
        {
            return null;
        }
        return CadTexts.Format("Design.HandStamp.Resource.MemberMissing", instance.SuiteName);
    }
}
