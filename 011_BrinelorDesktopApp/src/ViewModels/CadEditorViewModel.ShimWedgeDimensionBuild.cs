/*
 * Builds the viewport dimension annotations for one shim wedge item, and starts background warming
 * of its resolved model. BuildShimWedgeDimensions maps the item to world space and picks a model:
 * the draft if it has geometry, otherwise the cached resolution. If neither is available, it hands
 * the parameters to the warm callback and returns null. The print view is measured from
 * world-space mesh bounds and returns early. Other views add group-specific marks, then
 * ground-contact marks and side references, and all template points pass through the body matrix
 * and then the world mapping. WarmShimWedge has the warm callback's signature and skips repeated
 * requests by input key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>Viewport dimension annotations for the selected shim wedge: its size in the print orientation, or the marks
    /// of the chosen height, contact, groove, path or overall group, plus the ground-contact marks in the use and section
    /// views and the side-reference lines that <paramref name="reference" /> switches on.</summary>
    internal static ViewportDimensionSet? BuildShimWedgeDimensions(CadDocument document, Guid itemId, string group,
        bool assemblyView, string viewMode, int progress, int reference, string section, ShimWedgeModel? draft = null,
        Action<IReadOnlyDictionary<string, TemplateParameterValue>>? warm = null, CadMeshData? draftMesh = null, CadRigidPose? draftFrame = null)
    {
        // The `!= true` test treats a missing mapping the same as a hidden item, and both yield no
        // annotations.
        TemplateWorldMapping? map = TemplateWorldMapping.Create(document, itemId, assemblyView, "home-hardware.shim-wedge");
        if (map?.Item.IsVisible != true) { return null; }
        CadPartSetTemplateInstance instance = map.Instance;
        ShimWedgeModel? model;
        CadMeshData? draftMesh3 = null;
        CadRigidPose? draftFrame3 = null;
        // The draft mesh and frame are kept only when the draft itself is used. Otherwise they
        // stay null, so the body matrix and the print mesh come from the instance.
        if (draft is not null && draft.HasGeometry) { model = draft; draftMesh3 = draftMesh; draftFrame3 = draftFrame; }
        else if (ShimWedgeParameterResolver.TryCached(instance.Parameters) is { } cached) { model = cached; }
        else { warm?.Invoke(instance.Parameters); return null; }
        // A model without geometry or a body box gives nothing to measure, so no set is returned.
        if (!model.HasGeometry || model.Body is not { } body) { return null; }
        bool scaled = map.IsScaled;
        // When no body matrix is available, the identity is used, and marks sit at their template
        // positions before world mapping.
        Matrix4x4 own = ShimWedgeBodyMatrix(instance, model, viewMode, progress, draftMesh3, draftFrame3) ?? Matrix4x4.Identity;
        CadRigidPose placement = model.Placement;
        List<ViewportDimension> items = new();
        List<ViewportReference> references = new();
        double[] env = model.EnvelopeSize;
        // hw is half the width, so the side marks sit on the faces at y = -hw and y = +hw. height
        // is the envelope's z size.
        double l = model.L, hw = model.W / 2.0, height = env[2];
        // The step is a tenth of the largest envelope side, clamped to 4..10. For example, an
        // envelope of 120×40×15 gives 12, clamped to 10, and 20×10×5 gives 2, raised to 4.
        double step = Math.Clamp(Math.Max(env[0], Math.Max(env[1], env[2])) * 0.1, 4.0, 10.0);
        ShimWedgeFoot foot = model.Foot;
        // Lift is nonzero only in the path view. It comes from the path pose at the current
        // progress and raises the local HeightAt.
        double lift = viewMode == "path" ? ShimWedgeParameterResolver.PathPose(model, progress).Lift : 0.0;
        // The print branch needs a mesh with vertices, taken from the draft mesh first and then
        // from the instance's body output. Without one, the print view falls through to the group
        // marks.
        if (viewMode == "print" && (draftMesh3 ?? instance.Output("body")?.Mesh) is { Vertices.Length: > 0 } printMesh)
        {
            string groupText = UiTexts["ShimWedge.Dim.Group.Print"];
            // Vertices are transformed to world space first, so the min/max box is axis-aligned in
            // the shown print orientation.
            Vector3[] pts = printMesh.Vertices.Select(OwnVertex).ToArray();
            Vector3 gMin = new(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z));
            Vector3 gMax = new(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z));
            float off = (float)step;
            // The part's overall size in the print orientation, measured from its origin corner.
            AddPrint("print.x", UiTexts["ShimWedge.Dim.X"], new Vector3(gMin.X, gMin.Y, gMin.Z), new Vector3(gMax.X, gMin.Y, gMin.Z), new Vector3(0f, -off, 0f));
            // The three edges form a chain: y starts where x ends and is pushed out along +x, and
            // z rises at the far-y corner.
            AddPrint("print.y", UiTexts["ShimWedge.Dim.Y"], new Vector3(gMax.X, gMin.Y, gMin.Z), new Vector3(gMax.X, gMax.Y, gMin.Z), new Vector3(off, 0f, 0f));
            AddPrint("print.z", UiTexts["ShimWedge.Dim.Z"], new Vector3(gMin.X, gMax.Y, gMin.Z), new Vector3(gMin.X, gMax.Y, gMax.Z), new Vector3(-off, 0f, 0f));
            // The print set ignores the group's own label and carries no references.
            return new ViewportDimensionSet(itemId, group, groupText, items, references, null);
        }
        string groupLabel;
        // Any other group value, null included, falls to the overall label.
        switch (group)
        {
            case "height":
                groupLabel = UiTexts["ShimWedge.Dim.Group.Height"];
                break;
            case "contact":
                groupLabel = UiTexts["ShimWedge.Dim.Group.Contact"];
                break;
            case "groove":
                groupLabel = UiTexts["ShimWedge.Dim.Group.Groove"];
                break;
            case "path":
                groupLabel = UiTexts["ShimWedge.Dim.Group.Path"];
                break;
            default:
                groupLabel = UiTexts["ShimWedge.Dim.Group.Overall"];
                break;
        }

        ShimWedgeContact? contact = model.Contact;
        // In the path view, one state note replaces every group's marks, though the group label
        // chosen above is still returned.
        if (viewMode == "path")
        {
            // The sample count shows as 0 when the model has no path.
            string text = UiTexts.Format("ShimWedge.Dim.Path", progress, ShimWedgePathLabel(model, progress), model.Path?.SampleCount ?? 0);
            Note("path.state", new(l, hw, height), new(l + step, hw + step, height + step), text);
        }
        else switch (group)
        {
            case "height":
                // Heights are marked on the -hw side, with the leader offset half a step out along
                // -x. The label key depends on whether the model is a wedge.
                Add("height.h0", UiTexts[model.Wedge ? "ShimWedge.Dim.H0" : "ShimWedge.Dim.H"], new(0, -hw, 0), new(0, -hw, model.H0), new(-step * 0.5, 0, 0), model.H0);
                if (model.Wedge)
                {
                    // The second height stands at the far end, x = l, and is offset toward +x.
                    Add("height.h1", UiTexts["ShimWedge.Dim.H1"], new(l, -hw, 0), new(l, -hw, model.H1), new(step * 0.5, 0, 0), model.H1);
                }

                Add("height.L", UiTexts["ShimWedge.Dim.L"], new(0, -hw, 0), new(l, -hw, 0), new(0, -step * 0.6, 0), l);
                if (model.Wedge)
                {
                    // The slope note is anchored mid-length on the +hw side, at the top height
                    // there.
                    Note("height.slope", new(l / 2.0, hw, model.HeightAt(l / 2.0)), new(l / 2.0, hw + step, model.HeightAt(l / 2.0) + step * 0.5),
                        UiTexts.Format("ShimWedge.Dim.Slope", ShimWedgeParameterResolver.R(model.Alpha, 4), SwMm(model.SlopeLength), SwMm3(model.Rise)));
                }

                // The foot note needs the foot switched on plus a known nominal top and foot X. A
                // missing foot height shows the not-entered text instead.
                if (foot.Use && model.NominalTop is { } top && foot.X is { } width)
                {
                    Note("height.hd", new(width, 0, top), new(width, -hw - step, top + step * 0.5),
                        UiTexts.Format("ShimWedge.Dim.Hd", SwMm(width), SwMm3(top), foot.H is { } hdv ? SwMm3(hdv) : UiTexts["ShimWedge.Panel.NotEntered"]));
                }
                break;
            // The guarded cases are tried in order: foot off first, then a null or centre-only
            // contact. The last contact case is reached only with a non-null contact, which is why
            // `contact!` holds.
            case "contact" when !foot.Use:
                Note("contact.off", new(l / 2.0, 0, height), new(l / 2.0, hw + step, height + step), UiTexts["ShimWedge.Dim.ContactOff"]);
                break;
            case "contact" when contact is null || contact.CenterOnly:
                // If any foot coordinate is missing, the centre note is dropped without a
                // replacement.
                if (foot.X is not { } cx || foot.Y is not { } cy || foot.H is not { } ch)
                {
                    break;
                }

                Note("contact.center", new(cx, cy, ch), new(cx, cy + step, ch + step), UiTexts.Format("ShimWedge.Dim.ContactCenter", ShimWedgeContactLine(model, true)));
                break;
            case "contact":
            {
                string line = ShimWedgeContactLine(model, true);
                double beta = foot.Beta ?? 0.0;
                // One real-contact note is placed, chosen in order: the first segment's midpoint,
                // the first point, or the first face's vertex average. Failing all three, it falls
                // back to the near or minimum location.
                ShimWedgeContactSegment? segment = contact!.RealSegments.FirstOrDefault();
                if (segment is not null)
                {
                    CadVector2 center = new((segment.A.X + segment.B.X) / 2.0, (segment.A.Y + segment.B.Y) / 2.0);
                    // This switch never runs in the path view, so lift is zero here and HeightAt
                    // equals model.HeightAt.
                    Note("contact.real", new(center.X, center.Y, HeightAt(center.X)), new(center.X + step * 0.5, center.Y + step, HeightAt(center.X) + step), line);
                }
                else if (contact.RealPoints.FirstOrDefault() is { } real)
                {
                    Note("contact.real", new(real.Q.X, real.Q.Y, HeightAt(real.Q.X)), new(real.Q.X + step * 0.5, real.Q.Y + step, HeightAt(real.Q.X) + step), line);
                }
                else if (contact.RealFaces.Count > 0)
                {
                    (IReadOnlyList<CadVector2> face, _) = contact.RealFaces[0];
                    double x = face.Average(q => q.X), y = face.Average(q => q.Y);
                    Note("contact.real", new(x, y, HeightAt(x)), new(x + step * 0.5, y + hw + step, HeightAt(x) + step), line);
                }
                else
                {
                    // The near note is used only when the state is "near" and near locations
                    // exist. Otherwise the minimum location, if any, takes the plain contact line.
                    if (contact.State == "near" && contact.NearAt is { Count: > 0 } near)
                    {
                        double x = near.Average(q => q.X), y = near.Average(q => q.Y);
                        Note("contact.near", new(x, y, HeightAt(x)), new(x + step * 0.5, y + step, HeightAt(x) + step), UiTexts.Format("ShimWedge.Dim.Near", ShimWedgeArgumentText(ShimWedgeParameterResolver.NearText(contact))));
                    }
                    else if (contact.MinAt is { } min)
                    {
                        Note("contact.min", new(min.Item3.X, min.Item3.Y, HeightAt(min.Item3.X)), new(min.Item3.X + step * 0.5, min.Item3.Y + step, HeightAt(min.Item3.X) + step), line);
                    }
                }

                // The projection note is anchored at the first projection point on z = 0, and only
                // when Dim is below 2.
                if (contact.Projection.Dim < 2 && contact.Projection.Points.Count > 0)
                {
                    CadVector2 p = contact.Projection.Points[0];
                    Note("contact.projection", new(p.X, p.Y, 0), new(p.X + step, p.Y - step, -step * 0.3), ShimWedgeArgumentText(ShimWedgeParameterResolver.ProjectionText(contact)));
                }

                // A missing beta counts as 0, and a magnitude of 1e-9 or less adds no note.
                if (foot.X is { } bx && foot.H is { } bz && Math.Abs(beta) > 1e-9)
                {
                    Note("contact.beta", new(bx, -hw, bz), new(bx, -hw - step, bz + step * 0.5), UiTexts.Format("ShimWedge.Dim.Beta", ShimWedgeParameterResolver.R(beta, 4)));
                }

                if (foot.Area is { } area)
                {
                    // The area note shows the contact's geometric area beside the foot's entered
                    // area.
                    Note("contact.area", new(l, hw, 0), new(l + step, hw + step, 0), UiTexts.Format("ShimWedge.Dim.Area", SwArea(contact.Geometric), SwArea(area)));
                }

                break;
            }
            // This case needs a non-empty slot layout and groove input. Otherwise the next case
            // adds the "none" note.
            case "groove" when model.Layout is { Count: > 0 } slotted && model.GrooveInput is { } groove:
            {
                (double w, double p, double residual, _, double edge) = groove;
                (double x0, double x1, double x2) first = slotted.Slots[0];
                // Groove marks are inset from each side face by the edge distance, at y = -mark
                // and y = +mark.
                double mark = hw - edge;
                Add("groove.w", UiTexts["ShimWedge.Dim.GrooveW"], new(first.x0, -mark, model.HeightAt(first.x0)), new(first.x1, -mark, model.HeightAt(first.x1)), new(0, -step * 0.5, 0), w);
                if (slotted.Count > 1)
                {
                    // The pitch runs between the third values of the first two slots, so it needs
                    // at least two slots.
                    Add("groove.p", UiTexts["ShimWedge.Dim.GrooveP"], new(slotted.Slots[0].Item3, mark, model.HeightAt(slotted.Slots[0].Item3)), new(slotted.Slots[1].Item3, mark, model.HeightAt(slotted.Slots[1].Item3)), new(0, step * 0.5, 0), p);
                }

                // The end margin runs from x = 0 at height H0 to the first slot's start, and its
                // shown value is the layout's EndMargin.
                Add("groove.e", UiTexts["ShimWedge.Dim.GrooveE"], new(0, -hw, model.H0), new(first.x0, -hw, model.HeightAt(first.x0)), new(0, -step * 0.9, 0), slotted.EndMargin);
                (double x0, double slotE, double p2) tightest = slotted.Slots[Math.Max(0, slotted.MinResidualAt)];
                // The anchor sits the residual depth below the top at that slot's start.
                Note("groove.residual", new(tightest.x0, 0, model.HeightAt(tightest.x0) - residual), new(tightest.x0 - step * 0.5, -hw - step, model.HeightAt(tightest.x0)),
                    UiTexts.Format("ShimWedge.Dim.Residual", SwMm(residual), SwMm3(slotted.MinResidual), slotted.MinResidualAt + 1));
                break;
            }
            case "groove":
                Note("groove.none", new(l / 2.0, 0, height), new(l / 2.0, hw + step, height + step), UiTexts["ShimWedge.Dim.GrooveNone"]);
                break;
            case "path":
                // The print note appears only when a body output exists. Missing body measurements
                // show as their default value.
                if (instance.Output("body") is not null)
                {
                    Note("path.print", new(l, hw, 0), new(l + step, hw + step, step * 0.5),
                        UiTexts.Format("ShimWedge.Dim.Print", UiTexts[ShimWedgeOutputPoseKey(instance)],
                            SwT3(new[] { instance.Measurements.GetValueOrDefault("body.x"), instance.Measurements.GetValueOrDefault("body.y"),
                                instance.Measurements.GetValueOrDefault("body.z") })));
                }

                Note("path.lift", new(0, 0, model.H0), new(-step, 0, model.H0 + step), UiTexts.Format("ShimWedge.Dim.Lift", SwMm(model.Lift),
                    model.Path?.SampleCount ?? 0));
                break;
            default:
                // Overall marks start at z = 0, not at body.Min.Z, and show the envelope sizes
                // rather than the distance between their end points.
                Add("overall.x", UiTexts["ShimWedge.Dim.X"], new(body.Min.X, body.Min.Y, 0), new(body.Max.X, body.Min.Y, 0), new(0, -step, 0), env[0]);
                Add("overall.y", UiTexts["ShimWedge.Dim.Y"], new(body.Max.X, body.Min.Y, 0), new(body.Max.X, body.Max.Y, 0), new(step, 0, 0), env[1]);
                Add("overall.z", UiTexts["ShimWedge.Dim.Z"], new(body.Max.X, body.Max.Y, 0), new(body.Max.X, body.Max.Y, body.Max.Z), new(step * 0.5, step * 0.5, 0), env[2]);
                break;
        }

        // In the use and section views, mark where a definite contact puts the body on the ground.
        if ((viewMode == "use" || viewMode == "section") && contact is not null && !contact.CenterOnly && contact.Definite)
        {
            // Each mark is a corner loop transformed like every other point, carrying its ok flag
            // and the "contact" tone.
            foreach ((CadVector3[] corners, bool ok) in ShimWedgeContactMarks(model, contact, lift))
            {
                references.Add(new ViewportReference(corners.Select(Own).ToArray(), ok, null) { Tone = "contact" });
            }
        }

        // A reference value of 0 turns side references off, and the print and bare views never
        // show them.
        if (reference > 0 && viewMode is not ("print" or "bare"))
        {
            bool isolated = reference == 1;
            foreach ((CadVector3[] marks, bool ok, string text, string tone) in ShimWedgeReferences(model, lift))
            {
                // With reference 1, or when a reference has no text, the reference gets no label.
                // Otherwise its text is wrapped at 40 characters.
                references.Add(new ViewportReference(marks.Select(Own).ToArray(), ok, isolated || text is null ? null : ShimWedgeWrapLabel(text, 40)) { Tone = tone });
            }
        }

        return new ViewportDimensionSet(itemId, group, groupLabel, items, references, null);

        // Template-space points go through the body's own matrix, so the marks follow the shown pose,
        // and then through the world mapping.
        Vector3 Own(CadVector3 p)
        {
            // Coordinates are narrowed to float, moved by the body matrix, and then placed by the
            // world mapping.
            var q = Vector3.Transform(new Vector3((float)p.X, (float)p.Y, (float)p.Z), own);
            return map.Point(q.X, q.Y, q.Z);
        }
        Vector3 OwnVertex(CadMeshVertex v) => Own(v.Position);
        // The top height under x, raised by the path lift.
        double HeightAt(double x) => model.HeightAt(x) + lift;
        // The offset becomes a world vector as the difference of two transformed points, so it
        // turns and scales with the body. The label shows the given value, not the measured
        // length.
        void Add(string id, string label, CadVector3 a, CadVector3 b, CadVector3 offset, double value) =>
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, Own(a), Own(b),
                Own(a + offset) - Own(a), $"{label} {SwMm(value)}", id));
        // Print marks are measured between points already in the shown orientation.
        void AddPrint(string id, string label, Vector3 a, Vector3 b, Vector3 offset) =>
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, a, b, offset, $"{label} {SwMm(Vector3.Distance(a, b))}", id));
        // Notes reuse the Diameter kind with a zero offset. Their text is taken as given, with no
        // value appended.
        void Note(string id, CadVector3 anchor, CadVector3 label, string text) =>
            items.Add(new ViewportDimension(ViewportDimensionKind.Diameter, Own(anchor), Own(label), Vector3.Zero, text, id));
    }

    /// <summary>
    /// A request whose input key matches the last one is ignored.
    /// </summary>
    private void WarmShimWedge(IReadOnlyDictionary<string, TemplateParameterValue> parameters)
    {
        string key = ShimWedgeParameterResolver.InputKey(parameters);
        if (key == _shwWarmKey)
        {
            return;
        }

        // The key is stored before the work starts, so repeated calls with the same inputs return
        // early while it runs.
        _shwWarmKey = key;
        // A new dictionary is passed on, so later changes to the caller's dictionary do not reach
        // the warming call.
        Dictionary<string, TemplateParameterValue> snapshot = parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        WarmShimWedgeAsync(snapshot, key);
    }
}
