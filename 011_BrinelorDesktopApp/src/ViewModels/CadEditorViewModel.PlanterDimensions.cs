/*
 * Turns an evaluated garden planter into viewport dimension sets, and turns a planter instance's
 * identity state into localized text. BuildPlanterDimensions maps the item into the world and
 * takes either a draft model or a cached evaluation. It then adds linear dimensions and leader
 * labels whose template-space points pass first through a role frame (tray or pot) and then
 * through the world mapping. Print mode measures each output mesh's bounds instead. Outside print
 * mode, a reference outline from PlanterReferences can be appended on request. The identity
 * helpers decide whether a PlanterIdentityState needs migration and compose its state, reason and
 * rule names into display strings.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.Planter;
using Brinelor.Desktop.Localization;
using System.Numerics;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Instance id and token pair checked by PlanterMigrationInFlight; null means no pair is
    /// recorded.
    /// </summary>
    private (Guid instance, string token)? _plnMigrationInFlight;

    /// <summary>
    /// Builds the dimension set of one garden planter instance for the given
    /// group (``cavity``, ``holes``, ``fit`` or overall) and view mode
    /// (``print`` lists each output role's X/Y/Z size, ``path`` shows the
    /// station readout for ``progress``). ``reference`` &gt; 0 adds the
    /// planter's reference solids unless the mode is ``bare`` or ``explode``.
    /// </summary>
    internal static ViewportDimensionSet? BuildPlanterDimensions(
        CadDocument document, Guid itemId, string group, bool assemblyView,
        string viewMode, int progress, int reference,
        TorviNia.Geometry.Templates.Planter.PlanterDevice device,
        PlanterModel? draft = null,
        Action<CadPartSetTemplateInstance>? warm = null,
        IReadOnlyDictionary<string, CadMeshData>? draftMeshes = null,
        IReadOnlyDictionary<string, CadRigidPose>? draftFrames = null)
    {
        // Map before evaluating, so an item that cannot be drawn is never evaluated.
        var map = TemplateWorldMapping.Create(document, itemId, assemblyView, "garden.planter");
        // Returns null when the item cannot be mapped or is hidden, before any evaluation or cache
        // lookup happens.
        if (map is null || !map.Item.IsVisible)
        {
            return null;
        }
        var instance = map.Instance;
        // A draft counts only when it carries a tray; a draft without one falls back to the cached
        // evaluation of the instance's stored parameters.
        var model = draft?.Tray is not null ? draft
            : PlanterEvaluator.TryCached(instance.Parameters, device);
        // On a cache miss, the instance is handed to warm (if one was given) and no dimensions are
        // produced on this call.
        if (model is null)
        {
            warm?.Invoke(instance);
            return null;
        }
        var tray = model.Tray;
        if (tray is null)
        {
            return null;
        }

        // When the mapping scales the item, AddDimension appends the unscaled parameter value to
        // each label as a suffix.
        var scaled = map.IsScaled;
        var placement = model.Placement;
        // Vertical shift added to every pot-local height below. With PotShift 5 and SeatOffset 2,
        // offset is 3, so a pot top of 40 is drawn at Z 43.
        var offset = model.PotShift - model.SeatOffset;

        // A role's frame is the generator's template frame; points go through it (the tray's by
        // default) and then through the world mapping (PlantClip CadEditorViewModel.PlantClipDimensions.cs form).
        Matrix4x4 TransformOf(PlanterModel m, string role) => Brinelor.Desktop.Cad.DesktopAssemblyProjection.ToRowMatrix(PlanterGenerator.TemplateFrame(m, role));
        // Default frame: used whenever a point is given no frame of its own, including tray-side
        // labels and reference outlines.
        var ownTray = TransformOf(model, "tray");
        // Puts a template-space point into the role frame (tray when own is null) and then through
        // the world mapping. All measured distances come from these world points.
        Vector3 Apply(Matrix4x4? own, Vector3 p, IReadOnlyDictionary<string, CadRigidPose>? frames)
        {
            var t = Vector3.Transform(p, own ?? ownTray);
            return map.Point(t.X, t.Y, t.Z);
        }
        // Narrows a double tuple to a float vector for the matrix math.
        static Vector3 V((double X, double Y, double Z) p) => new((float)p.X, (float)p.Y, (float)p.Z);
        // Without a pot, pot-anchored items fall back to the tray frame.
        var potOwn = model.Pot is not null ? TransformOf(model, "pot") : ownTray;
        var items = new List<ViewportDimension>();
        var references = new List<ViewportReference>();
        var envelopeSize = model.EnvelopeSize;
        // The envelope needs X, Y and Z sizes; with fewer entries, no set is built.
        if (envelopeSize.Count < 3) return null;
        var envelopeMax = Math.Max(envelopeSize[0], Math.Max(envelopeSize[1], envelopeSize[2]));
        // Spacing used for dimension offsets and leader lengths: 8% of the largest envelope side,
        // held to 4..10. A 200-wide planter gives 16, clamped to 10; 80 gives 6.4; 30 gives 2.4,
        // raised to 4.
        var off = Math.Clamp(envelopeMax * 0.08, 4.0, 10.0);

        string text;
        // Print mode returns right after the per-output loop, so it ignores group and never adds
        // reference outlines.
        if (viewMode == "print")
        {
            text = UiTexts["Planter.Dim.Group.Print"];
            var urgeU = (float)off;
            // Each output role is measured separately, and each keeps its own frame.
            foreach (var output in instance.Outputs)
            {
                // A draft mesh with the same role replaces the stored mesh, so the print sizes
                // follow unsaved edits.
                var materialMesh = draftMeshes is not null && draftMeshes.TryGetValue(output.Role, out var draftMesh)
                    ? draftMesh
                    : output.Mesh;
                // Empty meshes are skipped; Min and Max below would throw on an empty sequence.
                if (materialMesh.Vertices.Length == 0) continue;
                var own = output.Role == "pot" ? potOwn : ownTray;
                var sourcePoints = materialMesh.Vertices
                    .Select(vertex => new Vector3((float)vertex.Position.X, (float)vertex.Position.Y, (float)vertex.Position.Z))
                    .ToArray();
                // Axis-aligned bounds in the role's template coordinates, taken before any
                // transform.
                var min = new Vector3(sourcePoints.Min(point => point.X),
                    sourcePoints.Min(point => point.Y), sourcePoints.Min(point => point.Z));
                var max = new Vector3(sourcePoints.Max(point => point.X),
                    sourcePoints.Max(point => point.Y), sourcePoints.Max(point => point.Z));
                string role;
                role = PlanterRoleName(output.Role, model.Style);
                // Measures from lo to hi in world space. The offset direction d is added in
                // template space and transformed, then a is subtracted, so the offset follows the
                // frame's rotation and scale. Keys become, for example, "print.x.pot".
                void AddPrintDimension(string key, string family, Vector3 lo, Vector3 hi, Vector3 d)
                {
                    var a = Apply(own, lo, draftFrames);
                    var b = Apply(own, hi, draftFrames);
                    items.Add(new ViewportDimension(ViewportDimensionKind.Linear, a, b, Apply(own, lo + d, draftFrames) - a,
                        UiTexts.Format("Planter.Dim.PrintValue", role, family, PnMm(Vector3.Distance(a, b))), key + "." + output.Role));
                }

                // X runs along the min-Y, min-Z edge and is pushed toward -Y. Y runs along the
                // max-X edge and is pushed toward +X. Z rises at min X, max Y and is pushed toward
                // -X, so the three never overlap.
                AddPrintDimension("print.x", UiTexts["Planter.Dim.X"], new Vector3(min.X, min.Y, min.Z),
                    new Vector3(max.X, min.Y, min.Z), new Vector3(0f, -urgeU, 0f));
                AddPrintDimension("print.y", UiTexts["Planter.Dim.Y"], new Vector3(max.X, min.Y, min.Z),
                    new Vector3(max.X, max.Y, min.Z), new Vector3(urgeU, 0f, 0f));
                AddPrintDimension("print.z", UiTexts["Planter.Dim.Z"], new Vector3(min.X, max.Y, min.Z),
                    new Vector3(min.X, max.Y, max.Z), new Vector3(-urgeU, 0f, 0f));
            }
            return new ViewportDimensionSet(itemId, group, text, items, references, null);
        }

        // Any group other than the three named ones is labelled and drawn as the overall group.
        text = group switch
        {
            "cavity" => UiTexts["Planter.Dim.Group.Cavity"],
            "holes" => UiTexts["Planter.Dim.Group.Holes"],
            "fit" => UiTexts["Planter.Dim.Group.Fit"],
            _ => UiTexts["Planter.Dim.Group.Overall"],
        };
        var pot = model.Pot;
        // Envelope is read unchecked, so every non-print path needs an evaluated envelope.
        var envelope = model.Envelope!.Value;

        // A leader label: a Diameter-kind item with no offset vector, drawn from anchor asmA to
        // text point asmX, carrying the wrapped literal text.
        void AddLabel(string key, (double X, double Y, double Z) asmA, (double X, double Y, double Z) asmX,
            string lit, Matrix4x4? own = null)
        {
            var va = Apply(own, V(asmA), draftFrames);
            var vx = Apply(own, V(asmX), draftFrames);
            items.Add(new ViewportDimension(ViewportDimensionKind.Diameter, va, vx, Vector3.Zero, PlanterWrapLabel(lit), key));
        }

        // Shows the world distance between the endpoints. When the mapping scales the item, the
        // nominal value follows as a suffix: a 50 mm parameter under a 2x mapping shows the
        // measured 100 plus 50 in the suffix.
        void AddDimension(string key, string family, (double X, double Y, double Z) asmA, (double X, double Y, double Z) asmX,
            (double X, double Y, double Z)d, double value, Matrix4x4? own = null)
        {
            var va = Apply(own, V(asmA), draftFrames);
            var vx = Apply(own, V(asmX), draftFrames);
            var vd = Apply(own, V((asmA.X + d.X, asmA.Y + d.Y, asmA.Z + d.Z)), draftFrames) - va;
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, va, vx, vd,
                PlanterWrapLabel(UiTexts.Format("Planter.Dim.Value", family, PnMm(Vector3.Distance(va, vx)))
                    + (scaled ? UiTexts.Format("Template.Dim.ScaledSuffix", PnMm(value)) : "")), key));
        }

        // Path mode with no pot falls through to the group switch below.
        if (viewMode == "path" && pot is not null)
        {
            // Pot pose at the given progress; its offset appears in the label with three decimals.
            var pose = model.PathPose(progress);
            // Anchored at the envelope's max corner, with the text pushed off by the same amount
            // on every axis, in the pot frame.
            AddLabel("path.state", (envelope.Max.X, envelope.Max.Y, envelope.Max.Z), (envelope.Max.X + off, envelope.Max.Y + off, envelope.Max.Z + off),
                UiTexts.Format("Planter.Dim.Path", progress, PlanterPathLabel(model, progress), PnMm3(pose.Offset)), own: potOwn);
        }
        else
        {
            switch (group)
            {
                // The pot-guarded cases must stay before the bare "cavity" and "holes" cases,
                // which catch the no-pot situation.
                case "cavity" when pot is not null:
                {
                    var topZ = offset + pot.Top;
                    var botZ = offset + pot.Bottom;
                    // Round pots read radii from the wall chain at the top and bottom heights;
                    // rectangular pots use L, W and R directly.
                    if (pot.Round)
                    {
                        var chain = pot.Chain;
                        var innerTopR = chain.InnerRadiusAt(pot.Top);
                        var innerBotR = chain.InnerRadiusAt(pot.Bottom);
                        var outerTopR = chain.OuterRadiusAt(pot.Top);
                        // The mouth is measured across X through the axis at the top height. A
                        // cone uses the mouth-specific caption because its floor is measured
                        // separately.
                        AddDimension("cavity.mouth", UiTexts[pot.Cone ? "Planter.Dim.MouthInner" : "Planter.Dim.Inner"],
                            (-innerTopR, 0.0, topZ), (innerTopR, 0.0, topZ),
                            (0.0, 0.0, off), 2.0 * innerTopR, own: potOwn);
                        if (pot.Cone)
                        {
                            AddDimension("cavity.floor", UiTexts["Planter.Dim.FloorInner"],
                                (-innerBotR, 0.0, botZ), (innerBotR, 0.0, botZ),
                                (0.0, 0.0, -off * 0.5), 2.0 * innerBotR, own: potOwn);
                        }
                        // Depth is drawn on the -Y side at the inner radius of each end, so on a
                        // cone the line follows the sloped inner wall.
                        AddDimension("cavity.depth", UiTexts["Planter.Dim.Depth"], (0.0, -innerBotR, botZ),
                            (0.0, -innerTopR, topZ),
                            (0.0, -off, 0.0), pot.Depth, own: potOwn);
                        // A cone wall gets a text label with the normal wall and the horizontal
                        // wall instead of a straight measured span.
                        if (pot.Cone)
                        {
                            AddLabel("cavity.wall", (innerTopR, 0.0, topZ), (outerTopR + off, 0.0, topZ + off * 0.5),
                                UiTexts.Format("Planter.Dim.WallNormal", PnMm(pot.Wall), PnMm3(chain.HorizontalWall)), own: potOwn);
                        }
                        else
                        {
                            AddDimension("cavity.wall", UiTexts["Planter.Dim.Wall"], (innerTopR, 0.0, topZ), (outerTopR, 0.0, topZ),
                                (0.0, 0.0, off * 0.5), pot.Wall, own: potOwn);
                        }
                    }
                    else
                    {
                        // The L and W spans sit on the +Y and +X inner edges at the top height,
                        // and each is pushed outward.
                        AddDimension("cavity.L", UiTexts["Planter.Dim.InnerLength"], (-pot.L / 2, pot.W / 2, topZ),
                            (pot.L / 2, pot.W / 2, topZ),
                            (0.0, off, 0.0), pot.L, own: potOwn);
                        AddDimension("cavity.W", UiTexts["Planter.Dim.InnerWidth"], (pot.L / 2, -pot.W / 2, topZ),
                            (pot.L / 2, pot.W / 2, topZ),
                            (off, 0.0, 0.0), pot.W, own: potOwn);
                        // The leader starts at the corner arc's centre, R in from both inner
                        // edges, and runs diagonally out past the corner.
                        AddLabel("cavity.R", (pot.L / 2 - pot.R, pot.W / 2 - pot.R, topZ), (pot.L / 2 + off, pot.W / 2 + off, topZ + off * 0.3),
                            UiTexts.Format("Planter.Dim.InnerRadius", PnMm(pot.R)), own: potOwn);
                        AddDimension("cavity.depth", UiTexts["Planter.Dim.Depth"], (0.0, -pot.W / 2, botZ),
                            (0.0, -pot.W / 2, topZ),
                            (0.0, -off, 0.0), pot.Depth, own: potOwn);
                        // Wall thickness runs along +X from the inner half-length to the outer
                        // half-length Lo/2.
                        AddDimension("cavity.wall", UiTexts["Planter.Dim.Wall"], (pot.L / 2, 0.0, topZ), (pot.Lo / 2, 0.0, topZ),
                            (0.0, 0.0, off * 0.5), pot.Wall, own: potOwn);
                    }
                    // The bottom label is anchored halfway up pot.Bottom above the shifted base.
                    AddLabel("cavity.bottom", (0.0, 0.0, offset + pot.Bottom / 2), (off, -off, offset - off * 0.5),
                        UiTexts.Format("Planter.Dim.Bottom", PnMm(pot.Bottom)), own: potOwn);
                    break;
                }
                case "holes" when pot is not null:
                {
                    // Only the first hole is dimensioned. Hole data is read only when drainage is
                    // on and at least one hole exists.
                    if (pot.DrainOn && pot.Holes.Count > 0)
                    {
                        var h0 = pot.Holes[0];
                        AddDimension("hole.d", UiTexts["Planter.Dim.HoleDiameter"], (h0.Center.Item1 - h0.Radius, h0.Center.Item2, offset),
                            (h0.Center.Item1 + h0.Radius, h0.Center.Item2, offset),
                            (0.0, -off * 0.6, -off * 0.4), 2.0 * h0.Radius, own: potOwn);
                        if (pot.RingCount > 0)
                        {
                            // The ring radius uses the first hole lying farther than 1e-9 from the
                            // axis, so a centre hole is passed over.
                            var outer = pot.Holes.FirstOrDefault(h => Math.Sqrt(h.Center.Item1 * h.Center.Item1 + h.Center.Item2 * h.Center.Item2) > 1e-9);
                            if (outer is not null)
                            {
                                AddDimension("hole.Rr", UiTexts["Planter.Dim.RingRadius"], (0.0, 0.0, offset),
                                    (outer.Center.Item1, outer.Center.Item2, offset), (0.0, 0.0, -off * 0.8),
                                    pot.RingRadius, own: potOwn);
                            }
                        }
                        // Pitch is labelled only when holes repeat in X or Y.
                        if (pot.Nx > 1 || pot.Ny > 1)
                        {
                            AddLabel("hole.pitch", (h0.Center.Item1, h0.Center.Item2, offset),
                                (h0.Center.Item1 + off, h0.Center.Item2 - off, offset - off),
                                UiTexts.Format("Planter.Dim.Pitch", PnMm(pot.Px), PnMm(pot.Py)), own: potOwn);
                        }
                        var drain = model.Drain;
                        if (drain?.On == true)
                        {
                            // The outlet label has no own frame, so it sits in the tray frame at
                            // the tray bottom rather than at the pot.
                            AddLabel("hole.outlet", (h0.Center.Item1, h0.Center.Item2, tray.Bottom),
                                (h0.Center.Item1 - off, h0.Center.Item2 + off, tray.Bottom + off * 0.5),
                                UiTexts.Format("Planter.Dim.Outlet", PnMm(drain.OutletHeight)));
                        }
                    }
                    else
                    {
                        AddLabel("hole.none", (0.0, 0.0, offset), (off, off, offset - off),
                            UiTexts["Planter.Dim.NoDrain"], own: potOwn);
                    }
                    // With feet enabled but none generated, nothing is added for feet.
                    if (pot.FootOn && pot.Feet.Count > 0)
                    {
                        var f = pot.Feet[0];
                        // Corners of the first foot's rectangle: sides a and b are measured
                        // r[0]→r[1] and r[1]→r[2] at the foot underside, E below the pot base.
                        var r = pot.FootRect(f, 0.0);
                        AddDimension("foot.e", UiTexts["Planter.Dim.FootHeight"], (f.Center.Item1, f.Center.Item2, offset - pot.E), (f.Center.Item1, f.Center.Item2, offset),
                            (off * 0.6, off * 0.6, 0.0), pot.E, own: potOwn);
                        AddDimension("foot.a", UiTexts["Planter.Dim.FootA"], (r[0].Item1, r[0].Item2, offset - pot.E), (r[1].Item1, r[1].Item2, offset - pot.E),
                            (0.0, 0.0, -off * 0.5), pot.Fa, own: potOwn);
                        AddDimension("foot.b", UiTexts["Planter.Dim.FootB"], (r[1].Item1, r[1].Item2, offset - pot.E), (r[2].Item1, r[2].Item2, offset - pot.E),
                            (0.0, 0.0, -off * 0.5), pot.Fb, own: potOwn);
                        AddLabel("foot.in", (f.Center.Item1, f.Center.Item2, offset - pot.E / 2), (f.Center.Item1 + off, f.Center.Item2 + off, offset - pot.E / 2),
                            UiTexts.Format("Planter.Dim.FootInset", PnMm(pot.Fin), pot.Feet.Count), own: potOwn);
                    }
                    else if (!pot.FootOn)
                    {
                        AddLabel("foot.none", (0.0, 0.0, offset), (-off, -off, offset - off), UiTexts["Planter.Dim.NoFeet"], own: potOwn);
                    }
                    break;
                }
                // Reached only when there is no pot.
                case "cavity":
                case "holes":
                {
                    // Without a pot only the tray exists.
                    AddLabel(group + ".none", (0.0, 0.0, tray.H), (off, off, tray.H + off), UiTexts["Planter.Dim.TrayOnly"]);
                    break;
                }
                case "fit":
                {
                    // Hx is the tray's inner half-extent and L its outer one, Hx plus Wall. If Hx
                    // is 60 and Wall is 3, the wall span runs from X 60 to 63.
                    var html = tray.Hx;
                    var L = html + tray.Wall;
                    // Tray depth is drawn at -L from the bottom height to H but is captioned with
                    // Ht.
                    AddDimension("fit.Ht", UiTexts["Planter.Dim.TrayDepth"], (-L, 0.0, tray.Bottom), (-L, 0.0, tray.H), (-off * 0.8, 0.0, 0.0), tray.Ht);
                    AddDimension("fit.w", UiTexts["Planter.Dim.TrayWall"], (html, 0.0, tray.H), (L, 0.0, tray.H),
                        (0.0, 0.0, off * 0.5), tray.Wall);
                    AddDimension("fit.tt", UiTexts["Planter.Dim.TrayBottom"], (L, 0.0, 0.0), (L, 0.0, tray.Bottom),
                        (off * 0.8, 0.0, 0.0), tray.Bottom);
                    // Gap needs a pot and a finite G; a non-finite G suppresses the label.
                    if (pot is not null && double.IsFinite(tray.G))
                    {
                        AddLabel("fit.g", (html, 0.0, tray.H), (html + off, 0.0, tray.H + off),
                            UiTexts.Format("Planter.Dim.Gap", PnMm3(tray.G), PnMm(tray.ZMax)), own: potOwn);
                    }
                    if (model.Seat is not null && pot is not null)
                    {
                        AddLabel("fit.seat", (0.0, -html, tray.Bottom), (-off, -html - off, tray.Bottom + off * 0.5),
                            PlanterSeatText(model));
                    }
                    // The water label is placed at the effective fill height above the tray bottom
                    // and also shows the capacity's H.
                    if (model.Water.Used && model.Capacity is { H: { } h })
                    {
                        AddLabel("fit.water", (0.0, html, tray.Bottom + model.Capacity.Effective),
                            (off, html + off, tray.Bottom + model.Capacity.Effective + off * 0.4),
                            UiTexts.Format("Planter.Dim.Water", PnMm(h), PnMm(model.Capacity.Effective)));
                    }
                    break;
                }
                default:
                {
                    // Each overall span lies on an outer envelope edge and shows the matching
                    // envelope size as its nominal value.
                    AddDimension("overall.x", UiTexts["Planter.Dim.X"], (envelope.Min.X, envelope.Max.Y, envelope.Max.Z), (envelope.Max.X, envelope.Max.Y, envelope.Max.Z),
                        (0.0, off, 0.0), envelopeSize[0]);
                    AddDimension("overall.y", UiTexts["Planter.Dim.Y"], (envelope.Max.X, envelope.Min.Y, envelope.Max.Z), (envelope.Max.X, envelope.Max.Y, envelope.Max.Z),
                        (off, 0.0, 0.0), envelopeSize[1]);
                    AddDimension("overall.z", UiTexts["Planter.Dim.Z"], (envelope.Min.X, envelope.Max.Y, envelope.Min.Z), (envelope.Min.X, envelope.Max.Y, envelope.Max.Z),
                        (-off * 0.5, off * 0.5, 0.0), envelopeSize[2]);

                    // Per-member size labels.
                    if (pot is not null)
                    {
                        var potMember = model.PotMember;
                        if (potMember is not null)
                        {
                            // Pot member size sits above the pot top in the pot frame; the tray
                            // label just past the tray's outer X stays in the tray frame.
                            AddLabel("overall.pot", (0.0, 0.0, offset + pot.Top), (off, off, offset + pot.Top + off),
                                UiTexts.Format("Planter.Dim.Member", PlanterRoleName("pot", model.Style), PnT3(potMember.Size)), own: potOwn);
                        }
                    }
                    var trayMember = model.TrayMember;
                    if (trayMember is not null)
                    {
                        AddLabel("overall.tray", (tray.Hx + tray.Wall, 0.0, 0.0), (tray.Hx + tray.Wall + off, -off, -off * 0.5),
                            UiTexts.Format("Planter.Dim.Member", PlanterRoleName("tray", model.Style), PnT3(trayMember.Size)));
                    }
                    break;
                }
            }
        }

        // 1 shows outlines with their cover text, 2 shows accented outlines without text, and 0 or
        // bare/explode modes show none.
        if (reference > 0 && viewMode is not ("bare" or "explode"))
        {
            var referenceAccent = reference == 2;
            foreach (var (p, wrap, inner, tone) in PlanterReferences(model))
            {
                // References are not text anchors: they never move dimensions or leaders.
                references.Add(new ViewportReference(p.Select(q => Apply(null, V((q.X, q.Y, q.Z)), draftFrames)).ToArray(), wrap,
                    referenceAccent || inner is null ? null : PlanterWrapLabel(inner)) { Tone = tone });
            }
        }
        return new ViewportDimensionSet(itemId, group, text, items, references, null);
    }

    /// <summary>
    /// The reference pot of the fit check as a closed outline at its height; a pot that does not fit
    /// is drawn in the danger tone, and its cover text is the outline's label.
    /// </summary>
    private static IEnumerable<(CadVector3[] P, bool Wrap, string? Inner, string? Tone)> PlanterReferences(PlanterModel model)
    {
        // Yields nothing unless the reference is in use and its polygon has at least three points,
        // so at most one outline comes out.
        if (model.Reference is not { Used: true, Polygon: { Count: > 2 } polygon } reference) yield break;
        // Every point sits at Hz, or at 0 when Hz is null. Only an explicit false for Fits selects
        // the danger tone, and an empty cover text gives no label.
        yield return (polygon.Select(q => new CadVector3(q.X, q.Y, reference.Hz ?? 0)).ToArray(), true,
            reference.CoverText.Length > 0 ? reference.CoverText : null, reference.Fits == false ? "danger" : null);
    }

    /// <summary>
    /// True only when a pair is stored and both the instance id and the token match it.
    /// </summary>
    private bool PlanterMigrationInFlight(Guid instance, string token)
        => _plnMigrationInFlight is { } inFlight && inFlight.instance == instance && inFlight.token == token;

    /// <summary>
    /// Instances of other templates get a "normal" state built from their generator version, with
    /// empty remaining fields; only garden planters are checked by the generator.
    /// </summary>
    internal PlanterIdentityState PlanterIdentityOf(CadPartSetTemplateInstance instance)
        => instance.TemplateId != "garden.planter" ? new("normal", instance.GeneratorVersion, "",
                false, new Dictionary<string, string>(), null, null)
            : PlanterGenerator.Identity(instance);

    /// <summary>
    /// Pending and unknown always need migration. Invalid needs it only under a rule other than the
    /// current one, so an invalid state already on the current rule returns false.
    /// </summary>
    internal static bool PlanterNeedsMigration(PlanterIdentityState state)
        => state.State is "pending" or "unknown" || (state.State == "invalid"
            && state.Rule != PlanterGeometryRules.Current);

    internal static string PlanterIdentityStateName(PlanterIdentityState state)
        => UiTexts[$"Planter.Identity.State.{state.State switch { "pending" => "pending", "unknown" => "unknown", "invalid" => "invalid", _ => "normal" }}"];

    /// <summary>
    /// Zero or negative rules read as missing; positive rules are split into known and unknown by
    /// PlanterGeometryRules.
    /// </summary>
    private static string PlanterRuleName(int rule)
        => rule <= 0 ? UiTexts["Planter.Identity.RuleMissing"]
            : PlanterGeometryRules.IsKnown(rule) ? UiTexts.Format("Planter.Identity.Rule", rule)
            : UiTexts.Format("Planter.Identity.RuleUnknown", rule);

    internal static string PlanterIdentityReason(PlanterIdentityState state)
    {
        // Two reasons carry rule numbers, with pending also naming the current rule. An empty
        // reason stays empty, and any other reason is looked up as its own text key.
        var reason = state.Reason switch
        {
            "id.why.pending" => UiTexts.Format("Planter.Arg.id.why.pending", state.Rule, PlanterGeometryRules.Current),
            "id.why.unknownRule" => UiTexts.Format("Planter.Arg.id.why.unknownRule", state.Rule),
            "" => "",
            _ => UiTexts[$"Planter.Arg.{state.Reason}"],
        };
        // An unknown state whose structure is also invalid gets the invalid clause appended after
        // a separator.
        return state is { State: "unknown", StructureInvalid: true }
            ? reason + UiTexts["Planter.Arg.ClauseSeparator"] + UiTexts["Planter.Arg.id.why.invalid"]
            : reason;
    }

    internal static string PlanterIdentityText(PlanterIdentityState state)
    {
        // A ready state shows only its rule name; every other state goes through the full text
        // below.
        if (state.Ready)
        {
            return UiTexts.Format("Planter.Identity.NormalValue", PlanterRuleName(state.Rule));
        }
        // Invalid states get their own template. Pending, unknown and anything else not ready use
        // the blocked one, which shows both the state's rule and the current rule.
        var key = state.State == "invalid" ? "Planter.Identity.InvalidValue" : "Planter.Identity.BlockedValue";
        var text = UiTexts.Format(key, PlanterIdentityStateName(state), PlanterIdentityReason(state), PlanterRuleName(state.Rule), PlanterRuleName(PlanterGeometryRules.Current));
        // Pending text also carries the preview clause.
        return state.State == "pending" ? text + UiTexts["Planter.Arg.ClauseSeparator"] + UiTexts["Planter.Arg.id.preview"] : text;
    }
}
