/*
 * Finds Guids held by more than one distinct owner key and builds those owner keys. The key
 * helpers format Guids with "N" (32 hex digits, no hyphens) under the invariant culture, so the
 * same Guid always yields the same key text for the ordinal comparison in Cross. Conflict messages
 * use the first eight of those hex digits and join the owner descriptions.
 */
using System.Globalization;

namespace TorviNia.Core.Templates;

/// <summary>E03 编号池一条占用记录：哪个编号被哪个持有方（key + 种类 + 人话描述）登记。</summary>
public sealed record SplitCollarIdClaim(Guid Id, string ObjectKey, SplitCollarIdOwnerKind Kind, string Description);

/// <summary>E03 编号池一条跨持有冲突（spec §2.5）：同一编号被 ≥2 个不同 key 同时持有。</summary>
public sealed record SplitCollarIdConflict(Guid Id, IReadOnlyList<SplitCollarIdClaim> Claims)
{
    /// <summary>人话冲突描述（持有方描述以「与」连接）。</summary>
    public string Message => $"{Id.ToString("N", CultureInfo.InvariantCulture)[..8]} 同时属于 {string.Join("与", Claims.Select(c => c.Description))}";
}

/// <summary>E03 跨来源 Guid 编号池纳管（spec §2.5, P03.15）：发号 fail-closed、跨来源同编号快检、key 规范化。</summary>
public static class SplitCollarIdentityPool
{
    /// <summary>跨持有冲突快检：同一非空同编号登记 ≥2 个不同 ObjectKey -> 返一条冲突（Id 升序）。</summary>
    public static IReadOnlyList<SplitCollarIdConflict> Cross(IEnumerable<SplitCollarIdClaim> claims)
    {
        ArgumentNullException.ThrowIfNull(claims);
        // Empty ids are dropped, and each id's claims are deduplicated by ObjectKey, keeping the
        // first claim per key. For example, claims (A,"item:x"), (A,"item:x") and (A,"instance:y")
        // yield one conflict with two claims, while a key registered twice alone yields none.
        return claims.Where(c => c.Id != Guid.Empty)
            .GroupBy(c => c.Id)
            .Select(g => new SplitCollarIdConflict(
                g.Key,
                g.GroupBy(c => c.ObjectKey, StringComparer.Ordinal).Select(o => o.First()).ToList()))
            .Where(c => c.Claims.Count > 1)
            .OrderBy(c => c.Id)
            .ToList();
    }

    /// <summary>印记成员持有 key：<c>member:&lt;instanceId:N&gt;:&lt;role&gt;</c>。</summary>
    public static string PrintMemberKey(Guid instanceId, string role)
        => $"member:{instanceId.ToString("N", CultureInfo.InvariantCulture)}:{role}";

    /// <summary>购件成员持有 key：<c>purchased:&lt;instanceId:N&gt;:&lt;role&gt;</c>。</summary>
    public static string PurchasedKey(Guid instanceId, string role)
        => $"purchased:{instanceId.ToString("N", CultureInfo.InvariantCulture)}:{role}";

    /// <summary>声明本身持有 key：<c>instance:&lt;instanceId:N&gt;</c>。</summary>
    public static string InstanceKey(Guid instanceId)
        => $"instance:{instanceId.ToString("N", CultureInfo.InvariantCulture)}";

    /// <summary>零件实体持有 key：<c>item:&lt;itemId:N&gt;</c>。</summary>
    public static string ItemKey(Guid itemId)
        => $"item:{itemId.ToString("N", CultureInfo.InvariantCulture)}";
}
