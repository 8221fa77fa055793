/*
 * Reports check rule 2 unless a test has overridden it for the current async flow; disposing the
 * returned handle puts the earlier value back.
 */
using System.Threading;

namespace TorviNia.Core.Templates;

/// <summary>血槽中心线检查的历史规则。CCC-004 的通过标准发生过变化；
/// 新建草稿永远使用当前规则，只有明确固定旧规则的旧草稿按自己的规则重算。</summary>
public static class CookieCutterCheckRules
{
    private static readonly AsyncLocal<int?> Override = new();
    public static int Current => Override.Value ?? 2;

    public static IDisposable UseForTests(int rule)
    {
        // The prior value is captured so that nested overrides unwind in reverse order.
        var before = Override.Value;
        Override.Value = rule;
        return new Restore(() => Override.Value = before);
    }
    private sealed class Restore(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}
