/*
 * Drops the current slicing artifact only when the input was both committed and changed.
 * TryInvalidateArtifact validates its arguments, then invokes the callback with the reason and
 * reports whether it ran.
 */
namespace Brinelor.Desktop.App.ViewModels;

internal static class SlicingGestureArtifactPolicy
{
    /// <summary>
    /// 仅在提交切片输入变化后失效当前产物。
    /// </summary>
    public static bool ShouldInvalidateArtifact(
        bool committed,
        bool changed)
    {
        return committed && changed;
    }

    /// <summary>
    /// 按预提交切片输入的提交结果与输入指纹变化判断并失效产物。
    /// </summary>
    public static bool TryInvalidateArtifact(
        bool committed,
        bool changed,
        string reason,
        Action<string> invalidateArtifact)
    {
        // Validation happens even when nothing would be invalidated.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        ArgumentNullException.ThrowIfNull(invalidateArtifact);
        if (!ShouldInvalidateArtifact(committed, changed))
        {
            return false;
        }

        invalidateArtifact(reason);
        return true;
    }
}
