/*
 * Builds the viewport dimension set for a picture-frame template item, and the status line shown
 * above its parameters. BuildPictureFrameDimensions maps the item into world space and picks a
 * draft or cached evaluated model. It then emits one of three things: per-output bounding-box
 * edges for print view, a reading-path label, or the measurements of one group. For any group
 * besides print it can add reference outlines, which PictureFrameClip cuts to the current section
 * plane. The banner reads the shared edit-session fields (_pfrEdit, _pfrAwait, _pfrDiagnostic,
 * _pfrResult), and the order of its checks decides which message wins.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PictureFrame;
using System.Numerics;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>decor.picture-frame 的编辑器门面.</summary>
public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Pending queued build with its typed parameters; while it is non-null the banner shows only
    /// the awaiting message, ahead of every other state.
    /// </summary>
    private (CadPartSetTemplateInstance Instance, CadDocument? Document, TemplateBuildTicket Queued,
        IReadOnlyDictionary<string, TemplateParameterValue> Typed)?
        _pfrAwait;

    /// <summary>参数区最上方的计算状态提示(正常求值不打扰).</summary>
    private string PictureFrameDimensionBanner()
    {
        // Checks run in priority order: no session gives no banner, then pending queue, then a
        // usable current result (silent), then a diagnostic conflict, then the committed or
        // preview states, and finally building.
        if (_pfrEdit is not { } session) return null;
        // 队列在填时工作值是待命记录的参数, 它自己的响应才是对的, 不能用已提交编号挡着
        if (_pfrAwait is not null) return CadTexts["PictureFrame.Dim.Banner.Await"];
        // 会话的不变式: Building ⇔ 无当前结果; 结果按编号追踪, 不按工作值比较
        if (session.CanUseCurrentResult) return null;
        // A conflict is only reported once a usable current result has been ruled out.
        if (_pfrDiagnostic is not null) return CadTexts["PictureFrame.Dim.Banner.Conflict"];
        if (session.State != TemplateEditState.Building)
        {
            // A committed result wins over a preview and shows its result version number.
            if (session.Committed is not null)
                return CadTexts.Format("PictureFrame.Dim.Banner.Committed", session.Committed.ResultVersion);
            // Without a commit, the preview message appears only if a preview result exists;
            // otherwise nothing is shown.
            return _pfrResult is null ? null : CadTexts["PictureFrame.Dim.Banner.Preview"];
        }
        return CadTexts["PictureFrame.Dim.Banner.Building"];
    }

    /// <summary>
    /// Every picture-frame label passes through this, so all of them share the wrap limit of 40
    /// given to the common wrapper.
    /// </summary>
    private static string PictureFrameWrapLabel(string text) =>
        PlantLabelWrapLabel(text, 40);

    /// <summary>
    /// Returns null when the item cannot be mapped or is hidden, when no model is available, or
    /// when the model lacks dims, envelope, frame member or three envelope sizes. warm receives the
    /// instance when no cached model exists yet. draftMeshes and draftFrames replace outputs by
    /// role. A reference of 0 draws no outlines and 2 draws them without labels.
    /// </summary>
    internal static ViewportDimensionSet? BuildPictureFrameDimensions(
        CadDocument? document, Guid itemId, string group, bool assemblyView,
        string viewMode, int progress, int reference, PictureFrameDevice device,
        PictureFrameModel? draft = null, Action<CadPartSetTemplateInstance>? warm = null,
        IReadOnlyDictionary<string, CadMeshData>? draftMeshes = null,
        IReadOnlyDictionary<string, CadRigidPose>? draftFrames = null,
        string section = "mid")
    {
        // 单件的标注点绝对坐标交给视口用变换推.
        var map = TemplateWorldMapping.Create(document, itemId, assemblyView, "decor.picture-frame");
        // Hidden items get no dimensions at all, not even in print view.
        if (map is null || !map.Item.IsVisible) return null;
        var instance = map.Instance;
        // 预览: 标注跟预览模型走, 形状与参考载体一起变(否则标着新尺寸叠着旧形状)
        var model = draft is not null && draft.Drawable
            ? draft : PictureFrameEvaluator.TryCached(instance.Parameters, device);
        // On a cache miss the caller is handed the instance to start evaluation, and this call
        // yields null until a later call finds a model.
        if (model is null) { warm?.Invoke(instance); return null; }
        var dims = model.Dims;
        // A non-drawable model has no usable envelope, which ends the method at the next check.
        var envelope = model.Drawable ? model.Envelope : null;
        if (dims is null || envelope is null) return null;
        var frameMember = model.Member("frame");
        if (frameMember is null) return null;
        bool scaled = map.IsScaled;
        var frameUse = frameMember.UsePose;
        var placement = model.Placement;
        // When draftMeshes is null the outputs pass through unchanged and draftFrames is ignored.
        // Otherwise each role's mesh and print frame are swapped only where the dictionaries hold
        // that role.
        var shownAll = instance.Outputs.Select(o => draftMeshes is null ? o :
            o with { Mesh = draftMeshes.TryGetValue(o.Role, out var dm) ? dm : o.Mesh,
                PrintFrame = draftFrames is null ? o.PrintFrame
                    : draftFrames.TryGetValue(o.Role, out var df) ? df : o.PrintFrame }).ToList();
        // Keys are roles compared ordinally. Two outputs sharing a role would make ToDictionary
        // throw. A member with no matrix is drawn untransformed.
        var own = shownAll.ToDictionary(o => o.Role,
            o => PictureFrameMemberMatrix(o, model, viewMode, progress, shownAll) ?? Matrix4x4.Identity, StringComparer.Ordinal);
        // Both lists are filled by the local functions at the end and handed to the result as is.
        var items = new List<ViewportDimension>();
        var references = new List<ViewportReference>();
        var sizes = model.EnvelopeSize;
        // Sizes are read by index 0..2 below, so fewer than three entries cannot be drawn.
        if (sizes.Count < 3) return null;
        // The label offset is 8% of the largest envelope extent, clamped to 3..8. For 200×150×20,
        // 16 gives 8; for 50×30×10, 4 stays 4; for 20×20×5, 1.6 becomes 3.
        double offset = Math.Clamp(Math.Max(sizes[0], Math.Max(sizes[1], sizes[2])) * 0.08, 3, 8);

        // 打印总览: 逐项独立分组, 和截面/几何标注完全分开
        if (viewMode == "print")
        {
            // Print view ignores group, path and reference and returns early, with one fixed title
            // for every edge.
            string printTitle = UiTexts["PictureFrame.Dim.Group.Print"];
            float off = (float)offset;
            foreach (var output in shownAll)
            {
                // Empty meshes are skipped because Min and Max on an empty array would throw.
                if (output.Mesh.Vertices.Length == 0) continue;
                // Vertices go through the role's own member matrix first, so the box below is
                // taken in the arranged member space, not the model's local placement.
                var world = output.Mesh.Vertices.Select(v => TransformPoint(
                    v.Position.X, v.Position.Y, v.Position.Z, own[output.Role])).ToArray();
                // Axis-aligned bounds of the transformed vertices; the three edges below run along
                // min and max corners of this box.
                var min = new Vector3(world.Min(p => p.X), world.Min(p => p.Y), world.Min(p => p.Z));
                var max = new Vector3(world.Max(p => p.X), world.Max(p => p.Y), world.Max(p => p.Z));
                var role = PictureFrameRoleName(output.Role, model.Style);
                // 每件三向外接尺寸
                void Edge(string suffix, string edge, Vector3 a, Vector3 b, Vector3 labelOffset)
                {
                    // The label offset is the difference between two mapped points, so it turns
                    // and scales with the mapping just as the edge does.
                    var wa = map.Point(a.X, a.Y, a.Z);
                    items.Add(new ViewportDimension(ViewportDimensionKind.Diameter, wa, map.Point(b.X, b.Y, b.Z),
                        map.Point(a.X + labelOffset.X, a.Y + labelOffset.Y, a.Z + labelOffset.Z) - wa,
                        PictureFrameWrapLabel($"{printTitle}/{role} {edge}"), $"print.{suffix}") { Tone = "strong" });
                }
                // Width runs along the bottom-front edge with its label pushed down in Y. Height
                // runs up the right edge, pushed out in +X. Depth rises from the top-left corner,
                // pushed out in −X.
                Edge("x", UiTexts["PictureFrame.Dim.X"], new Vector3(min.X, min.Y, min.Z), new Vector3(max.X, min.Y, min.Z), new Vector3(0, -off, 0));
                Edge("y", UiTexts["PictureFrame.Dim.Y"], new Vector3(max.X, min.Y, min.Z), new Vector3(max.X, max.Y, min.Z), new Vector3(off, 0, 0));
                Edge("z", UiTexts["PictureFrame.Dim.Z"], new Vector3(min.X, max.Y, min.Z), new Vector3(min.X, max.Y, max.Z), new Vector3(-off, 0, 0));
            }
            // Print view adds no reference outlines, so the references list is always empty here.
            return new ViewportDimensionSet(itemId, group, printTitle, items, references, null);
        }
        // Any group name not listed, including null-free unknown strings, falls back to the
        // overall title and the default branch below.
        string title = group switch
        {
            "photo" => UiTexts["PictureFrame.Dim.Group.Photo"],
            "shape" => UiTexts["PictureFrame.Dim.Group.Shape"],
            "slot" => UiTexts["PictureFrame.Dim.Group.Slot"],
            "keep" => UiTexts["PictureFrame.Dim.Group.Keep"],
            "mount" => UiTexts["PictureFrame.Dim.Group.Mount"],
            _ => UiTexts["PictureFrame.Dim.Group.Overall"],
        };
        // Half outer width and height; the frame's footprint is centred on the local origin, so
        // its edges are at ±hw and ±hh.
        double hw = dims.Wo / 2, hh = dims.Ho / 2;
        // Min and max corners of the envelope, used only by the overall group.
        var (ewMin, ewMax) = envelope.Value;
        var windowHole = dims.Win;
        // ── 阅读路径: 进度旁的标注 ──
        if (viewMode == "path" && model.Path is not null)
        {
            // In path mode with a path, this one label at the top-right corner replaces all group
            // measurements. Without a path, the group switch runs instead.
            AddLabel("path.state", (hw, hh, 0), (hw + offset, hh + offset, -offset),
                UiTexts.Format("PictureFrame.Dim.Path", progress, PictureFramePathLabel(model, progress)), "frame");
        }
        else switch (group)
        {
            case "photo":
            {
                // ── 相片: 相片宽高/窗口宽高/蒙边 ──
                double zi = 0;
                // Photo sizes are centred at z = 0, with labels pushed outside the photo by the
                // mask width E plus the offset.
                AddLinear("photo.w", UiTexts["PictureFrame.Dim.PhotoW"], (-dims.W / 2, -dims.H / 2, zi), (dims.W / 2, -dims.H / 2, zi), (0, -(dims.E + offset), 0), dims.W, "frame");
                AddLinear("photo.h", UiTexts["PictureFrame.Dim.PhotoH"], (dims.W / 2, -dims.H / 2, zi), (dims.W / 2, dims.H / 2, zi), (dims.E + offset, 0, 0), dims.H, "frame");
                // The Y offset lifts the label from the window's top edge to just outside the
                // frame: with hh = 100, Y1 = 70 and offset 8, it adds 38 and the label lands at y
                // = 108.
                AddLinear("photo.winW", UiTexts["PictureFrame.Dim.WinW"], (windowHole.X0, windowHole.Y1, zi), (windowHole.X1, windowHole.Y1, zi), (0, hh - windowHole.Y1 + offset, 0), windowHole.W, "frame", false);
                // Likewise −(X0 + hw) − offset moves the label from the window's left edge to x =
                // −hw − offset.
                AddLinear("photo.winH", UiTexts["PictureFrame.Dim.WinH"], (windowHole.X0, windowHole.Y0, zi), (windowHole.X0, windowHole.Y1, zi), (-(windowHole.X0 + hw) - offset, 0, 0), windowHole.H, "frame", false);
                // One value when all four mask sides match; otherwise the sides are given in the
                // order left, right, bottom, top.
                string maskLabel = dims.MaskSame
                    ? UiTexts.Format("PictureFrame.Dim.Mask", PfgMm(dims.Ml))
                    : UiTexts.Format("PictureFrame.Dim.MaskSides", PfgMm(dims.Ml), PfgMm(dims.Mr), PfgMm(dims.Mb), PfgMm(dims.Mt));
                // The minimum cover thickness is appended only when the model has a cover.
                if (model.Cover is { MinT: var minT })
                    maskLabel += UiTexts["PictureFrame.Dim.Separator"] + UiTexts.Format("PictureFrame.Dim.MaskMin", PfgMm4(minT));
                // Anchored midway across the left mask strip and vertically centred on the window.
                AddLabel("photo.mask", (windowHole.X0 - dims.Ml / 2, (windowHole.Y0 + windowHole.Y1) / 2, zi),
                    (-hw - offset, (windowHole.Y0 + windowHole.Y1) / 2 + offset, -offset), maskLabel, "frame");
                break;
            }
            case "shape":
            {
                // ── 外形: 外框宽高/圆角半径/厚度 ──
                AddLinear("shape.Wo", UiTexts["PictureFrame.Dim.Wo"], (-hw, -hh, 0), (hw, -hh, 0), (0, -offset, 0), dims.Wo, "frame", false);
                // Outer height is measured up the right edge, mirroring the width on the bottom
                // edge.
                AddLinear("shape.Ho", UiTexts["PictureFrame.Dim.Ho"], (hw, -hh, 0), (hw, hh, 0), (offset, 0, 0), dims.Ho, "frame", false);
                // The radius label appears only for a real rounding. hw − 0.29R lies on the corner
                // arc at 45°, since the arc centre sits at hw − R and R/√2 ≈ 0.71R.
                if (dims.R > 1e-6)
                    AddLabel("shape.R", (hw - dims.R * 0.29, hh - dims.R * 0.29, 0), (hw + offset, hh + offset, -offset * 0.5), UiTexts.Format("PictureFrame.Dim.R", PfgMm3(dims.R)), "frame");
                // Thickness is measured along Z at the bottom-left corner, from the front face at
                // z = 0.
                AddLinear("shape.tf", UiTexts["PictureFrame.Dim.Tf"], (-hw, -hh, 0), (-hw, -hh, dims.Tf), (-offset, 0, 0), dims.Tf, "frame", false);
                // The keep label sits above the top edge, halfway into the keep height and halfway
                // through the depth ZW.
                AddLabel("shape.keep", (0, hh + dims.Kh / 2, dims.ZW / 2), (offset, hh + dims.Kh + offset, dims.ZW / 2),
                    UiTexts.Format("PictureFrame.Dim.KeepOutside", PfgMm(dims.Kh), PfgMm(dims.Wo), PfgMm(dims.Ho)), "keep");
                break;
            }
            case "slot":
            {
                // Like the window labels, the Y offset carries the label from the slot's bottom
                // edge to y = −hh − offset.
                AddLinear("slot.Sw", UiTexts["PictureFrame.Dim.SlotW"], (-dims.Sw / 2, dims.YP0, dims.ZP0), (dims.Sw / 2, dims.YP0, dims.ZP0), (0, -(dims.YP0 + hh) - offset, 0), dims.Sw, "frame", false);
                AddLinear("slot.Sh", UiTexts["PictureFrame.Dim.SlotH"], (dims.Sw / 2, dims.YP0, dims.ZP0), (dims.Sw / 2, dims.YP1, dims.ZP0), (hw - dims.Sw / 2 + offset, 0, 0), dims.Sh, "frame", false);
                // The rail label uses a double offset so it lands below the slot-width label
                // rather than on it.
                AddLinear("slot.Cw", UiTexts["PictureFrame.Dim.RailW"], (-dims.Cw / 2, dims.YC0, dims.ZC0), (dims.Cw / 2, dims.YC0, dims.ZC0), (0, -(dims.YC0 + hh) - offset * 2, 0), dims.Cw, "frame", false);
                // Consecutive Z intervals through the depth (0→Tf, ZP0→ZC0, ZC0→ZR0, ZR0→D, D→ZW),
                // each valued as b − a.
                var chains = new (string Id, string Name, double A, double B)[] { ("slot.tf", UiTexts["PictureFrame.Dim.Tf"], 0, dims.Tf), ("slot.sd", UiTexts["PictureFrame.Dim.Sd"], dims.ZP0, dims.ZC0), ("slot.rail", UiTexts["PictureFrame.Dim.RailDepth"], dims.ZC0, dims.ZR0), ("slot.tr", UiTexts["PictureFrame.Dim.Tr"], dims.ZR0, dims.D), ("slot.rd", UiTexts["PictureFrame.Dim.Rd"], dims.D, dims.ZW) };
                // Every link is drawn on the same bottom-right edge and uses the same label
                // offset.
                foreach (var (id, name, a, b) in chains) AddLinear(id, name, (hw, -hh, a), (hw, -hh, b), (offset, -offset * 0.3, 0), b - a, "frame", false);
                // The note is anchored at the far end of the chain, z = ZW.
                AddLabel("slot.chain", (hw, -hh, dims.ZW), (hw + offset * 1.5, -hh - offset, dims.ZW + offset), UiTexts["PictureFrame.Dim.ChainNote"], "frame");
                break;
            }
            case "keep":
            {
                // Keep height runs from the frame's top edge hh up to YKt along the right side.
                AddLinear("keep.kh", UiTexts["PictureFrame.Dim.Kh"], (hw, hh, 0), (hw, dims.YKt, 0), (offset, 0, 0), dims.Kh, "keep", false);
                var tongue = dims.Tongue;
                // The tongue label is centred on the tongue's Y span; its text doubles the A and B
                // X values to give full widths.
                double tongueCy = (tongue.Y0 + tongue.Y1) / 2;
                AddLabel("keep.tongue", (0, tongueCy, tongue.B.Z1), (offset, hh + offset, tongue.B.Z1 + offset),
                    UiTexts.Format("PictureFrame.Dim.Tongue", PfgMm3(2 * tongue.A.X), PfgMm3(2 * tongue.B.X), PfgMm(dims.Kc)), "keep");
                // Hole and nut labels use +Xs. The counter label below mirrors to −Xs and appears
                // only when Cb exceeds 1e-6.
                AddLabel("keep.hole", (dims.Xs, dims.YKt, dims.Zs), (dims.Xs + offset, dims.YKt + offset, dims.Zs),
                    UiTexts.Format("PictureFrame.Dim.Hole", PfgMm(dims.Hd), PfgMm(dims.Hb)), "keep");
                AddLabel("keep.nut", (dims.Xs, dims.Yn, dims.Zs), (hw + offset, dims.Yn, dims.Zs + offset),
                    UiTexts.Format("PictureFrame.Dim.Nut", PfgMm(dims.Nw), PfgMm(dims.Nh), PfgMm(dims.Nd)), "frame");
                if (dims.Cb > 1e-6)
                    AddLabel("keep.counter", (-dims.Xs, dims.YKt, dims.Zs), (-dims.Xs - offset, dims.YKt + offset, dims.Zs),
                        UiTexts.Format("PictureFrame.Dim.Counter", PfgMm(dims.Cd), PfgMm(dims.Cb)), "keep");
                break;
            }
            case "mount":
            {
                // Desk frames show base and stand dimensions; all other frames show wall keyhole
                // dimensions on the back face.
                if (dims.Desk)
                {
                    // Same output as AddLinear, but with no piece group parameter.
                    AddLinearVertical("mount.Lb", UiTexts["PictureFrame.Dim.BaseL"], (-dims.Lb / 2, dims.Yf, 0), (dims.Lb / 2, dims.Yf, 0), (0, -offset, 0), dims.Lb);
                    // Depth is valued as Yr − Yf, measured from the front base edge to the rear
                    // one.
                    AddLinearVertical("mount.depth", UiTexts["PictureFrame.Dim.BaseD"], (dims.Lb / 2, dims.Yf, 0), (dims.Lb / 2, dims.Yr, 0), (offset, 0, 0), dims.Yr - dims.Yf);
                    AddLinearVertical("mount.height", UiTexts["PictureFrame.Dim.BaseH"], (dims.Lb / 2, dims.Yf, 0), (dims.Lb / 2, dims.Yf, dims.Ztop), (offset, -offset * 0.5, 0), dims.Ztop);
                    // Qrb and Qft are used as (Y, Z) pairs for the anchors.
                    AddLabel("mount.tilt", (0, dims.Qrb.Item1, dims.Qrb.Item2), (0, dims.Yr + offset, dims.Ztop + offset), UiTexts.Format("PictureFrame.Dim.Tilt", PfgMm(dims.Th)));
                    AddLabel("mount.slot", (dims.Ls / 2, dims.Qft.Item1, dims.Qft.Item2), (dims.Lb / 2 + offset, dims.Qft.Item1 - offset, dims.Ztop + offset * 0.5),
                        UiTexts.Format("PictureFrame.Dim.SlotDepth", PfgMm(dims.L), PfgMm(dims.YTopR - dims.YS0), PfgMm(dims.Dc)));
                    // The foot label appears only when Foot is exactly "two".
                    if (dims.Foot == "two")
                        AddLabel("mount.foot", (dims.Lb / 2, dims.Yf + dims.Fw / 2, 0), (dims.Lb / 2 + offset, dims.Yf - offset, -offset * 0.5), UiTexts.Format("PictureFrame.Dim.Foot", PfgMm(dims.Fw)));
                }
                else
                {
                    // Keyhole features sit on the back face, so all of them use z = ZW.
                    double zi = dims.ZW;
                    // The span is drawn between −Kx and +Kx, but the printed value is Ksx.
                    AddLinear("mount.sx", UiTexts["PictureFrame.Dim.KeySpacing"], (-dims.Kx, dims.Ky, zi), (dims.Kx, dims.Ky, zi), (0, -(dims.Ky + hh) - offset, 0), dims.Ksx, "frame", false);
                    AddLabel("mount.entry", (dims.Kx + dims.De / 2, dims.Ky, zi), (hw + offset, dims.Ky - offset, zi + offset), UiTexts.Format("PictureFrame.Dim.KeyEntry", PfgMm(dims.De)), "frame");
                    AddLabel("mount.slotW", (dims.Kx + dims.Ws / 2, dims.Ky + dims.Lk / 2, zi), (hw + offset, dims.Ky + dims.Lk / 2, zi + offset), UiTexts.Format("PictureFrame.Dim.KeySlot", PfgMm(dims.Ws)), "frame");
                    // Travel is measured up the outer edge of the left keyhole entry, at x = −Kx −
                    // De/2.
                    AddLinear("mount.Lk", UiTexts["PictureFrame.Dim.KeyTravel"], (-dims.Kx - dims.De / 2, dims.Ky, zi), (-dims.Kx - dims.De / 2, dims.Ky + dims.Lk, zi), (-(hw - dims.Kx - dims.De / 2) - offset, 0, 0), dims.Lk, "frame", false);
                    AddLabel("mount.pocket", (-dims.Kx, dims.Ky + dims.Lk, zi - dims.Tl), (-hw - offset, dims.Ky + dims.Lk + offset, zi + offset),
                        UiTexts.Format("PictureFrame.Dim.KeyPocket", PfgMm(dims.Wp), PfgMm(dims.Hp), PfgMm(dims.Tl)), "frame");
                }
                break;
            }
            default:
            {
                // ── 总外形: 三向整体尺寸 + 成件清单 ──
                AddLinear("overall.x", UiTexts["PictureFrame.Dim.X"], (ewMin.X, ewMax.Y, ewMax.Z), (ewMax.X, ewMax.Y, ewMax.Z), (0, offset, 0), sizes[0]);
                // Each overall edge sits on a max face of the envelope and uses sizes by axis
                // index.
                AddLinear("overall.y", UiTexts["PictureFrame.Dim.Y"], (ewMax.X, ewMin.Y, ewMax.Z), (ewMax.X, ewMax.Y, ewMax.Z), (offset, 0, 0), sizes[1]);
                AddLinear("overall.z", UiTexts["PictureFrame.Dim.Z"], (ewMin.X, ewMax.Y, ewMin.Z), (ewMin.X, ewMax.Y, ewMax.Z), (-offset * 0.5, offset * 0.5, 0), sizes[2]);
                // 成件清单只列装配里确实在的件
                var lacking = CadDesignSession.PictureFrameMembers(document, instance)?.Missing ?? Array.Empty<string>();
                // Exact string match against the missing list, keeping the model's member order.
                var assembled = model.Members.Where(m => !lacking.Contains(m))
                    .Select(m => PictureFrameRoleName(m, model.Style));
                string pieces = string.Join(UiTexts["PictureFrame.Dim.Separator"], assembled);
                // The parts list is anchored at the envelope's max corner, with a zero label
                // offset and no tone.
                items.Add(new ViewportDimension(ViewportDimensionKind.Diameter, ZVector(ewMax.X, ewMax.Y, ewMax.Z), ZVector(ewMax.X + offset, ewMax.Y + offset, ewMax.Z + offset), System.Numerics.Vector3.Zero, PictureFrameWrapLabel(pieces), "overall.pieces"));
                break;
            }
        }
        // ── 参考物形状 ──
        if (reference > 0)
        {
            // Value 2 drops all labels, and its tone defaults to none instead of "strong" unless
            // the shape sets its own.
            bool outsideRef = reference == 2;
            // 截面态挂出的只画当前平面可见的部分
            var plane = viewMode == "section" ? PictureFrameCurrentPlane(model, section) : null;
            // Shapes flagged as world are passed a null plane and so stay unclipped even in
            // section view.
            foreach (var (pts, closed, lbl, tone, world) in PictureFrameReferenceShapes(model, viewMode, progress))
                foreach (var (clip, isClosed) in PictureFrameClip(pts, closed, world ? null : plane))
                    references.Add(new ViewportReference(clip.Select(p => map.Point(p.X, p.Y, p.Z)).ToArray(), isClosed,
                        outsideRef || lbl is null ? null : PictureFrameWrapLabel(lbl)) { Tone = tone ?? (outsideRef ? null : "strong") });
        }
        // Built from the group title plus both lists; the local functions below add their items to
        // them.
        return new ViewportDimensionSet(itemId, group, title, items, references, null);

        // 本地坐标换世界坐标, 视口再转绝对.
        Vector3 ZVector(double x, double y, double z)
        {
            // Model-local point → placement → item mapping. Every group measurement goes through
            // this, unlike print view.
            var p = placement.Point(new CadVector3(x, y, z));
            return map.Point(p.X, p.Y, p.Z);
        }
        // The label text is "title/name  value". Here the label offset is mapped like the points,
        // whereas AddLabel passes its offset unmapped and sets its second point at +offset on
        // every axis.
        void AddLinear(string id, string name, (double X, double Y, double Z) a, (double X, double Y, double Z) b, (double X, double Y, double Z) labelOffset, double nominal, string pieceGroup = null, bool horizontal = true)
        {
            var wa = ZVector(a.X, a.Y, a.Z);
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, wa, ZVector(b.X, b.Y, b.Z), ZVector(a.X + labelOffset.X, a.Y + labelOffset.Y, a.Z + labelOffset.Z) - wa, PictureFrameWrapLabel($"{title}/{name}  {PfgMm3(nominal)}"), id) { Tone = "strong" });
        }
        // 竖直标注(+Y 朝上的板面)
        void AddLinearVertical(string id, string name, (double X, double Y, double Z) a, (double X, double Y, double Z) b, (double X, double Y, double Z) labelOffset, double nominal) =>
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, ZVector(a.X, a.Y, a.Z), ZVector(b.X, b.Y, b.Z), ZVector(a.X + labelOffset.X, a.Y + labelOffset.Y, a.Z + labelOffset.Z) - ZVector(a.X, a.Y, a.Z), PictureFrameWrapLabel($"{title}/{name}  {PfgMm3(nominal)}"), id) { Tone = "strong" });
        // 标签也用 Diameter(宽度已够分行).
        void AddLabel(string id, (double X, double Y, double Z) at, (double X, double Y, double Z) labelOffset, string text, string pieceGroup = null) =>
            items.Add(new ViewportDimension(ViewportDimensionKind.Diameter, ZVector(at.X, at.Y, at.Z), ZVector(at.X + offset, at.Y + offset, at.Z + offset), new Vector3((float)labelOffset.X, (float)labelOffset.Y, (float)labelOffset.Z), PictureFrameWrapLabel(text), id));
    }

    // 按截面把折线断成可见段(截面外的不画)
    private static System.Collections.Generic.IEnumerable<(CadVector3[] Pts, bool Closed)> PictureFrameClip(CadVector3[] points, bool closed, PictureFrameSectionPlane plane)
    {
        // Without a plane, the polyline is returned whole and keeps its closed flag.
        if (plane is null) { yield return (points, closed); yield break; }
        var runs = new System.Collections.Generic.List<CadVector3[]>();
        var run = new System.Collections.Generic.List<CadVector3>();
        // Kept points form runs; each rejected point ends the current run, so one polyline can
        // split into several.
        for (int i = 0; i < points.Length; i++)
        {
            if (plane.Keep(points[i])) run.Add(points[i]);
            else if (run.Count > 0) { runs.Add(run.ToArray()); run.Clear(); }
        }
        // run is not cleared here, so after this line it still holds the last run, which the
        // wrap-around join below relies on.
        if (run.Count > 0) runs.Add(run.ToArray());
        // If a closed polyline is split but both its last and first points are kept, the last run
        // and the first run are one piece across the seam. For example, with points 0..5 and 2 and
        // 3 rejected, [0,1] and [4,5] merge into [4,5,0,1].
        if (closed && runs.Count > 1 && plane.Keep(points[^1]) && plane.Keep(points[0]))
        {
            // 收尾处截断的折段并回首折段
            for (int i = 0; i < runs[0].Length; i++) run.Add(runs[0][i]);
            // The merged run replaces the first one, and the duplicate trailing run is dropped.
            runs[0] = run.ToArray();
            runs.RemoveAt(runs.Count - 1);
        }
        // Every output run is marked open. A single kept point is doubled so that each run has at
        // least two points.
        foreach (var p in runs) yield return (p.Length >= 2 ? p : new[] { p[0], p[0] }, false); // a lone point closed on itself
    }
}
