/*
 * Exception whose message says that objects of a frozen item cannot be copied to the clipboard or
 * saved as a custom shape, with one wording per policyOnly value. IsRestricted decides whether a
 * design item is restricted. RestrictedOwner maps the chosen object ids to their ItemIds and
 * applies IsRestricted to the matching items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Models;

namespace TorviNia.Core.Models;

/// <summary>冻结零件的制造输出限制不随几何数据可靠保留，故在下列"脱离物品"的入口上拒绝（不可向下遗忘限制）。</summary>
public sealed class CadFrozenRestrictionException : InvalidOperationException
{
    public CadFrozenRestrictionException(string itemName) : this(itemName, false)
    {
    }

    public CadFrozenRestrictionException(string itemName, bool policyOnly) : base(policyOnly
        ? $"「{itemName}」是工程零件模板的冻结件（E/J 产品尺寸政策与模板来源随物品保存）：其中的对象不能复制到剪贴板或另存为我的形状（脱离物品后政策无法随几何可靠保留）"
        : $"「{itemName}」带有冻结时保留的制造输出限制：其中的对象不能复制到剪贴板或另存为我的形状（限制无法随几何可靠保留）")
    {
        ItemName = itemName;
        PolicyOnly = policyOnly;
    }

    public string ItemName { get; }
    public bool PolicyOnly { get; }

    /// <summary>冻结件仍承载必须随形状保存的制造限制，或其 E/J 尺寸会影响用户确认重算；只有
    /// 明确不属于任何已声明产品尺寸/容差政策的 H/M 内容件不配受此限制。</summary>
    public static bool IsRestricted(CadDesignItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // An item is restricted only when it has a FrozenTemplate and at least one of these holds:
        // it has restrictions, it has source conditions, or the size policy applies to its
        // template id. Null collections count as empty.
        return item.FrozenTemplate is { } frozen
            && (frozen.ManufacturingRestrictions?.Count > 0 ||
                frozen.SourceConditions?.Count > 0 ||
                TorviNia.Core.Templates.Engineering.EngineeringSizePolicy.AppliesTo(frozen.TemplateId));
    }

    /// <summary>被所选对象触及的冻结件（其对象 ItemId 命中被选集）若带制造输出限制则返回；用于复制/另存为的入口自检。</summary>
    public static CadDesignItem? RestrictedOwner(CadDocument document, IEnumerable<Guid> objectIds)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(objectIds);
        // With a null or empty item list there can be no owner, so the method returns null.
        if (document.Items is not { Count: > 0 } items)
            return null;
        var ids = objectIds.ToHashSet();
        var owners = document.Objects
            .Where(o => ids.Contains(o.Id) && o.ItemId is not null)
            .Select(o => o.ItemId!.Value)
            .ToHashSet();
        // Returns the first restricted owner in Items order; ids that match no object are ignored.
        return items.FirstOrDefault(i => owners.Contains(i.Id) && IsRestricted(i));
    }
}
