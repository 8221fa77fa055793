/*
 * Turns a LayoutContext into a LayoutDecision. It validates the window and hinge sizes, gives
 * phones a panel-free layout picked by orientation, and for tablets and foldables chooses wide or
 * narrow and sizes the object panel. The only state is the threshold set at construction, so one
 * instance can serve any number of Resolve calls.
 */
namespace TorviNia.Core.Layout;

/// <summary>将窗口几何与设备类别集中转换为显式宽度状态，视觉树不再做任何隐式切换决策。</summary>
public sealed class DeviceLayoutPolicy
{
    private const double TabletWideThreshold = 720;
    /// <summary>
    /// This constant is not affected by the test constructor. A foldable 650 dp wide counts as
    /// wide, while a tablet at 650 dp stays narrow.
    /// </summary>
    private const double FoldableWideThreshold = 600;
    private readonly double _tabletWideThreshold;

    /// <summary>创建使用生产阈值（720dp）的布局策略。</summary>
    public DeviceLayoutPolicy() : this(TabletWideThreshold)
    {
    }

    /// <summary>创建自定义宽屏阈值的布局策略（主要用于单元测试边界覆盖）。</summary>
    internal DeviceLayoutPolicy(double tabletWideThreshold)
    {
        _tabletWideThreshold = tabletWideThreshold;
    }

    /// <summary>根据窗口几何与设备类别输出布局决策；尺寸非法时抛出参数异常。</summary>
    /// <param name="context">布局上下文。</param>
    /// <returns>布局决策。</returns>
    public LayoutDecision Resolve(LayoutContext context)
    {
        if (!double.IsFinite(context.WindowWidth) || context.WindowWidth <= 0)
            throw new ArgumentOutOfRangeException(nameof(context), "窗口宽度必须为有限正数。");
        if (!double.IsFinite(context.WindowHeight) || context.WindowHeight <= 0)
            throw new ArgumentOutOfRangeException(nameof(context), "窗口高度必须为有限正数。");
        // A negative hinge width passes this check and becomes 0 in the result.
        if (!double.IsFinite(context.HingeWidth))
            throw new ArgumentOutOfRangeException(nameof(context), "铰链宽度必须为有限数值。");

        if (context.DeviceKind == DeviceKind.Phone)
        {
            // A square window counts as portrait.
            var landscape = context.WindowWidth > context.WindowHeight;
            return new LayoutDecision(
                Mode: landscape ? LayoutMode.PhoneLandscape : LayoutMode.PhonePortrait,
                UseTabletInformationArchitecture: false,
                ShowPersistentObjectPanel: false,
                UseSideToolbar: landscape,
                PersistentObjectPanelWidth: 0,
                HingeAvoidanceWidth: 0);
        }

        // && binds tighter than ||, so the 600 dp rule applies only to foldables.
        var wide = context.WindowWidth >= _tabletWideThreshold
            || context.DeviceKind == DeviceKind.Foldable && context.WindowWidth >= FoldableWideThreshold;
        var portraitReadableList = context.DeviceKind == DeviceKind.Tablet
            && context.WindowHeight > context.WindowWidth;
        // A portrait tablet 800 dp wide gets 800 × 0.38 = 304, clamped to 303. A landscape window
        // 1000 dp wide gets 1000 × 0.27 = 270, which is inside 186–303 and kept.
        return new LayoutDecision(
            Mode: wide ? LayoutMode.TabletWide : LayoutMode.TabletNarrow,
            UseTabletInformationArchitecture: true,
            ShowPersistentObjectPanel: wide,
            UseSideToolbar: true,
            PersistentObjectPanelWidth: wide
                ? portraitReadableList
                    ? Math.Clamp(context.WindowWidth * 0.38, 260, 303)
                    : Math.Clamp(context.WindowWidth * 0.27, 186, 303)
                : 0,
            HingeAvoidanceWidth: Math.Max(0, context.HingeWidth));
    }
}
