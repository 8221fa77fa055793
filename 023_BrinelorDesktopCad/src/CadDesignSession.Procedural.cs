using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using TorviNia.Core.Templates.Engineering;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    public async Task DeleteProceduralItemAsync(Guid itemId, CancellationToken cancellationToken = default)
    {
        EnsureNoCommandCandidate();
        var source = Document;
        if (source.Procedural is not { } state) throw new InvalidOperationException("当前文档不包含生成物品依赖。");
        if (source.Items.Single(item => item.Id == itemId).IsLocked) throw new InvalidOperationException("锁定生成物品不能删除。");
        // Unlike DeleteItem, this method never creates a replacement item, so deleting the last
        // item is refused.
        if (Items.Count <= 1) throw new InvalidOperationException("文档必须至少保留一个物品。");
        if (state.Features.FirstOrDefault(feature => feature.ItemId == itemId) is not { } node) throw new InvalidOperationException("指定物品没有生成物品特征。");
        if (IsItemnameplateItem(source, node))
        {
            await DeleteNameplateItemAsync(source, state, itemId, node, cancellationToken);
            return;
        }
        if (IsDragGlasGlassItem(source, node))
        {
            UpdateDragGlasGlassInstance(source, state, itemId, glass: null, cancellationToken);
            return;
        }
        if (IsCircularFlange3DItem(source, node))
        {
            UpdateCircularFlange3DInstance(source, state, itemId, flange: null, cancellationToken);
            return;
        }
        // Bushing hosts and circular-flange hosts route their private features differently. Every
        // other generated item is treated as a circular flange chain here.
        var privateIds = (IsBushingHostItem(source, node) ? BushingRoutedFeatureIds(state, node.Id) : CircularFlangeRoutedFeatureIds(state, node.Id)).ToHashSet();
        if (privateIds.Count == 0) throw new InvalidOperationException("指定物品没有模板私有依赖链。");
        // A feature outside the private set that depends on a private feature would be left
        // dangling. The deletion is refused and those feature ids are listed instead.
        var sharedInputIds = state.Features.Where(feature => feature.Dependencies.Any(privateIds.Contains)).Select(feature => feature.Id).Except(privateIds).ToArray();
        if (sharedInputIds.Length > 0) throw new InvalidOperationException($"模板共享依赖仍被外部特征引用：{string.Join(", ", sharedInputIds)}。");
        // Surviving features are renumbered from 1 in their old order. For example, orders 1, 3
        // and 4 become 1, 2 and 3.
        var kept = state.Features.Where(feature => !privateIds.Contains(feature.Id)).OrderBy(feature => feature.Order).Select((f, i) => f with { Order = i + 1 }).ToArray();
        var remainingObjects = source.Objects.Where(obj => obj.ProceduralFeatureId is not { } gid || !privateIds.Contains(gid)).ToArray();
        var remainingObjectIds = remainingObjects.Select(obj => obj.Id).ToHashSet();
        // Groups are kept by matching their own Id against surviving object ids, so a group
        // survives only when an object with the same Id also survives. Members are then trimmed to
        // surviving objects.
        var remainingGroups = source.Groups.Where(group => remainingObjectIds.Contains(group.Id)).Select(group => group with { MemberObjectIds = group.MemberObjectIds.Where(remainingObjectIds.Contains).ToArray() }).ToArray();
        var remainingItems = source.Items.Where(item => item.Id != itemId).Select(item => item with
        {
            FeatureIds = item.FeatureIds.Where(id => !privateIds.Contains(id)).ToArray(),
            GroupIds = item.GroupIds.Where(id => remainingGroups.Any(group => group.Id == id)).ToArray()
        }).ToArray();
        var newState = new CadProceduralState(state.Version, kept, state.RootFeatureIds.Where(id => !privateIds.Contains(id)).ToArray());
        var request = source.ProceduralTemplateRequest is { } storedRequest ? InstantiationRequest(source, storedRequest, state, store: false) : null;
        // The document is rebuilt from the pruned state before anything is committed. A failed or
        // cancelled replay leaves the document unchanged.
        var revision = await ReplayDocumentAsync(request, newState, remainingItems, remainingObjects, remainingGroups, cancellationToken);
        CommitDeletion();
        return;

        void CommitDeletion() =>
            Commit(Document with
            {
                RevisionId = revision.RevisionId,
                Objects = revision.Objects,
                Items = revision.Items,
                Groups = revision.Groups,
                ProceduralTemplate = revision.ProceduralTemplate,
                ProceduralTemplateRequest = revision.ProceduralTemplateRequest,
                Brep = revision.Brep,
                Mesh = revision.Mesh,
                ManufacturingValidation = revision.ManufacturingValidation,
                ProceduralInvalidation = revision.ProceduralInvalidation,
                Procedural = revision.Procedural,
                ActiveItemId = remainingItems.Select(item => item.Id).Contains(ActiveItemId ?? itemId) ? (ActiveItemId == itemId ? remainingItems[0].Id : ActiveItemId) : remainingItems[0].Id,
            });
    }
    private async Task DeleteNameplateItemAsync(CadDocument source, CadProceduralState state, Guid itemId, CadFeatureNode node, CancellationToken cancellationToken)
    {
        if (source.ProceduralTemplateRequest is not { } stored || NameplateInstance.TryRead(source.ProceduralTemplateRequest) is not { } current) throw new InvalidOperationException("文档缺少铭牌实例化元数据。");
        // This has one entry per text item, in the same order as TextItemIds and Texts. Index i
        // matches across all three arrays.
        var textNodes = current.TextItemIds.Select((id, i) => state.Features.FirstOrDefault(feature => feature.ItemId == id)).ToArray();
        if (textNodes.Any(n => n is null)) throw new InvalidOperationException("铭牌文字特征不完整。");
        if (current.TextItemIds.Length <= 1) throw new InvalidOperationException("铭牌必须至少保留一个文字。");
        // Texts is filtered by the position of each TextItemIds entry, so the two arrays must have
        // equal length.
        var texts = current.Texts.Where((_, i) => current.TextItemIds[i] != itemId).ToArray();
        var parameters = new Dictionary<string, string>(current.Parameters, StringComparer.Ordinal) { ["text_count"] = texts.Length.ToString(CultureInfo.InvariantCulture) };
        // Text parameters are renumbered from 1 with no gaps. Removing text 2 of 3 moves the old
        // text 3 to text_2_*, and text_count becomes 2.
        for (var i = 0; i < texts.Length; i++) { var n = i + 1; parameters[$"text_{n}_content"] = texts[i].Content; parameters[$"text_{n}_rotation"] = texts[i].Rotation.ToString(CultureInfo.InvariantCulture); parameters[$"text_{n}_scale"] = texts[i].Scale.ToString(CultureInfo.InvariantCulture); }
        var ids = current.TextItemIds.Where(id => id != itemId).ToArray();
        // The replay state holds only the features of the remaining texts, and its single root is
        // the grid feature.
        var privateState = new CadProceduralState(state.Version, state.Features.Where(feature => feature != node && textNodes.Any(text => text != node && text!.Id == feature.Id)).OrderBy(feature => feature.Order).Select((feature, i) => feature with { Order = i + 1 }).ToArray(), ["nameplate_text_grid"]);
        var rebuildItems = source.Items.Where(item => item.ProceduralFeatureId == node.Id || ids.Contains(item.ProceduralFeatureId ?? item.Id)).ToArray();
        var remainingItems = source.Items.Where(item => item.Id != itemId).Select(item => item with { FeatureIds = item.FeatureIds.Where(id => id != node.Id).ToArray() }).ToArray();
        var remainingObjects = source.Objects.Where(obj => obj.ProceduralFeatureId != node.Id).ToArray();
        var remainingGroups = source.Groups.Where(group => remainingObjects.Any(obj => obj.Id == group.Id)).Select(group => group with { MemberObjectIds = group.MemberObjectIds.Where(id => remainingObjects.Any(obj => obj.Id == id)).ToArray() }).ToArray();
        var revision = await ReplayDocumentAsync(new InstantiationRequest(NameplateDefinition.TemplateId, NameplateDefinition.TemplateVersion, parameters, BuildNameplateReplayFonts(source, texts.Length)), privateState, remainingItems, remainingObjects, remainingGroups, cancellationToken, rebuildItems);
        // If the deleted text item was active, activation moves to the first item of the rebuilt
        // revision.
        Commit(source with { RevisionId = revision.RevisionId, Objects = revision.Objects, Items = revision.Items, Groups = revision.Groups, ProceduralTemplate = revision.ProceduralTemplate, ProceduralTemplateRequest = revision.ProceduralTemplateRequest, Brep = revision.Brep, Mesh = revision.Mesh, ManufacturingValidation = revision.ManufacturingValidation, ProceduralInvalidation = revision.ProceduralInvalidation, Procedural = revision.Procedural, ActiveItemId = ActiveItemId == itemId ? revision.Items[0].Id : ActiveItemId });
    }
}
