/*
 * Supplies the current geometry rule number and checks whether a rule number is accepted,
 * defaulting to 1 and {1}. A test scope can swap in its own table through an AsyncLocal, so the
 * override follows the async flow rather than the thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace TorviNia.Core.Templates;

/// <summary>
/// 幾何規則番号のテーブル。
/// 現行 Current ≡ 1、既知集合 ≡ {1}。
/// テスト用フックは UseForTests のみ。本番コードから切替えない。
/// </summary>
public static class BearingHousingGeometryRules
{
    private sealed record Table(int Current, IReadOnlySet<int> Known);

    /// <summary>AsyncLocal：スレッド間漏れ抑止。テストは UseForTests で入る。</summary>
    private static readonly AsyncLocal<Table?> Override = new();

    /// <summary>現在の幾何規則番号。基本は 1。</summary>
    public static int Current => Override.Value?.Current ?? 1;

    /// <summary>受理し得る規則番号か。基本は {1}。</summary>
    public static bool IsKnown(int rule)
    {
        var t = Override.Value;
        return t is null ? rule == 1 : t.Known.Contains(rule);
    }

    /// <summary>テスト用のみ。using を抜けたら必ず復元する。</summary>
    public static IDisposable UseForTests(int current, IReadOnlyList<int> known)
    {
        ArgumentNullException.ThrowIfNull(known);
        var before = Override.Value;
        // Appending current keeps the current rule in the known set, and duplicates collapse:
        // UseForTests(2, [1]) gives Known {1, 2}.
        Override.Value = new Table(current, known.Append(current).ToHashSet());
        // Restores the captured prior value, so nested scopes unwind correctly when disposed in
        // reverse order.
        return new Restore(() => Override.Value = before);
    }

    private sealed class Restore(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}
