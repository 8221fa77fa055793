/*
 * Deletes a batch of items as one unit. The work runs on a separate session built from the current
 * document. Each target goes to the set, multi-output template, procedural or plain deletion path.
 * The result is committed only if the live document was not replaced in the meantime, and any
 * exception leaves the live document uncommitted.
 */
namespace Brinelor.Desktop.Cad;

using System.Text.Json;
using TorviNia.Core.Editing;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;

public sealed partial class CadDesignSession
{
    public async Task DeleteItemsAsync(IEnumerable<Guid> itemIds, CancellationToken cancellationToken)
    {
        CadDocument before = Document;
        Guid[] targets = ValidateItemBatch(itemIds, false);
        // Deletions run against this copy session, so a throw partway through leaves the live
        // document untouched.
        CadDesignSession session = CreateItemBatchSession(before);
        var handledPartSets = new List<Guid>();
        foreach (Guid id in targets)
        {
            // An earlier deletion in the batch, such as a whole set or template, may already have
            // removed this item.
            if (session.Items.All(x => x.Id != id)) continue;
            CadProceduralState? proceduralState = session.Document.Procedural;
            // SingleOrDefault throws if more than one node claims the item as an output.
            CadMultiOutputTemplateInstance? multi = proceduralState?.Program.Nodes.Select(node => node.MultiTemplate)
                .SingleOrDefault(template => template?.Outputs.Any(output => output.ItemId == id) == true);
            CadProceduralState? partSetState = session.Document.Procedural;
            CadPartSetTemplateInstance? partSet = partSetState?.Program.Nodes.Select(node => node.PartSetTemplate)
                .SingleOrDefault(template => template?.Outputs.Any(output => output.ItemId == id) == true);
            if (partSet is not null)
            {
                // Every output of a set is a required member: a set is deleted here only when the
                // batch selects all of its members.
                // 套件的必需成员不能被单件删除路径制造成“被禁用但仍代表真值”的残留。
                // 删除边界必须先询问覆盖删除还是转为普通物品，再以原子事务选择其中一条完整路径。
                if (partSet.Outputs.Any(output => !targets.Contains(output.ItemId)))
                {
                    throw new InvalidOperationException("删除套件的必需成员需要确认：删除整套，或整套转为普通物品后仅删除所选件。");
                }
                handledPartSets.Add(partSet.InstanceId);
                await session.DeleteTemplateSetAsync(partSet.InstanceId, cancellationToken).ConfigureAwait(false);
            }
            else if (multi is not null)
            {
                await session.DeleteInternalTwinBlockAsync(multi.InstanceId, cancellationToken).ConfigureAwait(false);
            }
            else if (session.Document.Procedural is not null)
            {
                await session.DeleteProceduralItemAsync(id, cancellationToken).ConfigureAwait(false);
            }
            else session.DeleteItem(id);
        }
        cancellationToken.ThrowIfCancellationRequested();
        // Awaited steps may let another commit replace Document; comparing references detects that
        // and discards the batch.
        if (!ReferenceEquals(before, Document)) throw new InvalidOperationException("删除期间工程已变化，整套结果未提交。");
        foreach (Guid instanceId in handledPartSets)
        {
            EnsurePartSetReady(instanceId);
        }
        // All deletions become one commit, recorded as a human edit.
        Commit(session.Document, changeSource: "human");
    }
}
