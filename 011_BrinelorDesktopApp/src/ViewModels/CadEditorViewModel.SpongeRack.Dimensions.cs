/*
 * Builds the measurement annotations that the CAD viewport draws for a sponge rack item, grouped
 * by the requested group and adapted to the current view mode. BuildSpongeRackDimensions picks a
 * resolved model from a draft, a cached resolve or neither; with neither it hands the template
 * parameters to a warm-up callback and returns null. Otherwise every model-space point goes
 * through one body matrix, so labels and references follow the posed body. WarmSpongeRack starts
 * background resolution at most once per distinct input key, using the shared _srkWarmKey field.
 * SrkMm and SrkMl give every label the same number formatting.
 */
using System.Linq;
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Input key of the last parameter set handed to WarmSpongeRackAsync. A repeat of the same key
    /// is skipped, even if that earlier warm-up has not finished yet.
    /// </summary>
    private string? _srkWarmKey;

    /// <summary>
    /// Returns null when the item is missing, hidden, unresolved or has no geometry. Otherwise it
    /// returns one heading plus linear dimensions, callouts and optional reference polylines. The
    /// local helpers at the end all append to the same items list and share the matrix own and the
    /// scaled flag.
    /// </summary>
    internal static ViewportDimensionSet? BuildSpongeRackDimensions(
            CadDocument document, Guid itemId, string group, bool assemblyView, string viewMode, int progress, bool referenceShown, bool strong,
            SpongeRackModel? draft = null, Action<IReadOnlyDictionary<string, TemplateParameterValue>>? warm = null,
            CadMeshData? draftMesh = null)
    {
        // The mapping fails for items that are not this template, and hidden items get no
        // dimensions at all.
        var map = TemplateWorldMapping.Create(document, itemId, assemblyView, "kitchen-bath.sponge-rack");
        if (map is null || !map.Item.IsVisible) return null;
        var instance = map.Instance;
        SpongeRackModel model;
        CadMeshData? mesh = null;

        // A draft with geometry wins over the cache, and draftMesh is used only together with such
        // a draft. A draft without geometry falls through to the cached model.
        if (draft is not null && draft.HasGeometry)
        {
            model = draft;
            mesh = draftMesh;
        }
        else if (SpongeRackParameterResolver.TryCached(instance.Parameters) is { } cached)
        {
            // The cached model comes from the instance's current parameters, so no resolve work
            // happens on this path.
            model = cached;
        }
        else
        {
            // Nothing is cached yet, so the caller gets nothing this time. The warm callback, if
            // given, can start resolving so that a later call finds a cached model.
            warm?.Invoke(instance.Parameters);
            return null;
        }

        var env = model.Envelope;
        // The HasGeometry check is repeated because a cached model may lack geometry. The envelope
        // is needed below for the tick size and the overall dimensions.
        if (!model.HasGeometry || env is null) return null;
        var scaled = map.IsScaled;
        // When SpongeRackBodyMatrix yields no matrix, points stay in model space because Identity
        // is used.
        var own = SpongeRackBodyMatrix(instance, model, viewMode, progress, mesh) ?? Matrix4x4.Identity;
        var items = new List<ViewportDimension>();
        var references = new List<ViewportReference>();

        // Tick is the common offset and callout size. It scales with the largest envelope side but
        // is clamped, so even a tiny or huge rack gets offsets between 5 and 10.
        var tick = Math.Clamp(Math.Max(env.Size[0], Math.Max(env.Size[1], env.Size[2])) * Stencil2DBridgeWidthStep, 5, 10);

        string heading;
        if (viewMode == "print")
        {
            // A draft mesh is used before the body output mesh. If neither has vertices, print
            // mode falls through to the normal group dimensions below.
            var printed = mesh ?? instance.Output("body")?.Mesh;
            if (printed?.Vertices is { Length: > 0 })
            {
                heading = UiTexts["SpongeRack.Dim.Group.Print"];
                // Vertices are transformed first, so the box below is axis-aligned in the
                // transformed frame, not in model space. Print therefore takes finished points,
                // and its offsets are not transformed.
                var points = printed.Vertices.Select(v => Point(v.Position.X, v.Position.Y, v.Position.Z)).ToArray();
                var lo = new Vector3(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z));
                var hi = new Vector3(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z));
                var offset = (float)tick;
                Print("print.x", UiTexts["SpongeRack.Dim.X"], new Vector3(lo.X, lo.Y, lo.Z), new Vector3(hi.X, lo.Y, lo.Z), new Vector3(0, -offset, 0));
                Print("print.y", UiTexts["SpongeRack.Dim.Y"], new Vector3(hi.X, lo.Y, lo.Z), new Vector3(hi.X, hi.Y, lo.Z), new Vector3(offset, 0, 0));
                Print("print.z", UiTexts["SpongeRack.Dim.Z"], new Vector3(lo.X, hi.Y, lo.Z), new Vector3(lo.X, hi.Y, hi.Z), new Vector3(-offset, 0, 0));
                // Print mode ignores the group and returns before reference lines are added, even
                // when referenceShown is true.
                return new ViewportDimensionSet(itemId, group, heading, items, references, null);
            }
        }

        var overallX = model.Hw;
        var overallY = model.Hd;
        // In the path and install modes the sponge and drain groups show only a process note
        // instead of sizes.
        var installing = viewMode == "path" || viewMode == "install";
        switch (group)
        {
            case "sponge":
                heading = UiTexts["SpongeRack.Dim.Group.Sponge"];
                var level = model.ZSupport;
                if (installing)
                {
                    // When PathCheck is null, the sample count falls back to the number of
                    // configured path progresses.
                    Dim("sponge.lift",
                        new(0, -overallY, model.ZRail), new(tick, -overallY - tick, model.ZRail + tick),
                        UiTexts.Format("SpongeRack.Dim.Lift", [SrkMm(model.Path.Rise), SrkMm(5), model.PathCheck?.Samples ?? SpongeRackModel.PathProgresses.Count]));
                }
                else
                {
                    // Inner width and depth are drawn on the support level ZSupport, offset by 0.6
                    // tick so they sit closer than the overall dimensions.
                    Linear("sponge.xn", UiTexts["SpongeRack.Dim.InnerWidth"], new(-model.Xn / 2, model.Yc, level), new(model.Xn / 2, model.Yc, level), new(0, -tick * 0.6, 0), model.Xn);
                    Linear("sponge.yn", UiTexts["SpongeRack.Dim.InnerDepth"], new(model.Xn / 2, -model.Yn / 2, level), new(model.Xn / 2, model.Yn / 2, level), new(tick * 0.6, 0, 0), model.Yn);
                    if (model.SpongeOn)
                    {
                        Dim("sponge.pose",
                            new(0, model.SpongeRestY, level + model.SpongeZ), new(tick, model.SpongeRestY, level + model.SpongeZ + tick),
                            UiTexts.Format("SpongeRack.Dim.Sponge", [SrkMm(model.SpongeX), SrkMm(model.SpongeY), SrkMm(model.SpongeZ)]));
                        // The margin callout needs both the free space pair and the margin; if
                        // either is missing it is left out.
                        if (model.SpongeFree is { } free && model.SpongeMargin is { } margin)
                        {
                            Dim("sponge.margin",
                                new(model.SpongeX / 2, model.SpongeRestY, level), new(model.SpongeX / 2 + tick, model.SpongeRestY - tick, level + tick * 0.4),
                                UiTexts.Format("SpongeRack.Dim.Margin", [SrkMm(margin), SrkMm(free.left), SrkMm(free.right)]));
                        }
                    }

                    Dim("sponge.entry",
                        new(0, -model.Yn / 2 + model.Lip, model.ZRail), new(-tick, -model.Yn / 2 + model.Lip - tick, model.ZRail + tick),
                        UiTexts.Format("SpongeRack.Dim.Entry", [SrkMm(model.EntryDepth)]));
                }
                break;

            case "drain":
                heading = UiTexts["SpongeRack.Dim.Group.Drain"];
                var at = model.ZSupport;
                if (installing)
                {
                    Dim("drain.process",
                        new(overallX, 0, model.H), new(overallX + tick, 0, model.H + tick),
                        UiTexts["SpongeRack.Dim.ProcessOnly"]);
                }
                else
                {
                    if (model.Slots.Count > 0)
                    {
                        // The middle slot is measured: with 5 slots the index is 5 / 2 = 2, and
                        // with 4 slots it is also 2. Its corner extents give the lines, while the
                        // labels use SlotWidth and SlotLength unless the view is scaled.
                        var first = model.Slots[model.Slots.Count / 2];
                        var xLow = first.Min(q => q.X);
                        var xHigh = first.Max(q => q.X);
                        var yLow = first.Min(q => q.Y);
                        var yHigh = first.Max(q => q.Y);
                        Linear("drain.slot", UiTexts["SpongeRack.Dim.SlotWidth"], new(xLow, yHigh, at), new(xHigh, yHigh, at), new(0, tick * 0.6, 0), model.SlotWidth);
                        Linear("drain.slotLength", UiTexts["SpongeRack.Dim.SlotLength"], new(xHigh, yLow, at), new(xHigh, yHigh, at), new(tick * 0.6, 0, 0), model.SlotLength);
                    }

                    // The pitch needs two centres. Math.Abs keeps the value positive whichever way
                    // the first two centres are ordered.
                    if (model.SlotCenters.Count > 1)
                    {
                        var c0 = model.SlotCenters[0];
                        var c1 = model.SlotCenters[1];
                        Linear("drain.pitch", UiTexts["SpongeRack.Dim.Pitch"], new(c0, -model.Yn / 2, at), new(c1, -model.Yn / 2, at), new(0, -tick * 0.6, 0), Math.Abs(c1 - c0));
                    }

                    // With no slot centres, LastOrDefault gives 0, so the callout sits at x = 0.
                    Dim("drain.bars",
                        new(model.SlotCenters.LastOrDefault(), 0, at), new(model.SlotCenters.LastOrDefault() + tick, 0, at + tick),
                        UiTexts.Format(model.Style == "S01" ? "SpongeRack.Dim.Ribs" : "SpongeRack.Dim.Bars", [model.SlotCount, SrkMm(model.SlotWidth), SrkMm(model.BarWidth)]));

                    if (model.Style == "S01")
                    {
                        // The far edge at -overallY is where the second gap value measures the
                        // drain height below ZRailBottom.
                        var yHigh = -overallY;
                        var run = model.Slope.Length;
                        // The slope callout is anchored halfway along the slope run starting at
                        // YFi, at the drain height DrainAt reports there.
                        Dim("drain.slope", new(0, model.YFi + run / 2, model.DrainAt(model.YFi + run / 2)), new(tick, model.YFi + run / 2, model.DrainAt(model.YFi + run / 2) + tick),
                            UiTexts.Format("SpongeRack.Dim.Slope", [SpongeRackParameterResolver.R(model.Slope.Angle, 3), SrkMm(model.Slope.Length), SrkMm(model.Slope.Rise)]));
                        Dim("drain.gap", new(-overallX + model.Tw, overallY - model.Tw, model.ZDrainHigh), new(-overallX - tick, overallY, model.ZDrainHigh + tick),
                            UiTexts.Format("SpongeRack.Dim.Gap", [SrkMm(model.ZSupport - model.ZDrainHigh), SrkMm(model.ZRailBottom - model.DrainAt(yHigh))]));

                        if (model.Outlet is { } outlet)
                        {
                            var outletY = model.YFront;
                            Linear("drain.outlet", UiTexts["SpongeRack.Dim.OutletWidth"], new(outlet.UL, outletY, model.ZSill), new(outlet.UR, outletY, model.ZSill), new(0, -tick * 0.6, 0), outlet.Width);
                            // The retention wording is chosen only when RetentionDepth exceeds
                            // 0.05. The volume argument is converted by SrkMl.
                            Dim("drain.sill", new((outlet.UL + outlet.UR) / 2, outletY, model.ZSill), new((outlet.UL + outlet.UR) / 2 + tick, outletY - tick, model.ZSill + tick),
                                UiTexts.Format(model.RetentionDepth > 0.05 ? "SpongeRack.Dim.SillRetention" : "SpongeRack.Dim.Sill",
                                    [SrkMm(model.ZSill), SrkMm(outlet.Offset), SrkMm(model.RetentionDepth), SrkMl(model.RetentionVolume)]));

                            if (model.Spout is { } spout)
                            {
                                // The comparison allows 0.0005 of slack, so a TipSolid of 1.5996
                                // still counts as reaching the 1.6 value that is also printed in
                                // the text.
                                Dim("drain.spout", new((outlet.UL + outlet.UR) / 2, spout.YTip, spout.ZTip), new((outlet.UL + outlet.UR) / 2 - tick, spout.YTip - tick, spout.ZTip + tick),
                                    UiTexts.Format(spout.TipSolid >= 1.6 - 0.0005 ? "SpongeRack.Dim.Spout" : "SpongeRack.Dim.SpoutThin", [SrkMm(model.SpoutLength), SrkMm(spout.TipSolid), SrkMm(1.6)]));
                            }
                        }
                    }
                    else if (model.Drip is { } drip)
                    {
                        Dim("drain.drip", new(0, drip.Face, 0), new(tick, drip.Face, -tick),
                            UiTexts.Format("SpongeRack.Dim.Drip", [SrkMm(drip.Near), SrkMm(drip.Far)]));
                    }
                }
                break;

            case "mount":
                heading = UiTexts["SpongeRack.Dim.Group.Mount"];
                if (model.Style == "S01")
                {
                    Dim("mount.desk", new(0, -overallY, 0), new(tick, -overallY - tick, -tick * 0.4),
                        UiTexts["SpongeRack.Dim.Desk"]);
                    if (model.Site is { } site)
                    {
                        Dim("mount.env", new(0, site.YEdge, 0), new(tick, site.YEdge - tick, tick),
                            UiTexts.Format("SpongeRack.Dim.Env", [SrkMm(site.YEdge - site.YTip), SrkMm(site.CurbHeight)]));
                    }
                }
                else if (model.Style == "S02" && model.Ears is { } ears)
                {
                    // The last ear position anchors all ear callouts, so Xs must hold at least one
                    // entry here.
                    var overhang = ears.Xs[^1];
                    if (viewMode == "install")
                    {
                        Dim("mount.hang", new(overhang, overallY, model.H), new(overhang + tick, overallY + tick, model.H + tick),
                            UiTexts.Format("SpongeRack.Dim.HangLift", [SrkMm(model.Hang?.Lift ?? 0), model.HangCheck?.Samples ?? SpongeRackModel.HangProgresses.Count]));
                    }
                    else
                    {
                        // The hook gap is measured along Y from the back face overallY, 1 below
                        // the ear top ZE.
                        Linear("mount.gap", UiTexts["SpongeRack.Dim.HookGap"], new(overhang, overallY, ears.ZE - 1), new(overhang, overallY + model.HookGap, ears.ZE - 1), new(0, 0, tick * 0.6), model.HookGap);
                        // The edge callout needs a known thickness and a finite Loose value;
                        // otherwise it is omitted.
                        if (model.Edge is { } edge && edge.Thickness is { } thickness && double.IsFinite(edge.Loose))
                        {
                            Dim("mount.edge", new(overhang, edge.YNear + thickness / 2, ears.ZE - ears.Depth - 2), new(overhang + tick, edge.YNear + thickness / 2 + tick, ears.ZE - ears.Depth - 2 - tick),
                                UiTexts.Format("SpongeRack.Dim.Edge", [SrkMm(thickness), SrkMm(edge.Loose)]));
                        }
                        Linear("mount.ears", UiTexts["SpongeRack.Dim.EarDistance"], new(ears.Xs[0], overallY, model.H), new(ears.Xs[^1], overallY, model.H), new(0, 0, tick * 0.6), ears.Distance);
                        Dim("mount.ear", new(overhang + ears.Width / 2, overallY + model.HookGap, model.H), new(overhang + ears.Width / 2 + tick, overallY + model.HookGap + tick, model.H + tick),
                            UiTexts.Format("SpongeRack.Dim.Ear", [SrkMm(ears.Width), SrkMm(ears.Depth)]));
                    }
                }
                else if (model.Holes is { } holes)
                {
                    // Hole dimensions sit on the outer face of the mounting plate, PlateThickness
                    // beyond the back at overallY.
                    var mountingY = overallY + model.PlateThickness;
                    if (viewMode == "install")
                    {
                        Dim("mount.screw", new(holes.Xs[^1], mountingY, holes.Z), new(holes.Xs[^1] + tick, mountingY + tick, holes.Z + tick),
                            UiTexts["SpongeRack.Dim.ScrewOrder"]);
                    }
                    else
                    {
                        // The hole uses the last hole position, with its leader running one radius
                        // outward in X and Z from the centre.
                        var x = holes.Xs[^1];
                        var radius = holes.Diameter / 2;
                        items.Add(new ViewportDimension(ViewportDimensionKind.Diameter, Point(x, mountingY, holes.Z), Point(x + radius, mountingY, holes.Z + radius), Vector3.Zero,
                            UiTexts.Format("SpongeRack.Dim.Hole", [SrkMm(holes.Diameter)]), "mount.hole"));
                        // This and the height dimension read Xs[0] and Xs[1], so the hole list
                        // must have two entries in this branch.
                        Linear("mount.distance", UiTexts["SpongeRack.Dim.HoleDistance"], new(holes.Xs[0], mountingY, holes.Z + radius), new(holes.Xs[1], mountingY, holes.Z + radius), new(0, 0, tick * 0.6), holes.Distance);
                        Linear("mount.height", UiTexts["SpongeRack.Dim.HoleHeight"], new(holes.Xs[0], mountingY, 0), new(holes.Xs[0], mountingY, holes.Z), new(-tick * 0.6, 0, 0), holes.Z);
                        Dim("mount.web", new(0, mountingY, holes.Z), new(0, mountingY + tick, holes.Z - tick),
                            UiTexts.Format(holes.Merged ? "SpongeRack.Dim.WebMerged" : "SpongeRack.Dim.Web", [SrkMm(holes.Web), SrkMm(1.6)]));
                        Dim("mount.edgeMargin", new(holes.Xs[0] - holes.EffectiveRadius, mountingY, holes.Z), new(holes.Xs[0] - holes.EffectiveRadius - tick, mountingY + tick, holes.Z + tick),
                            UiTexts.Format("SpongeRack.Dim.HoleEdge", [SrkMm(holes.EdgeMargin)]));
                        if (holes.ToolRadius is { } reach)
                        {
                            // The tool callout is drawn 20 behind the mounting face at the tool
                            // reach. The blocked wording is used when ToolHit is set or OnHead is
                            // true.
                            Dim("mount.tool", new(holes.Xs[1], mountingY - 20, holes.Z + reach), new(holes.Xs[1] + tick, mountingY - 20 - tick, holes.Z + reach + tick),
                                UiTexts.Format(holes.ToolHit is null && !holes.OnHead ? "SpongeRack.Dim.Tool" : "SpongeRack.Dim.ToolBlocked", [SrkMm(2 * reach)]));
                        }
                    }
                }
                break;

            default:
                heading = UiTexts["SpongeRack.Dim.Group.Overall"];
                Linear("overall.x", UiTexts["SpongeRack.Dim.X"], new(env.X0, env.Y0, env.Z0), new(env.X1, env.Y0, env.Z0), new(0, -tick, 0), env.Size[0]);
                Linear("overall.y", UiTexts["SpongeRack.Dim.Y"], new(env.X1, env.Y0, env.Z0), new(env.X1, env.Y1, env.Z0), new(tick, 0, 0), env.Size[1]);
                Linear("overall.z", UiTexts["SpongeRack.Dim.Z"], new(env.X0, env.Y1, env.Z0), new(env.X0, env.Y1, env.Z1), new(-tick * 0.8, 0, 0), env.Size[2]);
                // Basket depth D is shown separately only when it differs from the envelope depth
                // by more than 0.0005, which avoids a duplicate of overall.y.
                if (Math.Abs(env.Size[1] - model.D) > 0.0005)
                {
                    Linear("overall.d", UiTexts["SpongeRack.Dim.BasketDepth"], new(env.X0, -overallY, 0), new(env.X0, overallY, 0), new(-tick * 0.6, 0, 0), model.D);
                }

                // S02 without ears falls through to the plate wording, like any other style.
                var extra = model.Style switch
                {
                    "S01" => UiTexts.Format("SpongeRack.Dim.ExtraSpout", [SrkMm(model.Collector + model.Tw), SrkMm(model.SpoutLength)]),
                    "S02" when model.Ears is { } hooks => UiTexts.Format("SpongeRack.Dim.ExtraEars", [SrkMm(model.HookGap + hooks.ArmThickness)]),
                    _ => UiTexts.Format("SpongeRack.Dim.ExtraPlate", [SrkMm(model.PlateThickness)]),
                };
                // For S01 the extra callout goes to the front edge Y0; for other styles it goes to
                // the back edge Y1.
                Dim("overall.extra", new(0, model.Style == "S01" ? env.Y0 : env.Y1, model.H), new(tick, model.Style == "S01" ? env.Y0 - tick : env.Y1 + tick, model.H + tick), extra);
                break;
        }
        if (referenceShown)
        {
            // The danger tone takes precedence over strong. Without either, Tone stays null.
            foreach (var (points, emphasized, text, danger) in SpongeRackReferences17(model, viewMode, progress))
            {
                references.Add(new ViewportReference(points.Select(ToView).ToArray(), emphasized, text) { Tone = danger ? "danger" : strong ? "strong" : null });
            }
        }

        return new ViewportDimensionSet(itemId, group, heading, items, references, null);

        // Float conversion happens here, so every helper works in doubles until this point.
        Vector3 Point(double x, double y, double z) =>
            Vector3.Transform(new Vector3((float)x, (float)y, (float)z), own);

        // Maps reference points from the model's vector type through the same body matrix.
        Vector3 ToView(CadVector3 point) => Point(point.X, point.Y, point.Z);

        // The label value is the model's own figure, unless the mapping is scaled. In that case it
        // is the length between the transformed ends, so the text matches what is drawn.
        void Linear(string key, string label, (double X, double Y, double Z) from, (double X, double Y, double Z) to, (double X, double Y, double Z) offset, double value)
        {
            var start = Point(from.X, from.Y, from.Z);
            var end = Point(to.X, to.Y, to.Z);
            var shown = scaled ? Vector3.Distance(start, end) : value;
            // TransformNormal applies only rotation and scale to the offset, so the dimension line
            // is not shifted by the matrix translation.
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, start, end,
                Vector3.TransformNormal(new Vector3((float)offset.X, (float)offset.Y, (float)offset.Z), own),
                $"{label} {SrkMm(shown)}", key));
        }

        // The Diameter kind is used here as a two-point callout with free text and no offset, not
        // only for real diameters.
        void Dim(string key, (double X, double Y, double Z) from, (double X, double Y, double Z) to, string text)
        {
            items.Add(new ViewportDimension(ViewportDimensionKind.Diameter, Point(from.X, from.Y, from.Z), Point(to.X, to.Y, to.Z), Vector3.Zero, text, key));
        }

        // Print is used only with points that have already been transformed, and its label is
        // always the measured distance.
        void Print(string key, string label, Vector3 from, Vector3 to, Vector3 offset)
        {
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, from, to, offset, $"{label} {SrkMm(Vector3.Distance(from, to))}", key));
        }
    }

    private void WarmSpongeRack(IReadOnlyDictionary<string, TemplateParameterValue> parameters)
    {
        var key = SpongeRackParameterResolver.InputKey(parameters);
        // The same key as last time means the inputs were already sent off, so the call does
        // nothing.
        if (key == _srkWarmKey) return;
        // The key is stored before the async work starts, so calls made while it runs with the
        // same key are skipped.
        _srkWarmKey = key;
        // The parameters are copied into a new dictionary with ordinal key comparison before being
        // handed to the async warm-up.
        WarmSpongeRackAsync(parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal), key);
    }

    /// <summary>
    /// Every millimetre value in the labels passes through here, so all of them share one precision
    /// argument.
    /// </summary>
    private static string SrkMm(double value) => SpongeRackParameterResolver.R(value, 2);

    /// <summary>
    /// Divides by 1000 to turn cubic millimetres into millilitres: 2500 becomes 2.5 before
    /// formatting with precision 3.
    /// </summary>
    private static string SrkMl(double mm3) => SpongeRackParameterResolver.R(mm3 / 1000, 3);
}
