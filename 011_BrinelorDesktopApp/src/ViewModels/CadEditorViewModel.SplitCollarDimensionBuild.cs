/*
 * Builds the viewport overlay for a split-collar template item: measured dimensions and notes,
 * plus reference wireframes, all mapped into world space. BuildSplitCollarDimensions picks a
 * drawable evaluation and then branches, first on the view mode (print, path, apart) and otherwise
 * on the dimension group. Its local helpers shift each note by its member's key pose, map it
 * through the placement and world mapping, and add it to one shared list. The reference wires come
 * from SplitCollarReferenceShapes, which expands each primitive through SplitCollarWireframe and
 * tones the active step in the path view. The second part computes a frozen-source scope per item
 * from a merged world mesh, caches it per item, and turns it into status text or an output block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.Geometry.Templates.SplitCollar;
using TorviNia.Importing;
using Avalonia.Controls;
using static TorviNia.Geometry.Templates.SplitCollar.SplitCollarGeometryText;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Returns null when the item is not a visible split-collar in the mapping, when no drawable
    /// evaluation exists, or in a 2D view; with measures false no notes are added, but the
    /// reference wires are still built.
    /// </summary>
    internal static ViewportDimensionSet? BuildSplitCollarDimensions(
        CadDocument document, Guid itemId, string? group, bool assemblyView,
        string? viewMode, int progress, SplitCollarEvaluation? draft,
        Func<CadPartSetTemplateInstance, SplitCollarEvaluation?> saved,
        Action<CadPartSetTemplateInstance>? warm,
        bool measures = true)
    {
        // The pattern needs a mapping whose Item.IsVisible is true, so a hidden item and a failed
        // mapping both give null.
        if (TemplateWorldMapping.Create(document, itemId, assemblyView, "engineering-parts.split-collar")
            is not { Item.IsVisible: true } map)
        {
            return null;
        }
        var instance = map.Instance;
        // A draft wins only when it is drawable; otherwise the saved evaluation is used, and a
        // non-drawable saved one still ends in null at the next check.
        var model = draft is { Drawable: true } ? draft : saved(instance);
        if (model == null)
        {
            // `warm` is called only on this path, where neither the draft nor the saved callback
            // gave a model, so a later call may find a saved one.
            warm?.Invoke(instance);
            return null;
        }
        if (!model.Drawable || IsSplitCollar2DView(viewMode))
        {
            return null;
        }

        // In assembly view the mode becomes "whole", so the print, path and apart branches never
        // run there and only the group switch applies.
        var mode = assemblyView ? "whole" : viewMode;
        var o = SplitCollarPlacementOf(model);
        var c = model.Chain;
        var scaled = map.IsScaled;
        // When the model lists no members, notes attach to the "collarBody" key.
        var body = model.Members.FirstOrDefault() ?? "collarBody";

        var dimensions = new List<ViewportDimension>();
        // A missing envelope counts as zero on every axis, which makes the env dimensions locked
        // and the arrow its minimum.
        var size = model.EnvelopeSize ?? [0.0, 0.0, 0.0];
        // Arrow length is the largest envelope axis times Stencil2DBridgeWidthStep, kept within
        // 2.0 to 8.0; a zero envelope gives 2.0, and a very large one stops at 8.0.
        var arrow = Math.Clamp(Math.Max(size[0], Math.Max(size[1], size[2])) * Stencil2DBridgeWidthStep, 2.0, 8.0);
        var groupName = SplitCollarDimensionGroupName("dim");

        if (measures)
        {
            if (mode == "print")
            {
                groupName = SplitCollarDimensionGroupName("out");
                var layout = SplitCollarPrintLayout(model);
                if (layout.Count > 0)
                {
                    // The note sits at the origin at the height of the tallest layout part, and
                    // its label is offset by one arrow on each axis.
                    var bottom = layout.Max(s => s.Size[2]);
                    var parts = string.Join(SclT("Design.SplitCollar.View.ReadingSep"), layout.Select(s => SplitCollarRoleName(s.Role)));
                    var sizes = string.Join(SclT("Design.SplitCollar.View.ClauseSep"), layout.Select(s => SplitCollarViewSize(s.Size)));
                    AddWorldNote(
                        "print.layout",
                        map.Point(0.0, 0.0, bottom),
                        map.Point(arrow, arrow, bottom + arrow),
                        SclF("Design.SplitCollar.Dim.PrintValue", parts, sizes),
                        locked: layout.Any(s => SplitCollarEmptySize(s.Size)) ? "locked" : null);
                }
            }
            else if (mode == "path")
            {
                groupName = SclT("Design.SplitCollar.Dim.Group.Path");
                var rows = SplitCollarPathRows(model);
                // The timeline position at this progress may have no row, and then no path note is
                // added.
                var position = SplitCollarTimeline.At(rows, progress);
                if (position.Row is { } row)
                {
                    // An Off row is treated as class Sep, so it never locks the note; otherwise
                    // the class comes from the row at the current step progress.
                    var cls = row.Off
                        ? SplitCollarRelationClass.Sep
                        : SplitCollarTimeline.RowAt(row, position.StepProgress).Class;
                    AddNote(
                        "path.reading",
                        body,
                        (c.X1, c.Q, c.W),
                        (c.X1 + arrow * 2, c.Q + arrow, c.W + arrow * 2),
                        SplitCollarArgumentText(SplitCollarTimeline.Text(rows, progress)) + SclT("Design.SplitCollar.Dim.NowSuffix"),
                        locked: cls == SplitCollarRelationClass.Unres ? "locked" : null);
                }
            }
            else if (mode == "apart")
            {
                groupName = SplitCollarViewName("apart");
                AddNote(
                    "apart.note",
                    "collarBody",
                    (c.X1, c.Q, c.W),
                    (c.X1 + arrow, c.Q + arrow, c.W + arrow),
                    SclT("Design.SplitCollar.Dim.ApartNote"),
                    null);
            }
            else
            {
                // Groups apply only in modes other than print, path and apart; a null or unknown
                // group falls to the default dimensions.
                switch (group)
            {
                case "fit":
                    groupName = SplitCollarDimensionGroupName("fit");
                    // The shaft note needs both an enabled shaft and a computed fit; otherwise the
                    // fit.none note is shown on the body.
                    if (c.Shaft.On && model.ShaftFit is { } f)
                    {
                        // The anchor height is capped at W + 4, so a shaft's note stays near the
                        // collar top; with W = 10 and Z1 = 30 it sits at 14.
                        var shaftX1 = Math.Min(c.Shaft.Z1, c.W + 4);
                        AddNote(
                            "fit.shaft",
                            "shaft",
                            (0.0, 0.0, shaftX1),
                            (-arrow * 2, -arrow, shaftX1 + arrow * 2),
                            SclF("Design.SplitCollar.Dim.Shaft",
                                 Fmt(c.Shaft.Ds, 4), Fmt(f.Cd, 4), Fmt(f.Cr, 4), Fmt(f.Overlap, 3), Fmt(c.W, 3)),
                            locked: f.Class == SplitCollarRelationClass.Unres ? "locked" : null);
                    }
                    else
                    {
                        AddNote(
                            "fit.none",
                            body,
                            (0.0, 0.0, c.W),
                            (-arrow, -arrow, c.W + arrow),
                            SclT("Design.SplitCollar.Dim.FitNone"),
                            null);
                    }

                    if (model.Fasteners is { } fastener)
                    {
                        // fgIndex keeps each note key unique and staggers each next label one more
                        // arrow higher in Z.
                        var fgIndex = 0;
                        foreach (var fg in SplitCollarHardwareLayout.Groups(c))
                        {
                            // Only the first bearing entry whose side matches the group is used;
                            // no match gives the "none" label.
                            var b = fastener.Bearing.FirstOrDefault(x => x.Side == fg.Side);
                            var bearingLabel = b == null ? SclT("Design.SplitCollar.Dim.BearingNone")
                                : b.Head.Full ? SclF("Design.SplitCollar.Dim.BearingFull", Fmt(b.Head.PiFactor, 4))
                                : b.Head.InFace ? SclF("Design.SplitCollar.Dim.BearingNoEffective", Fmt(b.Head.Area, 4))
                                : SclT("Design.SplitCollar.Dim.BearingOut");
                            // The fastener note is unlocked only with a full bearing head and a
                            // finite shank protrusion of at least -1e-6.
                            var okFasteners = b is { Head.Full: true } && double.IsFinite(c.ShankProtrusion) && c.ShankProtrusion >= -1e-6;
                            var fgRole = fg.ScrewRole;
                            AddNote(
                                "fit.fast." +
                                fgIndex.ToString(CultureInfo.InvariantCulture),
                                fgRole,
                                (fg.Xb, fg.Head.Y1, c.W / 2),
                                (fg.Xb + arrow * 2 * fg.Side, fg.Head.Y1 + arrow, c.W / 2 + arrow * (1 + fgIndex)),
                                SclF("Design.SplitCollar.Dim.Fastener",
                                     SplitCollarRelations.SideMark(fg.Side), Fmt(c.ClampSpan, 3),
                                     Fmt(c.ShankProtrusion, 3), bearingLabel),
                                locked: okFasteners ? null : "locked");
                            fgIndex++;
                        }
                    }

                    break;
                case "env":
                    groupName = SplitCollarDimensionGroupName("env");
                    // Without a product box no envelope dimensions are drawn; all three share one
                    // locked state taken from the envelope size.
                    if (model.ProductBox is { } box)
                    {
                        var locked = SplitCollarEmptySize(size) ? "locked" : null;
                        // X is measured along the bottom front edge and pushed back by one arrow
                        // in Y; Y and Z start from the X1 corner and are pushed out in X, Z by 1.4
                        // arrows.
                        AddAxisDimension("env.x", "Design.SplitCollar.Dim.EnvelopeX", (box.X0, box.Y0, box.Z0), (box.X1, box.Y0, box.Z0), (0.0, -arrow, 0.0), size[0], locked);
                        AddAxisDimension("env.y", "Design.SplitCollar.Dim.EnvelopeY", (box.X1, box.Y0, box.Z0), (box.X1, box.Y1, box.Z0), (arrow, 0.0, 0.0), size[1], locked);
                        AddAxisDimension("env.z",
                            c.Shaft.InProduct
                                ? "Design.SplitCollar.Dim.EnvelopeZShaft"
                                : "Design.SplitCollar.Dim.EnvelopeZ",
                            (box.X1, box.Y0, box.Z0), (box.X1, box.Y0, box.Z1), (arrow * 1.4, 0.0, 0.0), size[2], locked);
                    }

                    break;
                case "out":
                    groupName = SplitCollarDimensionGroupName("out");
                    {
                        // i counts every member, skipped ones included, so each note's side and
                        // stagger stay tied to the member's position in the list.
                        var i = 0;
                        foreach (var member in model.Members)
                        {
                            if (model.PoseEnvelope(member) is not { } pe)
                            {
                                i += 1;
                                continue;
                            }
                            // The first member's note goes on the +OuterRadius side and all later
                            // ones on the - side; i = 1 puts the anchor at y = -R and the label at
                            // y = -R - arrow, z = W + 2·arrow.
                            var span = (i == 0 ? 1.0 : -1.0) * c.OuterRadius;
                            AddNote(
                                "out." + member,
                                member,
                                (c.X1, span, c.W),
                                (c.X1 + arrow, span + arrow * (i == 0 ? 1.0 : -1.0), c.W + arrow * (1 + i)),
                                SclF("Design.SplitCollar.Dim.OutValue", SplitCollarRoleName(member), SplitCollarViewPoseName(pe.PoseId), SplitCollarViewSize(pe.Size)),
                                locked: SplitCollarEmptySize(pe.Size) ? "locked" : null);
                            i += 1;
                        }
                    }
                    break;
                default:
                    groupName = SplitCollarDimensionGroupName("dim");
                    // D spans the full outer width along the y = -outer edge on the top face; W
                    // runs up the same corner from z = 0 to z = W.
                    var outer = c.OuterRadius;
                    AddAxisDimension(
                        "dim.D",
                        "Design.SplitCollar.Dim.D",
                        (-outer, -outer, c.W), (outer, -outer, c.W), (0.0, -arrow, 0.0), c.D, null);
                    AddAxisDimension(
                        "dim.W",
                        "Design.SplitCollar.Dim.W",
                        (-outer, -outer, 0.0), (-outer, -outer, c.W), (-arrow, 0.0, 0.0), c.W, null);
                    // The DeltaD sign picks the plus or minus text, and the value is printed as
                    // its absolute size.
                    AddNote(
                        "dim.Dh",
                        body,
                        (-c.BoreRadius, 0.0, c.W), (-c.BoreRadius - arrow * 2, -arrow, c.W + arrow * 2),
                        SclF(c.DeltaD >= 0 ? "Design.SplitCollar.Dim.DhPlus" : "Design.SplitCollar.Dim.DhMinus",
                             Fmt(c.Dh, 4), Fmt(c.D0, 3), Fmt(Math.Abs(c.DeltaD), 3)),
                        null);
                    AddNote(
                        "dim.split",
                        body,
                        (c.X1, 0.0, c.W), (c.X1 + arrow * 2, -arrow, c.W + arrow * 1.5),
                        SclF("Design.SplitCollar.Dim.Split",
                             Fmt(c.Gap, 4), Fmt(c.X1, 3), Fmt(c.Q, 3),
                             Fmt(c.HoleDiameter, 3), Fmt(c.Xb, 3)),
                        null);
                    // Only when the tightest-wall check returns a tuple is a wall note added.
                    if (SplitCollarTightest(c) is var (name, thin, need))
                    {
                        // A wall counts as too thin only when it falls more than
                        // SplitCollarAxisRotationTolerance below the need; that case also locks
                        // the note.
                        var thinLow = thin < need - SplitCollarAxisRotationTolerance;
                        AddNote(
                            "dim.thin",
                            body,
                            (outer, c.Q, c.W / 2), (outer + arrow * 2, c.Q + arrow, c.W / 2 + arrow),
                            SclF(thinLow ? "Design.SplitCollar.Dim.ThinLow" : "Design.SplitCollar.Dim.ThinOk",
                                 name, Fmt(thin, 4), Fmt(need, 2)),
                            thinLow ? "locked" : null);
                    }

                    break;
                }
            }
        }

        var references = new List<ViewportReference>();
        // References are built whatever measures is, and each point goes through W because the
        // shapes carry pose offsets but not the placement.
        foreach (var shape in SplitCollarReferenceShapes(model, mode, progress))
        {
            var points = shape.Points
                .Select(p => W(p))
                .ToArray();
            references.Add(
                new ViewportReference(points, shape.Closed, shape.Label == null ? null : PlantLabelWrapLabel(SplitCollarArgumentText(shape.Label), 40))
                    { Tone = shape.Tone });
        }

        return new ViewportDimensionSet(itemId, group, groupName, dimensions, references, null);

        // Chain coordinates sit at the assembly placement in the template's own space; the world
        // mapping then follows the item's pose.
        Vector3 W(Vector3 p) => map.Point(p.X + o.X, p.Y + o.Y, p.Z + o.Z);

        // A "locked" note or dimension carries that tone, so the viewport marks it.
        void AddWorldNote(string key, Vector3 anchor, Vector3 labelAt, string text, string? locked)
            => dimensions.Add(new ViewportDimension(ViewportDimensionKind.Diameter, anchor, labelAt, Vector3.Zero,
                PlantLabelWrapLabel(text, 40), key) { Tone = locked });

        // A member's note moves with the member's shift in the apart and path views.
        void AddNote(string key, string member, (double X, double Y, double Z) anchor, (double X, double Y, double Z) labelAt, string text, string? locked)
        {
            // The shift is taken from the key pose even when it reports not ok; a null mode is
            // passed as an empty string.
            var shift = SplitCollarKeyPose(model, member, mode ?? "", progress).Shift;
            AddWorldNote(key, W(new Vector3((float)anchor.X, (float)anchor.Y, (float)anchor.Z) + shift),
                W(new Vector3((float)labelAt.X, (float)labelAt.Y, (float)labelAt.Z) + shift), text, locked);
        }

        // The label shows the measured length; when scaled it adds the nominal value.
        void AddAxisDimension(string key, string textKey, (double X, double Y, double Z) a, (double X, double Y, double Z) b,
            (double X, double Y, double Z) offset, double value, string? locked)
        {
            // Both ends and the offset tip are mapped separately, so the world offset tip − start
            // follows the mapping's scale and rotation.
            var start = W(new Vector3((float)a.X, (float)a.Y, (float)a.Z));
            var end = W(new Vector3((float)b.X, (float)b.Y, (float)b.Z));
            var tip = W(new Vector3((float)(a.X + offset.X), (float)(a.Y + offset.Y), (float)(a.Z + offset.Z)));
            // The printed length is the world distance, so a scaled item shows its scaled size
            // and, only when scaled, the nominal value as a suffix.
            dimensions.Add(new ViewportDimension(ViewportDimensionKind.Linear, start, end, tip - start,
                SclF(textKey, Fmt(Vector3.Distance(start, end), 3))
                    + (scaled ? UiTexts.Format("Template.Dim.ScaledSuffix", Fmt(value, 3)) : ""), key) { Tone = locked });
        }
    }

    /// <summary>One reference's wireframe: a cylinder's or hex prism's end rings with their side
    /// edges, a face's rectangle across its bounds, or a segment from its start to its end.</summary>
    private static IEnumerable<(Vector3[] Points, bool Closed)> SplitCollarWireframe(SplitCollarReferencePrimitive p)
    {
        // Converts the template's double vectors to float Vector3 points.
        Vector3 V(CadVector3 v) => new((float)v.X, (float)v.Y, (float)v.Z);
        switch (p.Shape)
        {
            case SplitCollarReferenceShape.Segment:
                // A segment is a single open two-point polyline.
                yield return ([V(p.From), V(p.To)], false);
                break;
            case SplitCollarReferenceShape.FaceY:
            {
                var b = p.Bounds;
                var y = (float)p.From.Y;
                // The face is a closed rectangle in the plane y = From.Y, spanning the bounds in X
                // and Z.
                yield return ([new((float)b.X0, y, (float)b.Z0), new((float)b.X1, y, (float)b.Z0), new((float)b.X1, y, (float)b.Z1), new((float)b.X0, y, (float)b.Z1)], true);
                break;
            }
            default:
            {
                // Rings lie across the axis (Z for CylinderZ, Y otherwise); a hex prism has six
                // corners, a cylinder 24 points, and every sixth (or every) point gets a side edge.
                var count = p.Shape == SplitCollarReferenceShape.HexPrismY ? 6 : 24;
                // A hex prism gets a side edge at each of its 6 corners; a cylinder gets one at
                // every sixth of its 24 points, so 4 edges.
                var step = count == 6 ? 1 : 6;
                Vector3 Ring(CadVector3 center, int i)
                {
                    // Points are spaced evenly around the circle; for 24 points each step is 15
                    // degrees.
                    var a = 2 * Math.PI * i / count;
                    var (u, w) = (p.Radius * Math.Cos(a), p.Radius * Math.Sin(a));
                    // CylinderZ rings lie in the XY plane at the centre's Z; every other shape
                    // rings in the XZ plane at the centre's Y.
                    return p.Shape == SplitCollarReferenceShape.CylinderZ
                        ? new((float)(center.X + u), (float)(center.Y + w), (float)center.Z)
                        : new((float)(center.X + u), (float)center.Y, (float)(center.Z + w));
                }
                // The closed ring at From comes first, then the one at To, then the open side
                // edges joining matching points.
                yield return ([.. Enumerable.Range(0, count).Select(i => Ring(p.From, i))], true);
                yield return ([.. Enumerable.Range(0, count).Select(i => Ring(p.To, i))], true);
                for (var i = 0; i < count; i += step)
                    yield return ([Ring(p.From, i), Ring(p.To, i)], false);
                break;
            }
        }
    }

    /// <summary>A size with fewer than three axes or any axis not above zero has nothing to print.</summary>
    private static bool SplitCollarEmptySize(IReadOnlyList<double> size) => size.Count < 3 || size.Any(v => !(v > 0));

    internal static IReadOnlyList<SplitCollarWireShape> SplitCollarReferenceShapes(
        SplitCollarEvaluation model, string? mode, int progress)
    {
        var shapes = new List<SplitCollarWireShape>();
        // Print, 2D views and non-drawable models get no wires.
        if (!model.Drawable || mode == "print" || IsSplitCollar2DView(mode))
        {
            return shapes;
        }

        var rows = SplitCollarPathRows(model);
        // A timeline position exists only in path mode with at least one row; elsewhere nothing is
        // highlighted.
        var position = mode == "path" && rows.Count > 0
            ? SplitCollarTimeline.At(rows, progress) : null;
        // Mover, key and class are all taken only from a row that is not Off; otherwise they stay
        // null or Off, which turns highlighting off.
        var activeMover = position?.Row is { Off: false } row ? SplitCollarStepMover(row) : null;
        var activeKey = position?.Row is { Off: false } keyRow ? keyRow.Key : null;
        var activeClass = position?.Row is { Off: false } classRow
            ? SplitCollarTimeline.RowAt(classRow, position.StepProgress).Class : SplitCollarRelationClass.Off;
        foreach (var primitive in SplitCollarReferences.Of(model))
        {
            // Primitives whose key pose is not ok are dropped; the others move by the pose offset.
            var (ok, offset) = SplitCollarKeyPose(model, primitive.Key, mode, progress);
            if (!ok) continue;
            var owner = SplitCollarOwnerKey(primitive.Key);
            // Faces are always "contact"; "path." owners are "strong" when they match the active
            // row's key; other owners matching the active mover are "danger" for class Unres and
            // otherwise "strong".
            var tone = primitive.Shape == SplitCollarReferenceShape.FaceY
                ? "contact"
                : owner.StartsWith("path.", StringComparison.Ordinal)
                ? activeKey != null && owner == "path." + activeKey ? "strong" : null
                : activeMover != null && owner == activeMover && activeClass != SplitCollarRelationClass.Off
                ? activeClass == SplitCollarRelationClass.Unres ? "danger" : "strong" : null;
            // Only the first wire piece of a primitive keeps its label, so each label is drawn
            // once.
            var labelDone = false;
            foreach (var (points, closed) in SplitCollarWireframe(primitive))
            {
                shapes.Add(new SplitCollarWireShape(
                    primitive.Key,
                    [.. points.Select(p => p + offset)],
                    closed,
                    labelDone ? null : primitive.Label,
                    tone));
                labelDone = true;
            }
        }

        return shapes;
    }
}

public sealed partial class CadEditorViewModel
{
    internal SplitCollarFrozenScope SplitCollarFrozenScopeOf(CadDocument document, CadDesignItem item)
    {
        // Both arguments must be non-null; any other problem in finding roots gives an empty
        // member list, not an exception.
        System.ArgumentNullException.ThrowIfNull(document);
        System.ArgumentNullException.ThrowIfNull(item);
        var signature = item.FrozenTemplate;
        IReadOnlySet<Guid> roots;
        try
        {
            roots = CadAssemblyService.OutputRoots(document).ToHashSet();
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            // With no roots, no objects match, the mesh is null, and the scope is evaluated on
            // that.
            roots = new HashSet<Guid>();
        }
        // Members are sorted by Id so the cache check can compare them pair by pair.
        var members = document.Objects
            .Where(o => o.ItemId == item.Id && roots.Contains(o.Id))
            .OrderBy(o => o.Id)
            .ToArray();
        // A cache hit needs a non-null signature, that same signature instance, and the same
        // object instances in the same order; a replaced object makes the scope recompute.
        if (signature != null && _sclFrozenScopes.TryGetValue(item.Id, out var cached)
            && ReferenceEquals(cached.Item1, signature)
            && cached.Item2.Length == members.Length
            && cached.Item2.Zip(members).All(p => ReferenceEquals(p.First, p.Second)))
        {
            return cached.Item3;
        }
        // Policy depends only on the signature; the scope evaluates the merged world mesh of the
        // members against it.
        var scope = new SplitCollarFrozenScope(
            SplitCollarSourceScope.Policy(signature),
            SplitCollarSourceScope.Evaluate(SplitCollarFrozenWorldMesh(members), signature));
        // Scopes are cached only when a signature exists; once the limit is reached the whole
        // cache is emptied before adding.
        if (signature != null)
        {
            if (_sclFrozenScopes.Count >= SplitCollarFrozenScopeLimit) _sclFrozenScopes.Clear();
            _sclFrozenScopes[item.Id] = (signature, members, scope);
        }
        return scope;
    }

    private CadMeshData? SplitCollarFrozenWorldMesh(IReadOnlyList<CadObject> objects)
    {
        // No objects give no mesh, not an empty one.
        if (objects.Count == 0) return null;
        var vertices = new List<CadMeshVertex>();
        var indices = new List<int>();
        try
        {
            foreach (var o in objects)
            {
                var mesh = _meshCompiler.CompileObjectForOperation(o);
                // Each object's indices are shifted by the vertices already added: if the first
                // mesh has 8 vertices, the second's index 0 becomes 8.
                var offset = vertices.Count;
                vertices.AddRange(mesh.Vertices);
                // The checked add throws OverflowException on int overflow, which the filter below
                // catches.
                indices.AddRange(mesh.TriangleIndices.Select(i => checked(i + offset)));
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException or OverflowException)
        {
            // A failure on any one object drops the whole merged mesh.
            return null;
        }
        return new CadMeshData([.. vertices], [.. indices]);
    }

    internal static string SplitCollarFrozenScopeText(SplitCollarFrozenScope frozen)
    {
        System.ArgumentNullException.ThrowIfNull(frozen);
        // A failed policy is reported before any scope state.
        if (!frozen.Policy.Ok)
        {
            return SclF("Design.SplitCollar.Frozen.ScopeRestricted", SplitCollarArgumentText(frozen.Policy.Why));
        }
        var s = frozen.Scope;
        // Any state other than Ok or Over is reported as unknown.
        return s.State switch
        {
            SplitCollarSourceScopeState.Ok =>
                SclF("Design.SplitCollar.Frozen.ScopeOk", SclSize3(s.Size ?? [0.0, 0.0, 0.0])),
            SplitCollarSourceScopeState.Over =>
                SclF("Design.SplitCollar.Frozen.ScopeOver", SplitCollarArgumentText(s.Why)),
            _ => SclF("Design.SplitCollar.Frozen.ScopeUnknown", SplitCollarArgumentText(s.Why)),
        };
    }

    private TemplateOutputBlock? SplitCollarFrozenScopeBlock(CadDesignItem item, SplitCollarFrozenScope frozen)
    {
        // An Ok scope gives no block, so nothing is shown.
        if (frozen.Scope.IsOk)
        {
            return null;
        }
        var text = frozen.Scope.State == SplitCollarSourceScopeState.Over
            ? SclF("Design.SplitCollar.Frozen.OverBlock", SplitCollarArgumentText(frozen.Scope.Why))
            : SclF("Design.SplitCollar.Frozen.UnknownBlock", SplitCollarArgumentText(frozen.Scope.Why));
        // The summary is the reason text, and the detail adds the BlockDetail suffix to it.
        return SplitCollarOutputBlockFor(
            item.Id, item.Name, null, text, text + SclT("Design.SplitCollar.Frozen.BlockDetail"), false);
    }
}
