/*
 * Copies a batch of items, or a whole template instance, and commits the result only if the
 * document was not replaced meanwhile. AdvanceInternalMultiExampleAsync copies the multi-output
 * template that holds an item and returns the copy of that item's output. CopyItemsAsync works on
 * a batch session built from a snapshot of Document, picks a copy route per item and builds a map
 * from old to new ids. It then recreates assembly connections whose two ends were both copied,
 * validates the assembly, and commits.
 */
using System.Linq;
using TorviNia.Core.Models;
using TorviNia.Core.Editing;
using TorviNia.Core.Templates;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    public async Task<Guid> AdvanceInternalMultiExampleAsync(
        Guid itemId,
        CancellationToken cancellationToken = default)
    {
        // SingleOrDefault throws if several nodes hold this item; no match, or no procedural
        // program, ends in the exception below.
        var definitions = Document.Procedural?.Program.Nodes
            .SingleOrDefault(
                node => node.MultiTemplate.Outputs.Any(output => output.ItemId == itemId))
            ?? throw new InvalidOperationException("所选物品不属于内部多输出模板。");

        // The output key is what links an output to its counterpart in the copied template.
        var key = definitions.MultiTemplate.Outputs.Single(
            output => output.ItemId == itemId).Key;
        var copied = await CopyInternalTwinBlockAsync(
            definitions.MultiTemplate.InstanceId,
            cancellationToken);
        // The copy is looked up in Document after the await, so the copied instance must already
        // be in the current document.
        var copy = Document.Procedural!.Program.Nodes.Single(
            node => node.MultiTemplate.InstanceId == copied)
            .MultiTemplate.Outputs.Single(output => output.Key == key);
        return copy.ItemId;
    }

    public async Task<IReadOnlyList<Guid>> CopyItemsAsync(
        IEnumerable<Guid> itemIds,
        CancellationToken cancellationToken = default)
    {
        var document = Document;
        var ids = ValidateItemBatch(itemIds);
        var session = CreateItemBatchSession(document);
        var mapping = new Dictionary<Guid, Guid>();
        var result = new List<Guid>();
        foreach (var id in ids)
        {
            // Skips ids already mapped, such as a second output of a template that was copied as a
            // whole.
            if (mapping.ContainsKey(id)) continue;
            var templateInstance = document.Procedural?.Program.Nodes
                .Select(node => node.PartSetTemplate)
                .SingleOrDefault(template => template.Outputs.Any(output => output.ItemId == id));
            if (templateInstance is not null)
            {
                // result holds source part-set instance ids; they are passed to EnsurePartSetReady
                // before commit.
                result.Add(templateInstance.InstanceId);
                // Trailing digits are trimmed from the suite name, e.g. "Frame12" becomes "Frame",
                // so NextPartSetName gets the base name.
                var duplicateTemplate = await session.CopyPartSetAsync(
                    templateInstance.InstanceId,
                    session.NextPartSetName(
                        new string(templateInstance.SuiteName.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9'))),
                    cancellationToken);
                // Outputs are paired by Role, so Single throws if the copy has none or several
                // outputs with a role.
                foreach (var output in templateInstance.Outputs)
                    mapping.Add(
                        output.ItemId,
                        duplicateTemplate.Outputs.Single(other => other.Role == output.Role).ItemId);
                continue;
            }
            // Ids before this copy; used below to find the template whose outputs are new.
            var oldIds = session.Items.Select(item => item.Id).ToHashSet();
            Guid copiedId;
            if (session.Document.Assembly?.Occurrences.Any(
                    occurrence => occurrence.Id == id) == true)
            {
                copiedId = await session.CopyAssemblyPartAsync(id, cancellationToken);
            }
            else if (session.Document.Procedural is not null ||
                session.Document.Assembly is not null)
            {
                copiedId = await session.CopyProceduralItemAsync(id, cancellationToken);
            }
            else
            {
                copiedId = session.CopyItem(id).Id;
            }
            // Membership is checked in the original document, not the session's.
            var multiTemplate = document.Procedural?.Program.Nodes
                .Select(node => node.MultiTemplate)
                .SingleOrDefault(template => template.Outputs.Any(output => output.ItemId == id));
            if (multiTemplate is null)
            {
                mapping.Add(id, copiedId);
                continue;
            }
            // The new template is the only one with an output absent from oldIds; Single throws on
            // zero or several.
            var copiedTemplate = session.Document.Procedural!.Program.Nodes
                .Select(node => node.MultiTemplate)
                .Single(template => template.Outputs.Any(output => !oldIds.Contains(output.ItemId)));
            foreach (var output in multiTemplate.Outputs)
                mapping.Add(
                    output.ItemId,
                    copiedTemplate.Outputs.Single(other => other.Key == output.Key).ItemId);
        }

        var copiedDocument = session.Document;
        // Connections are rebuilt only when both the original and the copy have an assembly.
        if (document.Assembly is { } beforeAssembly && copiedDocument.Assembly is { } copiedAssembly)
        {
            // Kept only if both ends were copied: a link from A to B with only A copied is
            // dropped.
            var connections = beforeAssembly.Connections.Where(
                    connection => mapping.ContainsKey(connection.ParentId) &&
                        mapping.ContainsKey(connection.ChildId))
                .ToArray();
            // Each anchor id gets one new id, so connections sharing an anchor still share its
            // copy.
            var anchorIds = connections
                .SelectMany(connection => new[]
                {
                    connection.ParentAnchorId,
                    connection.ChildAnchorId
                })
                .Where(id => id is not null)
                .Select(id => id!.Value)
                .Distinct()
                .ToDictionary(id => id, _ => Guid.NewGuid());
            copiedDocument = copiedDocument with
            {
                Assembly = copiedAssembly with
                {
                    Anchors = copiedAssembly.Anchors.Concat(
                        beforeAssembly.Anchors
                            .Where(anchor => anchorIds.ContainsKey(anchor.Id))
                            .Select(anchor => anchor with { Id = anchorIds[anchor.Id] })).ToArray(),
                    Connections = copiedAssembly.Connections.Concat(
                        connections.Select(connection => connection with
                        {
                            Id = Guid.NewGuid(),
                            ParentId = mapping[connection.ParentId],
                            ChildId = mapping[connection.ChildId],
                            ParentAnchorId = connection.ParentAnchorId is null
                                ? null : anchorIds[connection.ParentAnchorId.Value],
                            ChildAnchorId = connection.ChildAnchorId is null
                                ? null : anchorIds[connection.ChildAnchorId.Value]
                        })).ToArray()
                }
            };
            // Validation runs before anything is committed, so a bad assembly leaves Document
            // untouched.
            TorviNia.Core.Editing.CadAssemblyService.Validate(copiedDocument);
        }
        cancellationToken.ThrowIfCancellationRequested();
        // Any change to Document during the awaits discards the whole batch.
        if (!ReferenceEquals(document, Document))
            throw new InvalidOperationException("复制期间工程已变化，整套结果未提交。");
        foreach (var partSetId in result) EnsurePartSetReady(partSetId);
        Commit(copiedDocument, null, "human", null, null, false);
        // Returns new ids for every mapped source item, including all outputs of copied templates.
        return mapping.Values.ToArray();
    }
}
