/*
 * Builds flat 2D preview outlines of a shim wedge model: a side profile with its slots cut away, a
 * plan strip drawn to the right of it, and a separate foot cross-section. Get caches one cover per
 * template id. To build it, Create resolves a preset model from the id, unions the solid and foot
 * outlines, and sizes the cover to their combined bounds. Outline returns only the unioned solids,
 * converted to domain points. Heights are multiplied by ZScale in every profile so that thin
 * wedges stay readable, while plan widths are left unscaled.
 */
using System.Collections.Concurrent;
using System.Numerics;
using Brinelor.Desktop.Content.DesignTemplates;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// 楔垫真实模型在门头签约束界面的非交互平面剖面。参数、布局和常量均取自模型；三倍只是预览坐标放大比例。
/// </summary>
internal static class ShimWedgeCoverGeometry
{
    private const double ZScale = 3;
    /// <summary>
    /// Keys compare ordinally, and null results are stored as well, so an id that yields no cover
    /// is not evaluated again. Under concurrent calls, GetOrAdd may run Create more than once for
    /// the same id.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DoorSignCover> Cache = new(StringComparer.Ordinal);

    public static DoorSignCover? Get(string templateId) =>
        Cache.GetOrAdd(templateId, Create);

    private static DoorSignCover? Create(string templateId)
    {
        // An id outside the shim-wedge family, or one for which no start value can be resolved,
        // produces no cover.
        if (!templateId.StartsWith("home-hardware.shim-wedge", StringComparison.Ordinal) ||
            BuiltInLocalTemplateProvider.ShimWedgeStart(templateId) is not { } start)
        {
            return null;
        }

        var model = ShimWedgeParameterResolver.EvaluateCached(
            ShimWedgeTemplateDefinition.CreatePreset(start));
        if (!model.IsValid || !model.HasGeometry)
        {
            return null;
        }

        // The union merges the side profile pieces with the plan pieces. An empty result leaves
        // nothing to draw, so no cover is built.
        var solids = NameplatePlanarGeometry.Union(Solids(model));
        if (solids.Length == 0)
        {
            return null;
        }

        var foot = NameplatePlanarGeometry.Union(Foot(model));
        // The bounds span both the solids and the foot, so the foot section lies inside the cover
        // area.
        var coverBounds = NameplatePlanarGeometry.Bounds([.. solids, .. foot]);
        return new DoorSignCover(solids, foot, null,
            coverBounds.Left, coverBounds.Bottom, coverBounds.Width, coverBounds.Height);
    }

    public static CadVector2[][] Outline(ShimWedgeModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (!model.IsValid || !model.HasGeometry)
        {
            return [];
        }

        var solids = NameplatePlanarGeometry.Union(Solids(model));
        // The foot section is left out here; only the solid outlines are converted.
        return solids.Length == 0 ? [] : NameplatePlanarGeometry.ToDomain(solids);
    }

    /// <summary>楔体剖面加平面槽孔。槽孔按布局横向展开，Z 由楔顶线计算得到。</summary>
    public static IEnumerable<Vector2[]> Solids(ShimWedgeModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (!model.HasGeometry)
        {
            yield break;
        }

        var L = model.L;
        double w = model.W;
        var side = new[]
        {
            V(0, 0), V(L, 0), V(L, model.H1 * ZScale), V(0, model.H0 * ZScale)
        };
        var grooves = new List<Vector2[]>();
        var plan = new List<Vector2[]>();
        // 平面视图放在剖面右侧，让槽位和槽孔偏移可被直接看见。
        var planLeft = L + Math.Max(6, L * 0.15);
        // Centres the plan strip of width w against the taller scaled end. For example, with H0=2,
        // H1=5 and w=9, the offset is (15-9)/2=3, so the strip spans y 3 to 12.
        var yOffset = (Math.Max(model.H0, model.H1) * ZScale - w) / 2;
        var layout = model.Layout;
        if (layout is not null && model.GrooveInput is (_, _, var zTop, _, var offset))
        {
            foreach (var slot in layout.Slots)
            {
                // Each slot floor follows the wedge top line lowered by zTop. The cut rectangle
                // rises one unit above the highest end, so the difference opens the slot through
                // the top edge.
                double z0 = (model.HeightAt(slot.X1) - zTop) * ZScale;
                double z1 = (model.HeightAt(slot.X2) - zTop) * ZScale;
                grooves.Add(
                [
                    V(slot.X1, z0), V(slot.X2, z1),
                    V(slot.X2, Math.Max(model.H0, model.H1) * ZScale + 1),
                    V(slot.X1, Math.Max(model.H0, model.H1) * ZScale + 1)
                ]);
                // In plan, each slot is inset by offset from both long edges of the strip.
                plan.Add(Rect(planLeft + slot.X1, yOffset + offset, planLeft + slot.X2, yOffset + w - offset));
            }
        }

        var sideOutlines = grooves.Count > 0
            ? NameplatePlanarGeometry.Difference([side], grooves)
            : [side];
        foreach (var outline in sideOutlines)
        {
            yield return outline;
        }

        var planOutlines = plan.Count > 0
            ? NameplatePlanarGeometry.Difference(
                [Rect(planLeft, yOffset, planLeft + L, yOffset + w)], plan)
            : [Rect(planLeft, yOffset, planLeft + L, yOffset + w)];
        foreach (var outline in planOutlines)
        {
            yield return outline;
        }
    }

    /// <summary>内侧底脚截面。</summary>
    public static IEnumerable<Vector2[]> Foot(ShimWedgeModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (!(model.Foot.Ready && model.Foot.Shape == "rect"))
        {
            yield break;
        }

        var f = model.Foot;
        // Projects the foot length onto X. For example, A=10 and Beta=60° give 10*0.5/2=2.5, so
        // the section spans centerX±2.5.
        var halfA = f.A.Value * Math.Cos(f.Beta.Value * Math.PI / 180) / 2;
        var centerX = f.X.Value;
        var z0 = ShimWedgeContacts.FootZ(f, centerX - halfA) * ZScale;
        var z1 = ShimWedgeContacts.FootZ(f, centerX + halfA) * ZScale;
        // A fixed section thickness that ZScale does not affect.
        const double sectionHeight = 6;
        yield return
        [
            V(centerX - halfA, z0), V(centerX + halfA, z1),
            V(centerX + halfA, z1 + sectionHeight), V(centerX - halfA, z0 + sectionHeight)
        ];
    }

    /// <summary>
    /// Vector2 stores floats, so every coordinate is narrowed from double here.
    /// </summary>
    private static Vector2 V(double x, double y) => new((float)x, (float)y);
    private static Vector2[] Rect(double x0, double y0, double x1, double y1) =>
        [V(x0, y0), V(x1, y0), V(x1, y1), V(x0, y1)];
}
