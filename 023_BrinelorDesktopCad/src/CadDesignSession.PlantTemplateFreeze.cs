/*
 * Decides how template part sets are frozen into plain items, and where newly added items go on
 * the platform. Each template family (picture frame, plant clip, planter, plant label) has helpers
 * that check the template id and return null for any other family. Depending on the helper, the
 * result is a message that blocks freezing, a regenerated copy, a print orientation, or
 * frozen-template info built from the output's role, the generator version and the geometry
 * fingerprint. FindFreePlacementOffset uses ItemsFootprint to get horizontal rectangles. It then
 * searches square rings of grid cells around the platform centre for a spot that is on the
 * platform and clear of other items.
 */
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PlantLabel;
using TorviNia.Geometry.Templates.PlantClip;
using TorviNia.Geometry.Templates.Planter;
using System.Numerics;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    /// <summary>
    /// Returns info only for a picture-frame instance whose output for this item carries a geometry
    /// fingerprint; otherwise it returns null.
    /// </summary>
    private static CadFrozenTemplateInfo? PictureFrameFrozenTemplate(CadPartSetTemplateInstance instance, CadDesignItem sourceItem)
    {
        if (instance.TemplateId == "decor.picture-frame")
        {
            var output = instance.Outputs.FirstOrDefault(o => o.ItemId == sourceItem.Id);
            if (output?.GeometryFingerprint is { } fingerprint)
                return new CadFrozenTemplateInfo(instance.TemplateId, output.Role, instance.GeneratorVersion, fingerprint);
        }
        return null;
    }
    /// <summary>
    /// Returns the shift to add to the new items as a group. It stays zero when there is nothing to
    /// place, the items have no footprint, or their current spot is already free.
    /// </summary>
    public CadVector3 FindFreePlacementOffset(CadDocument document, IReadOnlyCollection<Guid> newItems, double gap = 8d)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (newItems.Count == 0 || document.Items is null) return CadVector3.Zero;
        var incoming = ItemsFootprint(document, newItems);
        if (incoming is null) return CadVector3.Zero;

        // 所有现有物品在平台上的占地。
        var others = document.Items.Where(i => !newItems.Contains(i.Id))
                                   .Select(i => ItemsFootprint(document, new[] { i.Id }))
                                   .OfType<(double MinX, double MinY, double MaxX, double MaxY)>().ToArray();
        (double minX, double minY, double maxX, double maxY) = incoming.Value;
        // Strict inequalities mean intervals that only share an edge do not overlap.
        static bool Overlaps(double aMin, double aMax, double bMin, double bMax)
            => aMax > bMin && bMax > aMin;
        // Shrinks the existing footprint by the tolerance on every side before testing both axes,
        // so contact within 1e-6 counts as clear.
        static bool Overlaps2D((double MinX, double MinY, double MaxX, double MaxY) a, double aMinX, double aMinY, double aMaxX, double aMaxY, double tolerance)
            => Overlaps(aMinX, aMaxX, a.MinX + tolerance, a.MaxX - tolerance)
            && Overlaps(aMinY, aMaxY, a.MinY + tolerance, a.MaxY - tolerance);
        // Footprints that only touch within this margin do not collide.
        const double Tolerance = 1e-6;
        bool WithinPlatform(double x, double y) => FootprintOnPlatform(minX + x, minY + y, maxX + x, maxY + y);
        bool Collides(double x, double y)
        {
            double aMinX = minX + x, aMaxX = maxX + x, aMinY = minY + y, aMaxY = maxY + y;
            return others.Any(o => Overlaps2D(o, aMinX, aMinY, aMaxX, aMaxY, Tolerance));
        }
        // An uncolliding current position is kept as is, with no platform-bounds check.
        if (!Collides(0, 0)) return CadVector3.Zero;

        var (cx, cy) = GetPlatformCenter();
        double incomingWidth = maxX - minX, incomingDepth = maxY - minY;
        // Each grid step is the footprint size plus the gap, so neighbouring candidates are
        // exactly gap apart. For example, a width of 40 with the default gap of 8 gives stepX 48.
        double stepX = incomingWidth + gap, stepY = incomingDepth + gap;
        // This offset moves the footprint's centre onto the platform centre, which makes it the
        // single ring-0 candidate.
        double baseX = cx - (minX + maxX) / 2.0, baseY = cy - (minY + maxY) / 2.0;
        // Enough rings to reach past the platform edge from the centre. For example, a workspace
        // width of 256 with stepX 48 gives ceil(5.33) = 6, and adding 1 gives 7.
        int maxRing = (int)Math.Ceiling(Math.Max(_workspaceWidth / stepX, _workspaceDepth / stepY)) + 1;
        for (int ring = 0; ring <= maxRing; ring++)
        {
            var ringCandidates = new List<(double X, double Y)>();
            // Ring r holds the cells whose Chebyshev distance from the centre is r: one cell for r
            // = 0 and 8r cells otherwise.
            for (int ix = -ring; ix <= ring; ix++)
                for (int iy = -ring; iy <= ring; iy++)
                    if (Math.Max(Math.Abs(ix), Math.Abs(iy)) == ring)
                        ringCandidates.Add((baseX + ix * stepX, baseY + iy * stepY));
            // Candidates within a ring are ordered by squared distance, with ties broken by Y and
            // then X, so the same layout always yields the same choice.
            foreach (var (gx, gy) in ringCandidates.OrderBy(c => (c.X - cx) * (c.X - cx) + (c.Y - cy) * (c.Y - cy)).ThenBy(c => c.Y).ThenBy(c => c.X))
            {
                // The first candidate that lies on the platform and collides with nothing wins.
                if (!WithinPlatform(gx, gy) || Collides(gx, gy)) continue;
                return new CadVector3(gx, gy, 0);
            }
        }
        // If every ring fails, the footprint goes gap beyond the rightmost existing item at the
        // centred Y, without a platform check. Reaching this line means the current spot collided,
        // so others is not empty and Max cannot throw.
        return new CadVector3(others.Max(o => o.MaxX) + gap - minX, baseY, 0);
    }

    /// <summary>物品在平台上的占地，平台水平向，和物品自己怎么躺着无关。
    /// 从包围盒的八个角换算：两个物品的占地互不沾边，三维里早就分开了。
    /// sourceFrame 和编辑位姿合起来才是物品现在的位置。</summary>
    private static (double MinX, double MinY, double MaxX, double MaxY)?
        ItemsFootprint(CadDocument document, IReadOnlyCollection<Guid> itemIds)
    {
        // Duplicate item ids in the document would make ToDictionary throw.
        var items = document.Items.Where(i => itemIds.Contains(i.Id)).ToDictionary(i => i.Id);
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        foreach (var obj in document.Objects)
        {
            // Objects with no item id, or belonging to items not requested, are skipped.
            if (obj.ItemId is not { } id || !items.TryGetValue(id, out var item)) continue;
            var pose = item.EditPose.Compose(item.SourceFrame.Inverse());
            var matrix = obj.Transform.CreateMatrix();
            // 三向各取两端一共八个角：切片涉及的只有水平向，
            // 拿中心和切片半径会把真正的出界漏掉。
            for (int dx = -1; dx <= 1; dx += 2)
                for (int dy = -1; dy <= 1; dy += 2)
                    for (int dz = -1; dz <= 1; dz += 2)
                    {
                        // Treats each object as a unit cube centred on the origin: the ±0.5
                        // corners go through the object's matrix and then through the item pose.
                        var world = Vector3.Transform(new Vector3(dx, dy, dz) * 0.5f, matrix);
                        var p = pose.Point(new CadVector3(world.X, world.Y, world.Z));
                        minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
                        minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
                    }
        }
        // If no object contributed, minX is still +infinity, so the result is null.
        return double.IsFinite(minX) ? (minX, minY, maxX, maxY) : null;
    }
    /// <summary>
    /// Returns null unless this is a plant-clip instance whose generation identity is not ready. In
    /// that case the message says the set cannot be unlinked or copied as plain items until it is
    /// regenerated under the current rules and the migration is confirmed.
    /// </summary>
    private static string? PlantClipFreezeBlockDefault(CadPartSetTemplateInstance instance)
    {
        if (instance.TemplateId != "garden.plant-clip") return null;
        var identity = PlantClipGenerator.Identity(instance);
        return identity.Ready ? null :
            $"「{instance.SuiteName}」生成身份不正常（{PlantClipParameterResolver.Phrase(identity.Reason, identity.Rule, PlantClipGeometryRules.Current)}）：不能解除模板关联或复制为普通物品，先按当前规则重新生成并确认迁移";
    }

    /// <summary>被拆出的副本重跑生成。</summary>
    private static CadPartSetTemplateInstance RegeneratePlantClipCopy(CadPartSetTemplateInstance copy)
    {
        // A copy without a "body" output is rejected with InvalidDataException.
        if (copy.Output("body") is null)
            throw new InvalidDataException($"「{copy.SuiteName}」没有主体成员，不能复制");
        // Both maps are keyed by role with ordinal comparison; duplicate roles would throw.
        var itemIds = copy.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal);
        var names = copy.Outputs.ToDictionary(o => o.Role, o => o.Name, StringComparer.Ordinal);
        // Regenerates with the copy's own instance id, parameters, item ids and names, starting at
        // result version 1.
        var result = PlantClipGenerator.Generate(new(copy.InstanceId, copy.Parameters, itemIds, names,
            copy.Origin, copy.SuiteName, ResultVersion: 1));
        // Each output takes back its previous name by role, keeping the generator's name only when
        // none was stored, and its revision is reset to 1.
        return result with
        {
            Outputs = [.. result.Outputs.Select(o => o with
            {
                Name = names.GetValueOrDefault(o.Role) ?? o.Name, Revision = 1
            })]
        };
    }

    /// <summary>
    /// Yields a pose only when this item's output has a PrintPose. The print frame is composed with
    /// the item's source frame and the origin is zeroed, so only rotation remains.
    /// </summary>
    private static CadRigidPose? PlantClipFrozenPrintPose(CadPartSetTemplateInstance instance, CadDesignItem sourceItem)
        => instance.TemplateId != "garden.plant-clip"
            || instance.Outputs.FirstOrDefault(o => o.ItemId == sourceItem.Id) is not { PrintPose: not null } output
            ? null : output.PrintFrame.Compose(sourceItem.SourceFrame) with { Origin = CadVector3.Zero };

    /// <summary>
    /// Same rule as the picture-frame helper: null without a matching output that has a
    /// fingerprint.
    /// </summary>
    private static CadFrozenTemplateInfo? PlantClipFrozenTemplate(CadPartSetTemplateInstance instance, CadDesignItem sourceItem)
    {
        if (instance.TemplateId != "garden.plant-clip"
            || instance.Outputs.FirstOrDefault(o => o.ItemId == sourceItem.Id) is not { GeometryFingerprint: { } fp } output)
            return null;
        return new(instance.TemplateId, output.Role, instance.GeneratorVersion, fp);
    }
    /// <summary>
    /// Same gate as the plant clip, checked against the planter's identity and its current rules.
    /// </summary>
    private static string? PlanterFreezeBlockDefault(CadPartSetTemplateInstance instance)
    {
        if (instance.TemplateId != "garden.planter") return null;
        var identity = PlanterGenerator.Identity(instance);
        return identity.Ready ? null :
            $"「{instance.SuiteName}」生成身份不正常（{PlanterParameterResolver.Phrase(identity.Reason, identity.Rule, PlanterGeometryRules.Current)}）：不能解除模板关联或复制为普通物品，先按当前规则重新生成并确认迁移";
    }

    /// <summary>被拆出的副本重跑生成。</summary>
    private static CadPartSetTemplateInstance RegeneratePlanterCopy(CadPartSetTemplateInstance copy)
    {
        // A planter copy needs a "tray" output instead of a body.
        if (copy.Output("tray") is null)
            throw new InvalidDataException($"「{copy.SuiteName}」没有底托成员，不能复制");
        var itemIds = copy.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal);
        var names = copy.Outputs.ToDictionary(o => o.Role, o => o.Name, StringComparer.Ordinal);
        var result = PlanterGenerator.Generate(new(copy.InstanceId, copy.Parameters, itemIds, names,
            copy.Origin, copy.SuiteName, ResultVersion: 1));
        return result with
        {
            Outputs = [.. result.Outputs.Select(o => o with
            {
                Name = names.GetValueOrDefault(o.Role) ?? o.Name, Revision = 1
            })]
        };
    }

    /// <summary>
    /// Same orientation-only print pose as the plant clip, for planter outputs.
    /// </summary>
    private static CadRigidPose? PlanterFrozenPrintPose(CadPartSetTemplateInstance instance, CadDesignItem sourceItem)
        => instance.TemplateId != "garden.planter"
            || instance.Outputs.FirstOrDefault(o => o.ItemId == sourceItem.Id) is not { PrintPose: not null } output
            ? null : output.PrintFrame.Compose(sourceItem.SourceFrame) with { Origin = CadVector3.Zero };

    /// <summary>
    /// Planter version of the frozen-template lookup.
    /// </summary>
    private static CadFrozenTemplateInfo? PlanterFrozenTemplate(CadPartSetTemplateInstance instance, CadDesignItem sourceItem)
    {
        if (instance.TemplateId != "garden.planter"
            || instance.Outputs.FirstOrDefault(o => o.ItemId == sourceItem.Id) is not { GeometryFingerprint: { } fp } output)
            return null;
        return new(instance.TemplateId, output.Role, instance.GeneratorVersion, fp);
    }
    /// <summary>
    /// Same gate, using the plant label's identity and its rules.
    /// </summary>
    private static string? PlantLabelFreezeBlockDefault(CadPartSetTemplateInstance instance)
    {
        if (instance.TemplateId != "garden.plant-label") return null;
        var identity = PlantLabelGenerator.Identity(instance);
        return identity.Ready ? null :
            $"「{instance.SuiteName}」生成身份不正常（{PlantLabelParameterResolver.Phrase(identity.Reason, identity.Rule, PlantLabelGeometryRules.Current)}）：不能解除模板关联或复制为普通物品，先按当前规则重新生成并确认迁移";
    }

    /// <summary>被拆出的副本重跑生成。</summary>
    private static CadPartSetTemplateInstance RegeneratePlantLabelCopy(CadPartSetTemplateInstance copy)
    {
        if (copy.Output("body") is null)
            throw new InvalidDataException($"「{copy.SuiteName}」没有本体，不能复制");
        var itemIds = copy.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal);
        var names = copy.Outputs.ToDictionary(o => o.Role, o => o.Name, StringComparer.Ordinal);
        // Besides the shared inputs, a label regenerates with the copy's stored text outlines and
        // the text recovered by SavedText.
        var result = PlantLabelGenerator.Generate(new(copy.InstanceId, copy.Parameters, itemIds, names,
            copy.Origin, copy.SuiteName, ResultVersion: 1,
            Texts: copy.TextOutlines,
            Text: PlantLabelGenerator.SavedText(copy, false, "")));
        return result with
        {
            Outputs = [.. result.Outputs.Select(o => o with
            {
                Name = names.GetValueOrDefault(o.Role) ?? o.Name, Revision = 1
            })]
        };
    }

    /// <summary>
    /// Orientation-only print pose for plant-label outputs.
    /// </summary>
    private static CadRigidPose? PlantLabelFrozenPrintPose(CadPartSetTemplateInstance instance, CadDesignItem sourceItem)
        => instance.TemplateId != "garden.plant-label"
            || instance.Outputs.FirstOrDefault(o => o.ItemId == sourceItem.Id) is not { PrintPose: not null } output
            ? null : output.PrintFrame.Compose(sourceItem.SourceFrame) with { Origin = CadVector3.Zero };

    /// <summary>
    /// Plant-label version of the frozen-template lookup.
    /// </summary>
    private static CadFrozenTemplateInfo? PlantLabelFrozenTemplate(CadPartSetTemplateInstance instance, CadDesignItem sourceItem)
    {
        if (instance.TemplateId != "garden.plant-label"
            || instance.Outputs.FirstOrDefault(o => o.ItemId == sourceItem.Id) is not { GeometryFingerprint: { } fp } output)
            return null;
        return new(instance.TemplateId, output.Role, instance.GeneratorVersion, fp);
    }
}
