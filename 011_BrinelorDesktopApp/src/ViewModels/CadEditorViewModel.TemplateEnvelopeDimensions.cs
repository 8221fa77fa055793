using System.Numerics;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.FlowerFrog;
using TorviNia.Geometry.Templates.HolidayPendant;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Dimension builders of the templates whose own builders are lost (CadEditorViewModel.DimensionProviderList.cs providers). Each draws the overall
    // sizes of the target item's output, the form of the siblings' print-view sizes (BuildPatternCoasterDimensions,
    // CadEditorViewModel.PatternCoasterDimensions.cs): a live draft mesh of the same role replaces the stored output mesh. Returns null for an item of
    // another template, a hidden item or an empty mesh, so the caller shows no stale dimensions.

    internal static ViewportDimensionSet? BuildFlowerFrogDimensions(CadDocument document, Guid itemId, string group,
        bool assemblyView, string viewMode, int progress, int reference, FlowerFrogDevice device, FlowerFrogModel? draft = null,
        Action<CadPartSetTemplateInstance>? warm = null, IReadOnlyDictionary<string, CadMeshData>? draftMeshes = null,
        IReadOnlyDictionary<string, CadRigidPose>? draftFrames = null) =>
        TemplateEnvelopeDimensions(document, itemId, group, assemblyView, FlowerFrogTemplateDefinition.TemplateId, "FlowerFrog",
            role => draft is not null && draftMeshes?.TryGetValue(role, out var mesh) == true ? mesh : null);

    internal static ViewportDimensionSet? BuildHolidayPendantDimensions(CadDocument document, Guid itemId, string group,
        bool assemblyView, string viewMode, int progress, int reference, HolidayPendantDevice device, HolidayPendantModel? draft = null,
        Action<CadPartSetTemplateInstance>? warm = null, IReadOnlyDictionary<string, CadMeshData>? draftMeshes = null,
        IReadOnlyDictionary<string, CadRigidPose>? draftFrames = null) =>
        TemplateEnvelopeDimensions(document, itemId, group, assemblyView, HolidayPendantTemplateDefinition.TemplateId, "HolidayPendant",
            role => draft is not null && draftMeshes?.TryGetValue(role, out var mesh) == true ? mesh : null);

    /// <summary>The tube cap is one output, so its single draft mesh stands in for it.</summary>
    internal static ViewportDimensionSet? BuildTubeCapDimensions(CadDocument document, Guid itemId, string group,
        bool assemblyView, string viewMode, int progress, int reference, string section, TubeCapModel? draft = null,
        Action<IReadOnlyDictionary<string, TemplateParameterValue>?>? warm = null, CadMeshData? draftMesh = null,
        CadRigidPose? draftFrame = null) =>
        TemplateEnvelopeDimensions(document, itemId, group, assemblyView, TubeCapTemplateDefinition.TemplateId, "TubeCap",
            _ => draft is not null ? draftMesh : null);

    internal static ViewportDimensionSet? BuildHeadphoneStandDimensions(CadDocument document, Guid itemId, string group,
        bool assemblyView, string viewMode, int pickProgress, int installProgress, bool referenceShown, bool strong,
        Action<IReadOnlyDictionary<string, TemplateParameterValue>?>? warm = null) =>
        TemplateEnvelopeDimensions(document, itemId, group, assemblyView, HeadphoneStandTemplateDefinition.TemplateId, "HeadphoneStand");

    private static ViewportDimensionSet? TemplateEnvelopeDimensions(CadDocument document, Guid itemId, string group,
        bool assemblyView, string templateId, string textPrefix, Func<string, CadMeshData?>? draftMesh = null)
    {
        var map = TemplateWorldMapping.Create(document, itemId, assemblyView, templateId);
        if (map is null || !map.Item.IsVisible) return null;
        var mesh = draftMesh?.Invoke(map.Role) ?? map.Instance.Outputs.First(o => o.ItemId == itemId).Mesh;
        if (mesh.Vertices.Length == 0) return null;
        var points = mesh.Vertices.Select(v => map.Point(v.Position.X, v.Position.Y, v.Position.Z)).ToArray();
        Vector3 lo = new(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z));
        Vector3 hi = new(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z));
        // Offset 8% of the largest side, clamped to 3..8 (CadEditorViewModel.PatternCoasterDimensions.cs).
        var extent = hi - lo;
        var standoff = (float)Math.Clamp(Math.Max(extent.X, Math.Max(extent.Y, extent.Z)) * 0.08, 3, 8);
        var items = new List<ViewportDimension>();
        void add(string id, string label, Vector3 a, Vector3 b, Vector3 outward) =>
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, a, b, outward,
                $"{UiTexts[textPrefix + ".Dim." + label]} {CstMm(Vector3.Distance(a, b))}", $"{map.Role}.{id}"));
        // The three extents lie along bottom-face box edges, each pushed out on its own side.
        add("overall.x", "X", new(lo.X, lo.Y, lo.Z), new(hi.X, lo.Y, lo.Z), new(0, -standoff, 0));
        add("overall.y", "Y", new(hi.X, lo.Y, lo.Z), new(hi.X, hi.Y, lo.Z), new(standoff, 0, 0));
        add("overall.z", "Z", new(lo.X, hi.Y, lo.Z), new(lo.X, hi.Y, hi.Z), new(-standoff, 0, 0));
        return new ViewportDimensionSet(itemId, group, UiTexts[textPrefix + ".Dim.Group.Overall"], items,
            Array.Empty<ViewportReference>(), null!);
    }
}
