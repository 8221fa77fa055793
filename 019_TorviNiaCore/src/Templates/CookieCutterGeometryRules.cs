/*
 * Reports the current forming rule and which rules are known, with rule 1 the only one by default.
 * A test may swap in a rule table for the current async flow and restore the previous table by
 * disposing the returned handle.
 */
using System.Collections.Generic;
using System.Linq;

namespace TorviNia.Core.Templates;

/// <summary>成型方式的历史规则。新建草稿使用 Current；只有明确固定到
/// 旧规则的旧草稿才用自己记录的 rule 重算，绝不套用无关默认值。</summary>
public static class CookieCutterGeometryRules
{
    private static readonly AsyncLocal<Table?> Override = new();
    public static int Current => Override.Value?.Current ?? 1;
    public static bool IsKnown(int rule)
    {
        var table = Override.Value;
        // With no override, only rule 1 counts as known. With an override, membership in the
        // table's set decides.
        return table is null ? rule == 1 : table.Known.Contains(rule);
    }

    /// <summary>规则身份与规则表指纹。缓存、比较、自动重算都用它避免新旧
    /// 成型方式共享同一份“未使用”答案。</summary>
    public static int Epoch
    {
        get
        {
            var table = Override.Value;
            // The known rules are sorted before joining, so the fingerprint does not depend on set
            // order. HashCode.Combine is seeded per process, so this value only compares within
            // one run.
            return table is null ? 0 :
                HashCode.Combine(table.Current, string.Join(',', table.Known.Order()));
        }
    }

    public static IDisposable UseForTests(int current, IReadOnlyList<int> known)
    {
        ArgumentNullException.ThrowIfNull(known);
        var before = Override.Value;
        // The current rule is added to the known set, and duplicates collapse. For example,
        // current 2 with known [1,1] gives the set {1,2}, so IsKnown(Current) is true.
        Override.Value = new Table(current, known.Append(current).ToHashSet());
        return new Restore(() => Override.Value = before);
    }

    private sealed record Table(int Current, IReadOnlySet<int> Known);
    private sealed class Restore(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}
