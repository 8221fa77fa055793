namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// 擦料塔拖拽事务，统一管理位置记录与覆盖值保存。
/// </summary>
internal sealed record PrimeTowerMoveTransaction(
    bool HadXOverride,
    string XOverride,
    bool HadYOverride,
    string YOverride,
    double StartX,
    double StartY)
{
    /// <summary>
    /// 擦料塔 X 坐标覆盖键。
    /// </summary>
    private const string XKey = "wipe_tower_x";

    /// <summary>
    /// 擦料塔 Y 坐标覆盖键。
    /// </summary>
    private const string YKey = "wipe_tower_y";

    /// <summary>
    /// XY 平面位置的拖拽变化保存阈值（mm）。
    /// </summary>
    private const double PositionTolerance = 1e-6;

    /// <summary>
    /// 保存移动前的擦料塔 X 覆盖状态。
    /// </summary>
    public bool HadXOverride { get; init; } = HadXOverride;

    /// <summary>
    /// 保存移动前的擦料塔 X 覆盖值。
    /// </summary>
    public string XOverride { get; init; } = XOverride;

    /// <summary>
    /// 保存移动前的擦料塔 Y 覆盖状态。
    /// </summary>
    public bool HadYOverride { get; init; } = HadYOverride;

    /// <summary>
    /// 保存移动前的擦料塔 Y 覆盖值。
    /// </summary>
    public string YOverride { get; init; } = YOverride;

    /// <summary>
    /// 移动开始时擦料塔 X 毫米坐标。
    /// </summary>
    public double StartX { get; init; } = StartX;

    /// <summary>
    /// 移动开始时擦料塔 Y 毫米坐标。
    /// </summary>
    public double StartY { get; init; } = StartY;

    /// <summary>
    /// 从当前覆盖集合捕获移动事务的起始状态。
    /// </summary>
    public static PrimeTowerMoveTransaction Capture(
        IReadOnlyDictionary<string, string> overrides,
        double startX,
        double startY)
    {
        ArgumentNullException.ThrowIfNull(overrides);
        // Whether each key existed is recorded separately from its value, so Restore can tell an
        // absent key from one holding a value.
        return new PrimeTowerMoveTransaction(
            overrides.TryGetValue(XKey, out var xOverride),
            xOverride,
            overrides.TryGetValue(YKey, out var yOverride),
            yOverride,
            startX,
            startY);
    }

    /// <summary>
    /// 判断结束坐标相对事务起点是否需要保存擦料塔覆盖。
    /// </summary>
    public bool HasPositionChanged(double x, double y)
    {
        // Any move larger than 1e-6 mm on either axis counts as a change. Smaller differences are
        // treated as float noise from the drag.
        return Math.Abs(x - StartX) > PositionTolerance ||
            Math.Abs(y - StartY) > PositionTolerance;
    }

    /// <summary>
    /// 按边界对称保存或恢复 X/Y 擦料塔覆盖。
    /// </summary>
    public bool Complete(
        IDictionary<string, string> overrides,
        double x,
        double y)
    {
        ArgumentNullException.ThrowIfNull(overrides);
        // An unchanged position puts back the overrides from before the drag, so a click without
        // movement leaves the settings as they were. A changed position leaves the dictionary to
        // the caller.
        var changed = HasPositionChanged(x, y);
        if (!changed)
        {
            Restore(overrides);
        }

        return changed;
    }

    /// <summary>
    /// 恢复事务开始前的擦料塔覆盖状态。
    /// </summary>
    public void Restore(IDictionary<string, string> overrides)
    {
        ArgumentNullException.ThrowIfNull(overrides);
        RestoreValue(overrides, XKey, HadXOverride, XOverride);
        RestoreValue(overrides, YKey, HadYOverride, YOverride);
    }

    private static void RestoreValue(
        IDictionary<string, string> overrides,
        string key,
        bool existed,
        string value)
    {
        // A key that existed gets its old value back; a key that did not exist is removed,
        // including any override the drag added.
        if (existed)
        {
            // Existing overrides are expected to have a non-null value; a null here means the
            // captured state does not match and restoring fails loudly.
            overrides[key] = value ??
                throw new InvalidOperationException("已存在的擦料塔覆盖缺少原始值。");
            return;
        }

        overrides.Remove(key);
    }
}
