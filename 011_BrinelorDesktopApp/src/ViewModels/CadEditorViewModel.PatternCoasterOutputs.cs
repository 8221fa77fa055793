using System.Globalization;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PatternCoaster;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// Record the members just baked from the document's pattern-coaster instances (RecordPhotoPlaqueOutputs
    /// form). Each output adds a newer record and the six latest per item are kept as history. Writes nothing
    /// to a read-only document.
    private void RecordPatternCoasterOutputs(CadDocument document, IReadOnlyList<Guid> ids,
        CadOutputIntent intent, IReadOnlyList<DesktopDesignItemMesh> prepared,
        DesktopItemPoseSource pose, IReadOnlyCollection<Guid> recommendedItems,
        PatternCoasterDevice device)
    {
        if (_session.IsReadOnly) return;
        var instances = CadDesignSession.LocatePartSets(document)
            .Where(x => x.Instance.TemplateId == "decor.pattern-coaster")
            .Select(x => x.Instance).ToArray();
        var recorded = new List<(Guid Instance, PatternCoasterOutputRecord Record)>();
        string time = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        string action = intent switch
        {
            CadOutputIntent.SendToSlice => "slice",
            CadOutputIntent.Export3mf => "3mf",
            _ => "stl",
        };
        string poseSource = pose == DesktopItemPoseSource.Assembly ? "assembly" : "edit";
        foreach (Guid id in ids)
        {
            var instance = instances.FirstOrDefault(s => s.Outputs.Any(o => o.ItemId == id));
            if (instance is null) continue;
            var output = instance.Outputs.First(o => o.ItemId == id);
            // Recommended items record the instance's stored "out.pose" and "out.rot"; other items
            // record the pose source of this output with a rotation of 0.
            bool recommended = recommendedItems.Contains(id);
            string posePath = recommended ? PatternCoasterParameterResolver.E(instance.Parameters, "out.pose") : poseSource;
            double rotation = recommended ? PatternCoasterParameterResolver.N(instance.Parameters, "out.rot") : 0;
            recorded.Add((instance.InstanceId, new PatternCoasterOutputRecord(
                id, output.Role, instance.ResultVersion,
                output.Revision ?? 1,
                output.GeometryFingerprint ?? output.MeshFingerprint,
                instance.GeneratorVersion, posePath, rotation,
                PrepareChainSize(prepared, id), device.Name, time, action)));
        }
        if (recorded.Count == 0) return;
        var records = ReadPatternCoasterOutputs();
        // Entries for instances no longer in the session's document are pruned first.
        var live = CadDesignSession.LocatePartSets(_session.Document)
            .Select(x => x.Instance.InstanceId).ToHashSet();
        foreach (Guid stale in records.Keys.Where(k => !live.Contains(k)).ToArray())
            records.Remove(stale);
        foreach (var (ownerId, record) in recorded)
        {
            if (!records.TryGetValue(ownerId, out var list)) records[ownerId] = list = [];
            list.Add(record);
            var sameItem = list.Where(r => r.ItemId == record.ItemId).ToArray();
            foreach (var old in sameItem.Take(Math.Max(0, sameItem.Length - 6))) list.Remove(old);
        }
        _session.SetProjectExtension("f27.outputs", PatternCoasterOutputsPayload(records));
    }
}
