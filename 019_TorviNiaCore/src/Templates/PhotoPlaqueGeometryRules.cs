/*
 * Holds the geometry rule number this binary generates with, and lets tests replace it for one
 * async flow. With no override, Current is 1, only rule 1 is known, Epoch is 0 and Variant returns
 * the mesh unchanged. UseForTests stores a Table in an AsyncLocal and returns a disposable that
 * puts back the earlier table, so nested overrides unwind in dispose order.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static class PhotoPlaqueGeometryRules
{
    private static readonly AsyncLocal<Table?> Override = new();

    private sealed record Table(
        int Current, IReadOnlySet<int> Known,
        Func<int, string, CadMeshData, CadMeshData>? Variant);

    /// <summary>二进制里生成代码使用的规则号。</summary>
    public static int Current => Override.Value?.Current ?? 1;

    /// <summary>磁盘上记录的规则号是否属于这一份二进制。</summary>
    public static bool IsKnown(int rule)
    {
        var table = Override.Value;
        return table is null ? rule == 1 : table.Known.Contains(rule);
    }

    /// <summary>识别/应用锚点的键：规则号加各记录实际属于的规则。</summary>
    public static int Epoch
    {
        get
        {
            var table = Override.Value;
            // The known set is sorted first, so the same rules given in any order yield one key;
            // string hashes are randomized per process, so this value only compares within one
            // run.
            return table is null ? 0 : HashCode.Combine(
                table.Current, string.Join(',', table.Known.Order()));
        }
    }

    /// <summary>测试夹具。只改当前异步上下文，并在释放时还原。</summary>
    public static IDisposable UseForTests(
        int current, IReadOnlyList<int> known,
        Func<int, string, CadMeshData, CadMeshData>? variant = null)
    {
        var before = Override.Value;
        // Current is always added to Known, so IsKnown(current) holds even when the list omits it;
        // duplicates collapse in the set.
        Override.Value = new Table(current, known.Append(current).ToHashSet(), variant);
        return new Restore(() => Override.Value = before);
    }

    private sealed class Restore(Action action) : IDisposable
    {
        public void Dispose() => action();
    }

    /// <summary>
    /// 生成时的扰动钩子：每条规则的实现合成记录规则号不一样的网格，
    /// 用来从磁盘确定这份二进制生成的是哪条规则——不靠别的版本要来样本。
    /// 生产恒等。
    /// </summary>
    public static CadMeshData Variant(int rule, string role, CadMeshData mesh)
        => Override.Value?.Variant?.Invoke(rule, role, mesh) ?? mesh;
}
