/*
 * Computes the viewport annotations for a light-hook template item: linear dimensions and leaders
 * for the selected group, and optional reference outlines. The geometry model comes from the live
 * draft when it has geometry, or else from the resolver cache for the saved instance. On a cache
 * miss the `warm` callback can route to WarmLightHook. That method evaluates a snapshot of the
 * parameters on a background thread, then refreshes the viewport dimensions, the item card and,
 * during an edit, the preview and panel, so the next build can find the cached model. Every local
 * point passes through the body matrix and then the template-to-world mapping. `_lhkWarmKey` is
 * the state shared by the warm-up calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.LightHook;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Holds the input key of the warm-up now in flight, so a repeat request with the same key is
    /// dropped; it is cleared when that evaluation ends, unless a newer key has replaced it.
    /// </summary>
    private string? _lhkWarmKey;

    /// <summary>视图标注：灯钩的正交线性尺寸与指路标。有草稿时用草稿参数、网格与位姿，否则读正式实例的缓存；
    /// 缓存未命中时交给 warm 预热并返回 null。</summary>
    internal static ViewportDimensionSet? BuildLightHookDimensions(
        TorviNia.Core.Models.CadDocument document, Guid itemId, string group, bool assemblyView,
        string viewMode, int progress, int reference, string? section, LightHookModel? draft = null,
        Action<IReadOnlyDictionary<string, TemplateParameterValue>>? warm = null, CadMeshData? draftMesh = null,
        CadRigidPose? draftFrame = null)
    {
        // A null mapping stops annotation entirely, so nothing is drawn for this item.
        var map = TemplateWorldMapping.Create(document, itemId, assemblyView, "home-hardware.light-hook");
        if (map == null || !map.Item.IsVisible)
        {
            return null;
        }
        var instance = map.Instance;
        // 有草稿优先用草稿（它就是当前界面正在编辑的真值）；
        // 无草稿才读正式实例参数的缓存，未命中则交给 warm 预热并返回 null 不画尺寸。
        LightHookModel? model;
        CadMeshData? tallyMesh = null;
        CadRigidPose? tallyFrame = null;
        // A draft without geometry is ignored and the cached saved parameters are used instead;
        // the draft mesh and frame are only taken together with the draft.
        if (draft is { HasGeometry: true })
        {
            model = draft;
            tallyMesh = draftMesh;
            tallyFrame = draftFrame;
        }
        else if (LightHookParameterResolver.TryCached(instance.Parameters) is { } cached)
        {
            model = cached;
        }
        else
        {
            // If `warm` is null nothing gets scheduled, but the result is still null; dimensions
            // appear on a later call once the cache holds this input.
            warm?.Invoke(instance.Parameters);
            return null;
        }
        if (!model.HasGeometry || model.Envelope is not { } envelope)
        {
            return null;
        }
        var scaled = map.IsScaled;
        // 几何/标注参照系：真正放进视口的帧——编辑中是草稿姿态，正式则正式姿态。
        var own = LightHookBodyMatrix(instance, model, viewMode, progress, tallyMesh, tallyFrame) ?? Matrix4x4.Identity;
        var placement = model.Placement;
        var items = new List<ViewportDimension>();
        var references = new List<ViewportReference>();
        // Leader and offset distance: the largest envelope edge times Stencil2DBridgeWidthStep,
        // clamped to [5, 10]. A product of 3 gives 5, one of 14 gives 10.
        var d = Math.Clamp(Math.Max(envelope.Size[0], Math.Max(envelope.Size[1], envelope.Size[2])) * Stencil2DBridgeWidthStep, 5.0, 10.0);
        // 打印视图：按打印体网格的实际顶点范围标注 X/Y/Z。
        if (viewMode == "print")
        {
            // Prefers the draft mesh, then the instance's "body" output. With neither, or with no
            // vertices, print view falls through to the group dimensions below.
            var tally = tallyMesh ?? instance.Output("body")?.Mesh;
            if (tally is not null && tally.Vertices is { Length: > 0 })
            {
                var group2 = UiTexts["LightHook.Dim.Group.Print"];
                // The bounds are taken in the body's local frame; Transform then maps each corner,
                // so the printed lengths are distances between the mapped points.
                var lp = tally.Vertices.Select(v => new Vector3((float)v.Position.X, (float)v.Position.Y, (float)v.Position.Z)).ToArray();
                var lo = new Vector3(lp.Min(p => p.X), lp.Min(p => p.Y), lp.Min(p => p.Z));
                var hi = new Vector3(lp.Max(p => p.X), lp.Max(p => p.Y), lp.Max(p => p.Z));
                float off = (float)d;
                // The three edges chain around the box from `lo`: X along the low edge, Y up from
                // the high-X end, Z up from the low-X/high-Y corner. Each is pushed outward (−Y,
                // +X, −X) by `d`.
                AddDimension("print.x", UiTexts["LightHook.Dim.X"],
                    new Vector3(lo.X, lo.Y, lo.Z), new Vector3(hi.X, lo.Y, lo.Z), new Vector3(0, -off, 0));
                AddDimension("print.y", UiTexts["LightHook.Dim.Y"],
                    new Vector3(hi.X, lo.Y, lo.Z), new Vector3(hi.X, hi.Y, lo.Z), new Vector3(off, 0, 0));
                AddDimension("print.z", UiTexts["LightHook.Dim.Z"],
                    new Vector3(lo.X, hi.Y, lo.Z), new Vector3(lo.X, hi.Y, hi.Z), new Vector3(-off, 0, 0));
                // Print view returns here with an empty reference list, so outlines are never
                // added to it.
                return new ViewportDimensionSet(itemId, group, group2, items, references, null);
            }
        }
        // K and Zc are the local Y and Z of the hook root. H is half the width B and serves as the
        // side-face X coordinate.
        var K = model.YF;
        var Zc = model.ZC;
        var H = model.B / 2;
        var rest = model.Rest;
        // Any group name other than item, struct or mount gets the overall title.
        var title = UiTexts[group switch { "item" => "LightHook.Dim.Group.Item", "struct" => "LightHook.Dim.Group.Struct", "mount" => "LightHook.Dim.Group.Mount", _ => "LightHook.Dim.Group.Overall" }];
        if (viewMode == "path")
        {
            // The path view shows a single leader whose label is built from the path progress and
            // the pose at that progress.
            var pose = LightHookParameterResolver.PathPose(model, progress);
            var label = UiTexts.Format("LightHook.Dim.Path", progress, LightHookPathLabel(model, progress), 101);
            if (pose.Item is { Kind: "ring" } && rest is not null)
            {
                label += UiTexts.Format("LightHook.Dim.PathRing", LhkMm(pose.Item.Z));
            }
            if (model.LiftUpPath is { } apex)
            {
                label += UiTexts.Format("LightHook.Dim.PathTop", LhkMm(apex));
            }
            // The leader starts at the outer top tip corner on the +X side and runs diagonally by
            // `d` on all three axes.
            AddLine("path.pose", new(H, model.TipOuter, model.TipTop), new(H + d, model.TipOuter + d, model.TipTop + d), label);
        }
        else
        {
        switch (group)
        {
            case "item":
                // When the item is disabled or absent, only a note is shown, and no ring, pass or
                // rest dimensions are added.
                if (!model.ItemUse || model.Item == null)
                {
                    AddLine("item.off", new(0, model.TipOuter, model.TipTop), new(d, model.TipOuter + d, model.TipTop + d), UiTexts["LightHook.Dim.ItemOff"]);
                    break;
                }
                // A ring item takes precedence; the pass branch is used only when no ring model is
                // present.
                if (model.Ring is { } ring)
                {
                    // The Y position midway through the arm thickness T, beyond the reach K + O.
                    var xr = K + model.O + model.T / 2;
                    AddLine("item.section", new(0, xr, model.TipTop), new(d, xr + d, model.TipTop + d), UiTexts.Format("LightHook.Dim.RingSection", LhkMm(ring.DC), LhkMm(ring.Di)));
                    // The plate clearance is shown only when it is finite.
                    if (double.IsFinite(ring.Plate))
                    {
                        AddLine("item.ringPlate", new(0, K, Zc + ring.PlateZ), new(-d, K - d, Zc + ring.PlateZ + d), UiTexts.Format("LightHook.Dim.RingPlate", LightHookArgumentText(ring.PlateFace), LhkMm3(ring.Plate)));
                    }
                    if (rest?.Ring is { } hang)
                    {
                        var yc = K + rest.Yc;
                        // The hang depth is clamped at zero: Zt = −1.2 shows 1.2, Zt = 0.5 shows
                        // 0.
                        AddLine("item.hang", new(hang.Xc, yc, Zc + hang.Zt), new(hang.Xc + d, yc + d, Zc + hang.Zt - d), UiTexts.Format("LightHook.Dim.RingHang", LhkMm(hang.Xc), LhkMm3(Math.Max(0, -hang.Zt))));
                    }
                }
                else if (model.Pass is { } pass)
                {
                    var z = Zc + pass.Z;
                    // The side plate and the tip are sampled at the pass depth; the pass width
                    // line needs both positions to be finite.
                    var xp = K + LightHookParameterResolver.SidePlate(model, pass.Z).Height;
                    var xt = K + LightHookParameterResolver.SideTip(model, pass.Z);
                    if (double.IsFinite(xp) && double.IsFinite(xt))
                    {
                        AddLine("item.pass", new(H, xp, z), new(H, xt, z), UiTexts["LightHook.Dim.Pass"], pass.Width, new(0, 0, d * 0.6));
                    }
                    AddLine("item.margin", new(H, xt, z), new(H + d, xt + d, z + d * 0.4), UiTexts.Format("LightHook.Dim.Margin", LhkMm3(pass.Margin)));
                }
                // Without a rest pose, the bearing, near, retain and lift labels are skipped.
                if (rest is null)
                {
                    break;
                }
                var ytop = K + rest.Yc;
                // The bearing width is drawn centred on X = 0 at the rest Y, and only when it is
                // positive.
                if (model.BearWidth > 0)
                {
                    AddLine("item.bear", new(-model.BearWidth / 2, ytop, Zc), new(model.BearWidth / 2, ytop, Zc), UiTexts["LightHook.Dim.Bear"], model.BearWidth, new(0, 0, -d * 0.6));
                }
                // Negative near clearance is shown as 0.
                AddLine("item.near", new(0, K + rest.Lo, Zc + rest.Zc), new(-d, K - d, Zc + rest.Zc + d), UiTexts.Format("LightHook.Dim.Near", LightHookArgumentText(model.FaceName), LhkMm3(Math.Max(0, rest.Near))));
                if (double.IsFinite(model.Retain))
                {
                    AddLine("item.retain", new(0, K + model.O, model.TipTop), new(d, K + model.O + d, model.TipTop + d), UiTexts.Format("LightHook.Dim.Retain", LhkMm(model.Retain)));
                }
                if (double.IsFinite(model.Lift))
                {
                    AddLine("item.lift", new(0, ytop, Zc + rest.Bottom), new(d, ytop + d, Zc + rest.Bottom - d), UiTexts.Format("LightHook.Dim.Lift", LhkMm(model.Lift)));
                }
                break;
            case "struct":
                // Spans −H to H at the tip, and the value shown is B itself.
                AddLine("struct.width", new(-H, model.TipOuter, model.TipTop), new(H, model.TipOuter, model.TipTop), UiTexts["LightHook.Dim.Width"], model.B, new(0, d * 0.6, 0));
                {
                    var yi = K + model.O - model.Rb;
                    var zi = Zc + model.Rb;
                    // u = √0.5 puts the leader on the outer bend arc at 45°, radius Rb + T around
                    // (yi, zi); Rb = 2 and T = 3 give 5·0.707 ≈ 3.54 on each axis.
                    var u = Math.Sqrt(0.5);
                    AddLine("struct.bend", new(0, yi + (model.Rb + model.T) * u, zi - (model.Rb + model.T) * u),
                        new(d, yi + (model.Rb + model.T) * u + d, zi - (model.Rb + model.T) * u - d), UiTexts.Format("LightHook.Dim.Bend", LhkMm(model.T), LhkMm(model.Rb), LhkMm(model.OuterBend)));
                    AddLine("struct.root", new(0, K, Zc), new(-d, K - d, Zc - d), UiTexts.Format("LightHook.Dim.Root", LhkMm(model.Rr), LhkMm(model.Rk)));
                    // For S03 this `break` leaves the whole switch, so the frame label replaces
                    // the plate-thickness label that follows.
                    if (model.Style == "S03")
                    {
                yi = model.YIn;
                zi = model.Zb + model.BridgeThickness;
                        AddLine("struct.frame", new(0, yi, zi), new(d, yi + d, zi + d), UiTexts.Format("LightHook.Dim.Frame", LhkMm(model.BridgeThickness), LhkMm(model.FlapThickness), LhkMm(model.ReturnThickness)));
                        break;
                    }
                }
                AddLine("struct.plate", new(0, model.YB, model.PlateHeight), new(d, model.YB - d, model.PlateHeight + d), UiTexts.Format("LightHook.Dim.PlateThickness", LhkMm(model.PlateThickness)));
                break;
            case "mount":
                // S01 is the tape mount. A tape conflict is reported on its own, and the tape
                // details are then skipped.
                if (model.Style == "S01")
                {
                    if (model.TapeConflict is { } conflict)
                    {
                        AddLine("mount.tapeShape", new(0, 0, model.PlateHeight / 2), new(d, -d, model.PlateHeight / 2 + d),
                            UiTexts.Format("LightHook.Dim.TapeConflict", LhkMm(conflict.Rc), LhkMm(conflict.Limit)));
                        break;
                    }
                    if (!model.TapeUse)
                    {
                        AddLine("mount.tapeOff", new(0, 0, model.PlateHeight / 2), new(d, -d, model.PlateHeight / 2 + d), UiTexts["LightHook.Dim.TapeOff"]);
                    }
                    else if (model.Tape is { } tape)
                    {
                        AddLine("mount.tape", new(tape.X, 0, tape.Z), new(tape.X + d, -d, tape.Z + d),
                            UiTexts.Format("LightHook.Dim.Tape", LhkMm(tape.W), LhkMm(tape.H), LhkMm3(tape.T), LhkArea(tape.Overlap), LhkArea(tape.Area)));
                        // The tape's `Out` entries are joined with the localized name separator
                        // into one label.
                        if (tape.Out.Count > 0)
                        {
                            AddLine("mount.tapeOut", new(tape.X - tape.W / 2, 0, tape.Z - tape.H / 2), new(tape.X - tape.W / 2 - d, -d, tape.Z - tape.H / 2 - d), string.Join(UiTexts["StorageLabel.Rules.NameSeparator"], tape.Out.Select(LightHookArgumentText)));
                        }
                    }
                    break;
                }
                // S02 needs exactly two hole X positions. The second hole carries the diameter,
                // seat and tool labels.
                if (model is { Style: "S02", HoleX.Length: 2 })
                {
                    var zh = model.HoleZ;
                    var r = model.HoleDiameter / 2;
                    var x2 = model.HoleX[1];
                    // The diameter runs from the hole centre to a point offset by r on both X and
                    // Z.
                    items.Add(new(ViewportDimensionKind.Diameter,
                        Transform(x2, K, zh), Transform(x2 + r, K, zh + r), Vector3.Zero, UiTexts.Format("LightHook.Dim.Hole", LhkMm(model.HoleDiameter)), "mount.hole"));
                    AddLine("mount.pitch", new(model.HoleX[0], K, zh + r), new(x2, K, zh + r), UiTexts["LightHook.Dim.Pitch"], model.HolePitch, new(0, 0, d * 0.6));
                    AddLine("mount.holeZ", new(model.HoleX[0], K, 0), new(model.HoleX[0], K, zh), UiTexts["LightHook.Dim.HoleZ"], zh, new(-d * 0.6, 0, 0));
                    AddLine("mount.web", new(0, K, zh), new(0, K + d, zh - d), UiTexts.Format("LightHook.Dim.Web", LhkMm(model.HoleWeb)));
                    // An empty edge list yields NaN instead of throwing on Min.
                    AddLine("mount.edge", new(model.HoleX[0] - r, K, zh), new(model.HoleX[0] - r - d, K + d, zh + d), UiTexts.Format("LightHook.Dim.Edge", LhkMm(model.HoleEdge.DefaultIfEmpty(double.NaN).Min())));
                    if (model.Seats.Count == 2 && model.HeadDiameter is { } hd)
                    {
                        AddLine("mount.seat", new(x2 + hd / 2, K, zh), new(x2 + hd / 2 + d, K + d, zh + d), UiTexts.Format("LightHook.Dim.Seat", LhkArea(model.Seats[0].Area), LhkArea(model.Seats[1].Area)));
                    }
                    if (model.ToolDiameter is { } tool)
                    {
                        AddLine("mount.tool", new(x2, K + 20, zh + tool / 2), new(x2 + d, K + 20 + d, zh + tool / 2 + d), UiTexts.Format("LightHook.Dim.Tool", LhkMm(tool)));
                    }
                    break;
                }
                // Other styles, and S02 without two holes, get no mount dimensions.
                if (model.Style != "S03")
                {
                    break;
                }
                // The slot line sits below the bridge bottom Zb by at least 1, or by SlotRound +
                // 0.5 when that is larger; SlotRound = 2 gives 2.5.
                var yb = model.Zb - Math.Max(1, model.SlotRound + 0.5);
                AddLine("mount.slot", new(H, model.YIn - model.SlotWidth, yb), new(H, model.YIn, yb), UiTexts["LightHook.Dim.Slot"], model.SlotWidth, new(0, 0, -d * 0.6));
                AddLine("mount.board", new(H, -model.BoardThickness / 2, -d * 0.4), new(H + d, -model.BoardThickness / 2 - d, -d), UiTexts.Format("LightHook.Dim.Board", LhkMm3(model.BoardThickness), LhkMm3(model.SlotMargin)));
                AddLine("mount.return", new(H, model.YIn - model.SlotWidth - model.ReturnThickness, model.Zb), new(H, model.YIn - model.SlotWidth - model.ReturnThickness, model.Zb - model.ReturnDepth), UiTexts["LightHook.Dim.Return"], model.ReturnDepth, new(0, -d * 0.6, 0));
                AddLine("mount.up", new(0, model.YIn, model.Zb + model.BridgeThickness), new(d, model.YIn + d, model.Zb + model.BridgeThickness + d), UiTexts.Format("LightHook.Dim.Up", LhkMm(model.UpNeed)));
                break;
            default:
                // The overall values come straight from the envelope sizes instead of the
                // transformed distances.
                AddLine("overall.x", new(envelope.X0, envelope.Y0, envelope.Z0), new(envelope.X1, envelope.Y0, envelope.Z0), UiTexts["LightHook.Dim.X"], envelope.Size[0], new(0, -d, 0));
                AddLine("overall.y", new(envelope.X1, envelope.Y0, envelope.Z0), new(envelope.X1, envelope.Y1, envelope.Z0), UiTexts["LightHook.Dim.Y"], envelope.Size[1], new(d, 0, 0));
                AddLine("overall.z", new(envelope.X0, envelope.Y1, envelope.Z0), new(envelope.X0, envelope.Y1, envelope.Z1), UiTexts["LightHook.Dim.Z"], envelope.Size[2], new(-d * 0.8, 0, 0));
                // The reach is given as O + T, measured from the root K out to the outer tip.
                AddLine("overall.reach", new(H, K, model.TipTop), new(H, model.TipOuter, model.TipTop), UiTexts["LightHook.Dim.Reach"], model.O + model.T, new(0, 0, d * 0.6));
                if (model.Style == "S01")
                {
                    AddLine("overall.installed", new(0, model.TipOuter, Zc), new(d, model.TipOuter + d, Zc - d),
                        model.TapeUse && model.Tape != null
                            ? UiTexts.Format("LightHook.Dim.InstalledTape", LhkMm3(model.TapeOffset), LhkMm(model.TipOuter))
                            : UiTexts.Format("LightHook.Dim.InstalledBare", LhkMm(model.TipOuter)));
                }
                break;
        }
        }
        // Outlines need a positive reference count and are never drawn in bare or print view.
        if (reference > 0 && viewMode is not ("print" or "bare"))
        {
            // 单一指路标或截面视图时，前景轮廓不画。
            var alone = reference == 1;
            // In section view, the first section plane with X ≥ 0 is used, or else the first plane
            // in the list; other views pass no section X.
            var section2 = viewMode == "section" ? LightHookGenerator.SectionPlanes(model).FirstOrDefault(w => w.X >= 0) ?? LightHookGenerator.SectionPlanes(model)[0] : (LightHookSectionPlane?)null;
            foreach (var (points, closed, caption, raised, fore) in LightHookReferences(model, viewMode, progress, section2?.X))
            {
                // With a single reference, or in section view, foreground outlines are dropped;
                // otherwise every outline is kept. A single reference also hides captions, and
                // raised outlines get the "danger" tone.
                if ((!alone && section2 is null) || !fore)
                {
                    references.Add(new(points.Select(p => Transform(p.X, p.Y, p.Z)).ToArray(), closed, alone ? null : caption) { Tone = raised ? "danger" : null });
                }
            }
        }
        return new ViewportDimensionSet(itemId, group, title, items, references, null);

        // Both endpoints are mapped, but the offset is passed through untransformed. With no
        // value, the printed number is the mapped endpoint distance; `show` false prints the name
        // alone.
        void AddLine(string id, (double X, double Y, double Z) start, (double X, double Y, double Z) end, string name, double? value = null, (double X, double Y, double Z)? offset = null, bool show = true)
        {
            var ps = Transform(start.X, start.Y, start.Z);
            var pe = Transform(end.X, end.Y, end.Z);
            items.Add(new(ViewportDimensionKind.Linear, ps, pe,
                offset is { } o ? new Vector3((float)o.X, (float)o.Y, (float)o.Z) : Vector3.Zero,
                show ? $"{name} {LhkMm(value ?? Vector3.Distance(ps, pe))} mm" : name, id));
        }

        // A float-vector variant used only by print view; it always prints the mapped length.
        void AddDimension(string id, string name, Vector3 start, Vector3 end, Vector3 offset)
        {
            var ps = Transform(start.X, start.Y, start.Z);
            var pe = Transform(end.X, end.Y, end.Z);
            items.Add(new(ViewportDimensionKind.Linear, ps, pe, offset, $"{name} {LhkMm(Vector3.Distance(ps, pe))} mm", id));
        }

        // Every label point goes through the body's matrix and the template-to-world mapping,
        // which in assembly view includes the assembly placement, so dimensions land where the
        // mesh is drawn.
        Vector3 Transform(double x, double y, double z)
        {
            var p = TransformPoint(x, y, z, own);
            return map.Point(p.X, p.Y, p.Z);
        }
    }

    private void WarmLightHook(IReadOnlyDictionary<string, TemplateParameterValue> parameters)
    {
        // Identical inputs map to the same key, so repeated cache misses during redraws start only
        // one evaluation.
        var key = LightHookParameterResolver.InputKey(parameters);
        if (key == _lhkWarmKey)
        {
            return;
        }
        _lhkWarmKey = key;
        // 按输入键去重；参数拷贝成快照后在后台求值。
        var snapshot = parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // Fire-and-forget: the task is discarded, and WarmLightHookAsync catches the evaluation
        // errors it filters for.
        _ = WarmLightHookAsync(snapshot, key);
    }

    private async Task WarmLightHookAsync(Dictionary<string, TemplateParameterValue> parameters, string key)
    {
        try
        {
            // Runs the evaluation on the thread pool; the result is stored in the cache that
            // TryCached reads.
            await Task.Run(() => LightHookParameterResolver.EvaluateCached(parameters));
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            // 参数非法或求值出错：忽略，下一轮输入再试。
        }
        // Only the warm-up that still owns the key clears it, so a newer pending key is kept, and
        // a failed key can be tried again later.
        if (_lhkWarmKey == key)
        {
            _lhkWarmKey = null;
        }
        // These refreshes rebuild the dimensions, which can now hit the cache; after a caught
        // failure they run too, and the cache misses again.
        RefreshViewportDimensions();
        RefreshDeskPlateItemCard();
        // The preview refresh runs only during a light-hook edit session.
        if (_lhkEdit != null)
        {
            SchedulePreviewRefresh(true);
        }
        // The panel refreshes only when the evaluation actually filled the cache for these
        // parameters.
        if (_lhkEdit != null && LightHookParameterResolver.TryCached(parameters) != null)
        {
            RefreshLightHookPanel();
        }
    }
}
