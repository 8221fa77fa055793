/*
 * Limits recovery copies to 32 and 512 MiB, refusing to stage another copy unless roughly 50 MiB
 * of headroom remains.
 */
namespace TorviNia.Core.Services;

/// <summary>恢复副本上限；尽量预留同级原子替换暂存空间，避免最后一份旧副本删除后保存失败。</summary>
public static class CadRecoveryRetentionPolicy
{
    public const int MaximumCopies = 32;
    public const long MaximumBytes = 512L * 1024 * 1024;

    /// <summary>保证还能先创建一份完整副本；若保守估计无法复制，则要求人工处置而非自动删除唯一旧版本。</summary>
    public static void EnsureCanStage(int existingCopies, long existingBytes)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(existingCopies);
        ArgumentOutOfRangeException.ThrowIfNegative(existingBytes);
        // Example: 31 copies totalling 462 MiB pass, but one more byte or a 32nd copy throws.
        if (existingCopies >= MaximumCopies || existingBytes > MaximumBytes - 50L * 1024 * 1024)
            throw new IOException("恢复副本已达到保留上限，请先在设计记录中恢复或明确删除不需要的副本。");
    }
}
