/*
 * Keeps a set of occupied Guids and issues new ones that avoid it. The constructor seeds the set
 * without Guid.Empty, and IsOccupied treats Empty as always taken, so Reserve never returns it.
 * Reserve records each issued id in both the occupied set and the Reserved list. Claim only adds
 * to the occupied set.
 */
namespace TorviNia.Core.Templates;

/// <summary>
/// E03 编号池（spec §3.7, P03.13）：已占用编号 + 撞号重试。
///
/// <para>显式编号（工作区重开 / 复制 / 导入、图纸 default 注入、同条件复用阻塞合并）
/// 直接调 <see cref="Claim"/> 登记；发号（<see cref="Reserve"/>）解决碰撞。发号器连续撞号
/// 必须失败，<b>绝不</b>静默复用已占用编号（宿主侧照旧保留编辑前快照）。</para>
/// </summary>
public sealed class SplitCollarIdPool
{
    /// <summary>最大撞号重试次数（用尽即失败，不静默复用已占用编号）。</summary>
    public const int MaxAttempts = 1024;

    private readonly HashSet<Guid> _occupied;
    private readonly Func<Guid> _generator;
    private readonly List<Guid> _reserved = [];

    /// <summary>以已占用集合与发号器创建编号池；<c>Guid.Empty</c> 不计入已占用集合。</summary>
    public SplitCollarIdPool(IEnumerable<Guid> occupied, Func<Guid>? generator = null)
    {
        ArgumentNullException.ThrowIfNull(occupied);
        // ToHashSet also collapses duplicate seed ids.
        _occupied = occupied.Where(id => id != Guid.Empty).ToHashSet();
        _generator = generator ?? Guid.NewGuid;
    }

    /// <summary>本池发号过的编号（按发号顺序，用于宿主回退计数与失败清理）。</summary>
    public IReadOnlyList<Guid> Reserved => _reserved;

    /// <summary>编号是否已被占用（<c>Guid.Empty</c> 视为占用）。</summary>
    public bool IsOccupied(Guid id) => id == Guid.Empty || _occupied.Contains(id);

    /// <summary>发一个未被占用的新编号并登记；连续撞号则失败。</summary>
    public Guid Reserve()
    {
        // A generator that keeps returning occupied ids, for example a constant Guid, fails after
        // exactly 1024 calls instead of reusing one.
        for (var attempt = 0; attempt < MaxAttempts; attempt++)
        {
            var candidate = _generator();
            if (!IsOccupied(candidate))
            {
                _occupied.Add(candidate);
                _reserved.Add(candidate);
                return candidate;
            }
        }

        throw new InvalidOperationException("E03 编号池：发号器连续撞号，不能分配新编号（不静默复用已占用编号）");
    }

    /// <summary>登记一个显式编号（工作区重开 / 复制 / 导入 / default 注入）；<c>Guid.Empty</c> 忽略。</summary>
    public void Claim(Guid id)
    {
        if (id != Guid.Empty)
        {
            // Claiming an id that is already held is a no-op. A claimed id is skipped by later
            // Reserve calls but never appears in Reserved.
            _occupied.Add(id);
        }
    }
}
