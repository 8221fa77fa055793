namespace TorviNia.Core.Layout;

/// <summary>当前窗口与设备几何输入，供布局策略生成纯数据决策。</summary>
/// <param name="DeviceKind">手机 / 平板 / 可折叠设备分类。</param>
/// <param name="WindowWidth">窗体逻辑宽度（dp）。</param>
/// <param name="WindowHeight">窗体逻辑高度（dp）。</param>
/// <param name="HingeWidth">铰链占用宽度（dp），无铰链为 0。</param>
public sealed record LayoutContext(DeviceKind DeviceKind, double WindowWidth, double WindowHeight, double HingeWidth = 0);
