using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Editing;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.BearingHousing;
using Brinelor.Desktop.Cad;
using TorviNia.HostContracts;

namespace Brinelor.Desktop.App.ViewModels;

// RecordBearingHousingOutputs (moved unchanged from CadEditorViewModel.27.cs): its only caller is 502.cs ConfirmCadOutputAsync,
// which is left out (called nowhere; the live confirm is CadOutput.cs ConfirmCadOutputPreviewCoreAsync). It needs
// BearingHousingManifestFor, which no part has (the Bushing/SplitCollar forms are BushingManifestFor / SplitCollarManifestFor).
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// 보낸 Item마다 현재 출력 맥락을 이력에 기록한다. 추천 자세 여부로 묶어 맥락을 만들고,
    /// 문서에 더 없는 인스턴스의 이력은 지우며, Item마다 최근 6개만 남긴다.
    /// 읽기 전용 세션이거나 기록할 것이 없으면 아무것도 쓰지 않는다.
    /// </summary>
    private void RecordBearingHousingOutputs(CadDocument document, IReadOnlyList<Guid> ids,
        CadOutputIntent intent, IReadOnlyCollection<Guid> recommendedItems,
        BearingHousingOutputDevice device, string? exportPath = null)
    {
        if (_session.IsReadOnly)
        {
            return;
        }

        var instances = CadDesignSession.LocatePartSets(document)
            .Where(x => x.Instance.TemplateId == "engineering-parts.bearing-housing")
            .Select(x => x.Instance)
            .ToArray();
        var recorded = new List<(Guid InstanceId, BearingHousingOutputEntry Entry)>();
        // A single timestamp is shared by every entry and the manifest of one call. This keeps
        // entries from the same send recognisable as one batch.
        var recordedAt = DateTimeOffset.UtcNow;
        var sentToSlice = intent == CadOutputIntent.SendToSlice;
        foreach (var instance in instances)
        {
            var outputs = instance.Outputs.Where(o => ids.Contains(o.ItemId)).ToArray();
            if (outputs.Length == 0)
            {
                continue;
            }

            // Items are split by whether they use the recommended pose. One instance can therefore
            // produce up to two contexts, one for manufacturing and one for edit mode, and each
            // role is recorded under its group's context.
            foreach (var group in outputs.GroupBy(o => recommendedItems.Contains(o.ItemId)))
            {
                var context = BearingHousingOutputContextFor(instance,
                    [.. group.Select(o => o.Role)], group.Key, device, document);
                if (context is null)
                {
                    continue;
                }

                foreach (var output in group)
                {
                    recorded.Add((instance.InstanceId, BearingHousingOutputContext.Entry(context,
                        output.Role, instance.ResultVersion, output.Revision ?? 1,
                        instance.GeneratorVersion, sentToSlice, recordedAt,
                        output.ItemId.ToString("N"))));
                }
            }
        }

        // If no group produced a context, the stored extension is left untouched. No manifest is
        // written and no stale history is pruned.
        if (recorded.Count == 0)
        {
            return;
        }

        var history = ReadBearingHousingOutputs();
        var live = CadDesignSession.LocatePartSets(_session.Document)
            .Select(x => x.Instance.InstanceId)
            .ToHashSet();
        // Pruning is checked against the session document, not the document passed in. Any
        // instance no longer there loses its whole history on this write, including instances that
        // are not part of this send.
        foreach (var stale in history.Keys.Where(k => !live.Contains(k)).ToArray())
        {
            history.Remove(stale);
        }

        foreach (var (instanceId, entry) in recorded)
        {
            if (!history.TryGetValue(instanceId, out var entries))
            {
                history[instanceId] = entries = new List<BearingHousingOutputEntry>();
            }

            entries.Add(entry);
            // Trimming counts entries per item, not per instance. This lets several items of one
            // instance share a list without pushing out each other's history.
            var sameItem = entries.Where(r => r.Item == entry.Item).ToArray();
            foreach (var old in sameItem.Take(Math.Max(0, sameItem.Length - 6)))
            {
                // Only the newest six entries per item survive. With eight entries for one item,
                // the two oldest are removed; with six or fewer, Math.Max yields zero and nothing
                // is removed.
                entries.Remove(old);
            }
        }

        _session.SetProjectExtension(BearingHousingOutputsKey,
            BearingHousingOutputsPayload(history,
                BearingHousingManifestFor(document, ids, intent, recommendedItems, device, exportPath, recordedAt)));
    }
}
