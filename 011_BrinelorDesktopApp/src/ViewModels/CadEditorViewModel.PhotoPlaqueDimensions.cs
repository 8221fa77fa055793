/*
 * Turns a photo plaque template instance into viewport dimension annotations and its identity
 * state into interface text, for the CAD editor view model. BuildPhotoPlaqueDimensions resolves
 * the item's world mapping and takes a drawable draft or a cached evaluation. On a cache miss it
 * hands the instance to the warm callback and draws nothing. Print-like views measure each output
 * mesh's bounds. Other views dimension one group, then may add a path-state note and reference
 * loops from PhotoPlaqueReferenceShapes. The banner reads the shared edit fields (_plqEdit,
 * _plqAwait, _plqDiagnostic, _plqResult), and the identity helpers chain state, reason and rule
 * texts into one selector string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.PhotoPlaque;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>桌面端 CAD 设计面板视图模型。</summary>
/// <remarks>负责 CAD 设计会话操作的界面绑定、历史指令分发、属性表单同步与状态提示。</remarks>
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Instance id and token of the migration currently running, or null when none is;
    /// PhotoPlaqueMigrationInFlight matches on both parts.
    /// </summary>
    private (Guid, string)? _plqMigrationInFlight;

    /// <summary>照片挂牌模板的尺寸批注横幅（等待、冲突、预览、已提交、构建中）。</summary>
    private string? PhotoPlaqueDimensionBanner()
    {
        // The checks run in priority order. No edit session means no banner. A pending await wins
        // over everything else. A usable current result hides the banner even when a diagnostic
        // exists.
        TemplateEditSession<CadPartSetTemplateInstance>? edit = _plqEdit;
        if (edit is null)
            return null;
        if (_plqAwait is not null)
            return CadTexts["PhotoPlaque.Dim.Banner.Await"];
        if (edit.CanUseCurrentResult)
            return null;
        // A diagnostic shows the conflict banner whatever the edit state, because it is checked
        // before Building.
        if (_plqDiagnostic is not null)
            return CadTexts["PhotoPlaque.Dim.Banner.Conflict"];
        if (edit.State is not TemplateEditState.Building)
        {
            CadPartSetTemplateInstance committed = edit.Committed;
            // With nothing committed and no preview result there is nothing to describe, so the
            // banner stays hidden.
            if (committed is null && _plqResult is null)
                return null;
            return committed is null
                ? CadTexts["PhotoPlaque.Dim.Banner.Preview"]
                : CadTexts.Format("PhotoPlaque.Dim.Banner.Committed", committed.ResultVersion);
        }
        return CadTexts["PhotoPlaque.Dim.Banner.Building"];
    }

    /// <summary>照片挂牌批注标签按 40 字符换行。</summary>
    private static string PhotoPlaqueWrapLabel(string text) => PlantLabelWrapLabel(text, 40);

    /// <summary>照片挂牌尺寸批注集：打印类视图按各输出网格包络标注，其余视图按分组（面板/图案/贴图/挂件/支撑/整体）标注，可附路径状态与参考几何。</summary>
    internal static ViewportDimensionSet? BuildPhotoPlaqueDimensions(CadDocument document, Guid itemId, string group,
        bool assemblyView, string viewMode, int progress, int reference, PhotoPlaqueDevice device, PhotoPlaqueResult? draft = null, Action<CadPartSetTemplateInstance>? warm = null,
        IReadOnlyDictionary<string, CadMeshData>? draftMeshes = null, IReadOnlyDictionary<string, CadRigidPose>? draftFrames = null)
    {
        // No mapping, or a hidden item, yields no dimension set at all.
        TemplateWorldMapping? map = TemplateWorldMapping.Create(document, itemId, assemblyView, "decor.photo-plaque");
        if (map is null || !map.Item.IsVisible)
            return null;
        CadPartSetTemplateInstance instance = map.Instance;
        // A draft is used only when it is drawable; otherwise only the cache is consulted for the
        // saved inputs on this device.
        PhotoPlaqueResult? model = draft is { Drawable: true } ? draft
            : PhotoPlaqueEvaluator.TryCached(PhotoPlaqueSavedInputs(instance), device);
        if (model is null) // 未命中缓存：交给 warm 补算，本次不出批注
        {
            warm?.Invoke(instance);
            return null;
        }
        // A model without dimension data, or one that is not drawable, produces no annotations.
        PhotoPlaqueModel? dim = model.Dims;
        if (dim is null || !model.Drawable)
            return null;
        bool scaled = map.IsScaled;
        // A scaled mapping is shown through the dimensions' scaled flag (the sibling builders'
        // form); the outputs are measured as saved.
        List<CadPartSetTemplateOutput> outputs = [.. instance.Outputs];
        // Member name to pose and matrix, compared ordinally. Every member name passed to Dim or
        // Note must appear in model.Members, since W indexes this dictionary directly.
        Dictionary<string, (CadRigidPose Pose, Matrix4x4 Matrix)> frames = model.Members
            .ToDictionary(result => result, result =>
            {
                CadRigidPose pose = PhotoPlaqueGenerator.TemplateFrame(model, result);
                return (pose, PoseMatrix(pose));
            }, StringComparer.Ordinal);
        var items = new List<ViewportDimension>();
        var references = new List<ViewportReference>();
        // Leader offset is 8% of the largest envelope extent, clamped to 3..8. Extents 120, 50 and
        // 20 give 9.6→8, 4 and 1.6→3.
        double locate = System.Math.Clamp(System.Math.Max(model.EnvelopeSize[0], System.Math.Max(model.EnvelopeSize[1], model.EnvelopeSize[2])) * 0.08, 3.0, 8.0);
        const string P = "panel";
        double faceZ = dim.Tm;
        string groupLabel;
        static Vector3 V((double X, double Y, double Z) point) => new((float)point.X, (float)point.Y, (float)point.Z);
        // Member-space points go through the member's pose, then the item's world mapping.
        Vector3 W(string member, (double X, double Y, double Z) point) => M(Vector3.Transform(V(point), frames[member].Matrix));
        Vector3 M(Vector3 point) => map.Point(point.X, point.Y, point.Z);
        // The offset vector is the world difference between the mapped offset point and the mapped
        // start point, so it follows the member's pose and the map's scaling. The key is
        // itemId.member.key, and precise picks PlqMm3 over PlqMm for the value.
        void Dim(string key, string label, string member, (double X, double Y, double Z) from, (double X, double Y, double Z) to,
            (double X, double Y, double Z) offset, double value, bool precise) =>
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, W(member, from), W(member, to),
                W(member, (from.X + offset.X, from.Y + offset.Y, from.Z + offset.Z)) - W(member, from),
                PhotoPlaqueWrapLabel($"{label} {(precise ? PlqMm3(value) : PlqMm(value))} mm"), $"{itemId}.{member}.{key}"));
        // Notes use the Diameter kind with a zero offset, so they draw a leader from one point to
        // the other that carries only the wrapped text.
        void Note(string key, string member, (double X, double Y, double Z) from, (double X, double Y, double Z) to, string text) =>
            items.Add(new ViewportDimension(ViewportDimensionKind.Diameter, W(member, from), W(member, to), Vector3.Zero,
                PhotoPlaqueWrapLabel(text), $"{itemId}.{member}.{key}"));
        // These four modes return early, so the group switch, the path note and the reference
        // geometry never appear in print-like views.
        if (viewMode is "print" or "flat" or "thick" or "back")
        {
            // 打印类视图：按各输出网格在成员变换后的包络标注三向尺寸。
            groupLabel = UiTexts["PhotoPlaque.Dim.Group.Print"];
            float printLocate = (float)locate;
            // Outputs with no vertices are skipped; Min/Max over an empty sequence would throw.
            foreach (CadPartSetTemplateOutput output in outputs)
                if (output.Mesh.Vertices.Length > 0)
                {
                    // When no member matrix is found the mesh is measured as stored.
                    Matrix4x4 own = PhotoPlaqueMemberMatrix(output, model, viewMode, progress, outputs) ?? Matrix4x4.Identity;
                    Vector3[] points = [.. output.Mesh.Vertices.Select(vertex => Vector3.Transform(V((vertex.Position.X, vertex.Position.Y, vertex.Position.Z)), own))];
                    Vector3 min = new(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z));
                    Vector3 max = new(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z));
                    string role = PhotoPlaqueRoleName(output.Role, "P");
                    // The points here are already in member space, so they go through M (world
                    // mapping only). The label shows the straight distance between the two
                    // corners. Outputs sharing a role share keys.
                    void Roll(string key, string label, Vector3 from, Vector3 to, Vector3 offset) =>
                        items.Add(new ViewportDimension(ViewportDimensionKind.Linear, M(from), M(to), M(from + offset) - M(from),
                            PhotoPlaqueWrapLabel($"{role} {label} {PlqMm3(Vector3.Distance(from, to))} mm"), $"{itemId}.{role}.{key}"));
                    // X runs along the min-Y, min-Z edge, Y up the max-X edge, and Z out of the
                    // min-X, max-Y corner. For bounds (0,0,0)–(10,20,2) they read 10, 20 and 2.
                    Roll("print.x", UiTexts["PhotoPlaque.Dim.X"], new Vector3(min.X, min.Y, min.Z), new Vector3(max.X, min.Y, min.Z), new Vector3(0, -printLocate, 0));
                    Roll("print.y", UiTexts["PhotoPlaque.Dim.Y"], new Vector3(max.X, min.Y, min.Z), new Vector3(max.X, max.Y, min.Z), new Vector3(printLocate, 0, 0));
                    Roll("print.z", UiTexts["PhotoPlaque.Dim.Z"], new Vector3(min.X, max.Y, min.Z), new Vector3(min.X, max.Y, max.Z), new Vector3(-printLocate, 0, 0));
                }
            return new ViewportDimensionSet(itemId, group, groupLabel, items, references, null);
        }
        // The plate's X span is symmetric about zero.
        double plateX0 = -dim.Wp / 2.0, plateX1 = dim.Wp / 2.0;
        // Any group name other than the five listed falls to the overall envelope.
        switch (group)
        {
            case "panel":
            {
                groupLabel = UiTexts["PhotoPlaque.Dim.Group.Panel"];
                Dim("panel.w", UiTexts["PhotoPlaque.Dim.PanelW"], P,
                    (plateX0, 0, faceZ), (plateX1, 0, faceZ), (0, -locate, 0), dim.Wp, false);
                Dim("panel.h", UiTexts["PhotoPlaque.Dim.PanelH"], P,
                    (plateX1, 0, faceZ), (plateX1, dim.Hp, faceZ), (locate, 0, 0), dim.Hp, false);
                // Each band is dimensioned only when its value exceeds
                // SplitCollarAxisRotationTolerance, so zero-width bands get no label.
                if (dim.Bs > SplitCollarAxisRotationTolerance)
                    Dim("band.s", UiTexts["PhotoPlaque.Dim.BandS"], P,
                        (plateX0, dim.Hp / 2.0, faceZ), (dim.Ix0, dim.Hp / 2.0, faceZ), (0, locate * 0.5, 0), dim.Bs, false);
                if (dim.Bt > SplitCollarAxisRotationTolerance)
                    Dim("band.t", UiTexts["PhotoPlaque.Dim.BandT"], P,
                        (0, dim.Iy1, faceZ), (0, dim.Hp, faceZ), (locate * 0.5, 0, 0), dim.Bt, false);
                if (dim.Bb > SplitCollarAxisRotationTolerance)
                    Dim("band.b", UiTexts["PhotoPlaque.Dim.BandB"], P,
                        (0, 0, faceZ), (0, dim.Iy0, faceZ), (locate * 0.5, 0, 0), dim.Bb, false);
                break;
            }
            case "image":
            {
                groupLabel = UiTexts["PhotoPlaque.Dim.Group.Image"];
                Dim("image.w", UiTexts["PhotoPlaque.Dim.ImageW"], P,
                    (dim.Ix0, dim.Iy0, faceZ), (dim.Ix1, dim.Iy0, faceZ), (0, -(locate * 0.6), 0), dim.Wi, false);
                Dim("image.h", UiTexts["PhotoPlaque.Dim.ImageH"], P,
                    (dim.Ix1, dim.Iy0, faceZ), (dim.Ix1, dim.Iy1, faceZ), (locate * 0.6, 0, 0), dim.Hi, false);
                // The grid note appears only when the model reports a grid; its three components
                // fill the format.
                if (model.Grid is { } imageGrid)
                    Note("image.grid", P, (dim.Ix0, dim.Iy1, faceZ), (dim.Ix0 - locate, dim.Iy1 + locate, faceZ),
                        UiTexts.Format("PhotoPlaque.Dim.Grid", imageGrid.Item1, imageGrid.Item2, imageGrid.Item3));
                break;
            }
            case "map":
            {
                groupLabel = UiTexts["PhotoPlaque.Dim.Group.Map"];
                Dim("map.band", UiTexts["PhotoPlaque.Dim.Band"], P,
                    (plateX1, dim.Hp, 0), (plateX1, dim.Hp, dim.Tm), (locate * 0.6, 0, 0), dim.Tm, false);
                // Both the actual thickness pair and its location are required. The note sits at
                // that location at the depth of the pair's first value.
                if (model.ZActual is { } actual && model.ZAt is { } thin)
                    Note("map.thin", P, (thin.Item1, thin.Item2, actual.Item1), (thin.Item1 - locate, thin.Item2 + locate, actual.Item1 + locate),
                        UiTexts.Format("PhotoPlaque.Dim.Thickness", PlqMm(actual.Item1), PlqMm(actual.Item2)));
                break;
            }
            case "mount":
            {
                groupLabel = UiTexts["PhotoPlaque.Dim.Group.Mount"];
                // The mount is the first member that is not the panel. Without one, the group
                // label is still set and an empty set is returned.
                string? mountName = model.Members.FirstOrDefault(result => result != P);
                if (mountName is null) break;
                PhotoPlaqueResultPart? mount = model.Part(mountName);
                if (mount is null) break;
                PhotoPlaqueBox box = mount.Report.Box;
                Dim("mount.x", UiTexts["PhotoPlaque.Dim.X"], mountName,
                    (box.X0, box.Y0, box.Z1), (box.X1, box.Y0, box.Z1), (0, 0, locate), box.X1 - box.X0, false);
                Dim("mount.z", UiTexts["PhotoPlaque.Dim.Depth"], mountName,
                    (box.X1, box.Y0, box.Z0), (box.X1, box.Y0, box.Z1), (locate, 0, 0), box.Z1 - box.Z0, false);
                Dim("mount.y", UiTexts["PhotoPlaque.Dim.Height"], mountName,
                    (box.X1, box.Y0, box.Z1), (box.X1, box.Y1, box.Z1), (locate, 0, 0), box.Y1 - box.Y0, false);
                if (model.Fit is { } fit)
                    Note("mount.clearance", mountName, (0, box.Y1, box.Z1), (locate, box.Y1 + locate, box.Z1 + locate),
                        UiTexts.Format("PhotoPlaque.Dim.Clearance", PlqMm3(fit.Clearance.Len), PlqMm3(fit.Clearance.Thk)));
                break;
            }
            case "support":
            {
                groupLabel = UiTexts["PhotoPlaque.Dim.Group.Support"];
                if (model.Fit is { } seat)
                    Note("support.seat", P, (0, 0, faceZ / 2.0), (locate, -locate, faceZ / 2.0),
                        UiTexts.Format("PhotoPlaque.Dim.Seat", PlqMm(seat.SeatArea)));
                // The desk note hangs off the last member. The margin text prefers an exact
                // margin, then a min–max range, else a dash.
                if (model.Refs?.Desk is { } desk)
                    Note("support.desk", model.Members[^1], (0, 0, 0), (-locate, 0, locate),
                        UiTexts.Format("PhotoPlaque.Dim.Desk", PlqMm(desk.Area),
                        desk.Margin is { } dm ? PhotoPlaqueParameterResolver.G(dm) : desk.MarginRange is { } range ? PhotoPlaqueParameterResolver.GI(range.MinLB, range.MaxUB) : "—"));
                break;
            }
            default:
            {
                groupLabel = UiTexts["PhotoPlaque.Dim.Group.Overall"];
                PhotoPlaqueBox envelope = model.EnvelopeBox;
                // The last member anchors the envelope. When that anchor is the panel, Y shifts by
                // the panel part's negated OffsetY (0 if the part is absent).
                string overallAnchor = model.Members[^1];
                double overallParentY = overallAnchor == P
                    ? -(model.Part(P)?.OffsetY ?? 0.0)
                    : 0.0;
                Dim("overall.x", UiTexts["PhotoPlaque.Dim.X"], overallAnchor,
                    (envelope.X0, envelope.Y0 + overallParentY, envelope.Z1), (envelope.X1, envelope.Y0 + overallParentY, envelope.Z1),
                    (0, 0, locate), model.EnvelopeSize[0], false);
                Dim("overall.z", UiTexts["PhotoPlaque.Dim.Depth"], overallAnchor,
                    (envelope.X1, envelope.Y0 + overallParentY, envelope.Z0), (envelope.X1, envelope.Y0 + overallParentY, envelope.Z1),
                    (locate, 0, 0), model.EnvelopeSize[2], false);
                Dim("overall.y", UiTexts["PhotoPlaque.Dim.Height"], overallAnchor,
                    (envelope.X0, envelope.Y0 + overallParentY, envelope.Z1), (envelope.X0, envelope.Y1 + overallParentY, envelope.Z1),
                    (-locate, 0, 0), model.EnvelopeSize[1], false);
                break;
            }
        }
        // The path note appears only in path view when the model has a path; progress becomes a
        // lift delta before the state is sampled.
        if (viewMode == "path" && model.Path is { } path)
        {
            PhotoPlaquePathAt state = PhotoPlaqueProcess.At(path, PhotoPlaqueProcess.DeltaAtProgress(path.Lift, progress));
            Note("path.state", P, (plateX1, dim.Hp, faceZ), (plateX1 + locate, dim.Hp + locate, faceZ + locate),
                UiTexts.Format("PhotoPlaque.Dim.Path", progress, PhotoPlaqueArgumentText(PhotoPlaqueProcess.AtText(state))));
        }

        // 参考几何：随整件锚点的装配偏移平移，reference == 2 时只画包络不带标签。
        if (reference > 0)
        {
            // In bounding mode (2) labels are dropped and the tone stays null unless the shape
            // supplies one. Mode 1 wraps labels and defaults the tone to "strong".
            bool bounding = reference == 2;
            string anchor = model.Members[^1];
            double dy = anchor == P ? -(model.Part(P)?.OffsetY ?? 0.0) : 0.0;
            // Reference loops get only the dy shift; they are not passed through the member frames
            // or map.Point.
            foreach ((CadVector3[] loop, bool closed, string? label, string? tone) in PhotoPlaqueReferenceShapes(model))
                references.Add(new ViewportReference(
                    [.. loop.Select(v => new Vector3((float)v.X, (float)(v.Y + dy), (float)v.Z))], closed,
                    Label: bounding || label is null ? null : PhotoPlaqueWrapLabel(label))
                {
                    Tone = tone ?? (bounding ? null : "strong")
                });
        }
        return new ViewportDimensionSet(itemId, group, groupLabel, items, references, null);
    }

    /// <summary>图集核准参考几何：圆根据单一事务几何生成；标签是文本，不写入产品事实。</summary>
    internal static IEnumerable<(CadVector3[] Loop, bool Closed, string? Label, string? Tone)> PhotoPlaqueReferenceShapes(PhotoPlaqueResult model)
    {
        // Emits 25 points for angles 0..24/24 of a turn, so the first and last coincide and close
        // a circle of radius 0.09 at the given Z.
        CadVector3[] CirclePoints(double centerZ)
        {
            var pts = new CadVector3[25];
            for (int i = 0; i <= 24; i++)
            {
                double a = Math.PI * 2 * i / 24.0;
                pts[i] = new CadVector3(0.09 * Math.Cos(a), 0.09 * Math.Sin(a), centerZ);
            }
            return pts;
        }
        // The curve and circle are emitted only when the panel part reports a mesh; its width is
        // the measured X size.
        if (model.Part("panel") is { } plate)
        {
            // Curve points sit at 24%, 52%, 76% and 96% of the reported width, with small fixed Y
            // and Z offsets. Both shapes carry no label or tone, so callers apply their own
            // defaults. With no panel part the sequence is empty.
            double width = plate.Report.Size.X;
            CadVector3[] right =
            [
                new(width * 0.24, 0.00, -0.05), new(width * 0.52, 0.01, -0.03), new(width * 0.76, 0.03, -0.02), new(width * 0.96, 0.05, -0.01)
            ];
            yield return (right, false, null, null);
            yield return (CirclePoints(plate.Report.Box.Z0), true, null, null);
        }
    }

    /// <summary>指定实例是否正由给定令牌执行迁移。</summary>
    private bool PhotoPlaqueMigrationInFlight(Guid instance, string token) =>
        _plqMigrationInFlight is { } flight && flight.Item1 == instance && flight.Item2 == token;

    /// <summary>身份档：照片挂牌实例由生成器判定，其余模板一律视为 normal。</summary>
    internal PhotoPlaqueIdentityState PhotoPlaqueIdentityOf(CadPartSetTemplateInstance instance) =>
        instance.TemplateId == "decor.photo-plaque"
            ? PhotoPlaqueGenerator.Identity(instance)
            : new PhotoPlaqueIdentityState("normal", instance.GeneratorVersion, "", false,
                new Dictionary<string, string>(),
                null,
                null);
    /// <summary>pending、unknown，以及规则位不是当前规则的 invalid 身份需要迁移。</summary>
    internal static bool PhotoPlaqueNeedsMigration(PhotoPlaqueIdentityState state) =>
        state.State is "pending" or "unknown" || (state.State == "invalid" && state.Rule != PhotoPlaqueGeometryRules.Current);
    /// <summary>身份档显化：只读。</summary>
    internal static string PhotoPlaqueIdentityStateName(PhotoPlaqueIdentityState state) =>
        UiTexts["PhotoPlaque.Identity.State." + state.State switch
        {
            "pending" => "pending",
            "unknown" => "unknown",
            "invalid" => "invalid",
            _ => "normal"
        }];
    /// <summary>规则显化：缺位、已知规则、未知规则各自成文。</summary>
    private static string PhotoPlaqueRuleName(int rule)
    {
        // Zero or negative means the rule is missing; positive values are split into known and
        // unknown rules.
        if (rule <= 0)
            return UiTexts["PhotoPlaque.Identity.RuleMissing"];
        return PhotoPlaqueGeometryRules.IsKnown(rule)
            ? UiTexts.Format("PhotoPlaque.Identity.Rule", rule)
            : UiTexts.Format("PhotoPlaque.Identity.RuleUnknown", rule);
    }
    /// <summary>状态原因显化（类比 <see cref="PhotoPlaqueRuleName"/>）：原因码转为界面文案。只读。
    /// unknown 同时带 StructureInvalid 时附“结构非法”。</summary>
    internal static string PhotoPlaqueIdentityReason(PhotoPlaqueIdentityState state)
    {
        // Three reason codes carry arguments (stored and current rule, stored rule, detail). An
        // empty code gives empty text, and any other code is looked up under the PhotoPlaque.Arg
        // prefix.
        string text = state.Reason switch
        {
            "id.why.pending" => UiTexts.Format("PhotoPlaque.Arg.id.why.pending", state.Rule, PhotoPlaqueGeometryRules.Current),
            "id.why.unknownRule" => UiTexts.Format("PhotoPlaque.Arg.id.why.unknownRule", state.Rule),
            "id.why.resource" => UiTexts.Format("PhotoPlaque.Arg.id.why.resource", state.Detail ?? ""),
            "" => "",
            _ => UiTexts["PhotoPlaque.Arg." + state.Reason]
        };
        // The structure clause is appended only when an unknown state also reports an invalid
        // structure.
        return state.State == "unknown" && state.StructureInvalid
            ? text + UiTexts["PhotoPlaque.Arg.ClauseSeparator"] + UiTexts["PhotoPlaque.Arg.id.why.invalid"]
            : text;
    }
    /// <summary>选择器项的身份文案：只读观察面。</summary>
    internal static string PhotoPlaqueIdentityText(PhotoPlaqueIdentityState state)
    {
        if (state.Ready) // 已就绪：只显化规则
            return UiTexts.Format("PhotoPlaque.Identity.NormalValue", PhotoPlaqueRuleName(state.Rule));
        // 未就绪：状态、原因、当前规则与目标规则同列。
        string blocked = UiTexts.Format(state.State == "invalid" ? "PhotoPlaque.Identity.InvalidValue" : "PhotoPlaque.Identity.BlockedValue",
            PhotoPlaqueIdentityStateName(state), PhotoPlaqueIdentityReason(state), PhotoPlaqueRuleName(state.Rule), PhotoPlaqueRuleName(PhotoPlaqueGeometryRules.Current));
        return state.State == "pending" ? blocked + UiTexts["PhotoPlaque.Arg.ClauseSeparator"] + UiTexts["PhotoPlaque.Arg.id.preview"] : blocked; // pending 附预览提示
    }

    /// <summary>照片挂牌实例缺少成员时的保存问题文案；无问题返回 null。</summary>
    internal string? PhotoPlaqueSaveProblemText(CadPartSetTemplateInstance instance)
    {
        // Other templates never report this problem.
        if (instance.TemplateId != "decor.photo-plaque")
            return null;
        // The member check runs against the session's current document, and any reported problem
        // maps to the missing-member text with the suite name.
        if (Brinelor.Desktop.Cad.CadDesignSession.PhotoPlaqueMemberProblem(_session.Document, instance) is not null)
            return CadTexts.Format("PhotoPlaque.Resource.MemberMissing", instance.SuiteName);
        return null;
    }
}
