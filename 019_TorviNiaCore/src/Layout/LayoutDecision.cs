namespace TorviNia.Core.Layout;

/// <summary>集中式布局策略产出的纯数据结果，UI 仅按此绑定可见性与宽度。</summary>
/// <param name="Mode">手机列表、手机详情、平板紧凑或平板三栏布局模式。</param>
/// <param name="UseTabletInformationArchitecture">是否启用平板长期状态架构。</param>
/// <param name="ShowPersistentObjectPanel">是否展示上下文重排的对象组件面板。</param>
/// <param name="UseSideToolbar">是否使用左侧固定工具轨。</param>
/// <param name="PersistentObjectPanelWidth">三栏左侧对象面板宽度（dp）。</param>
/// <param name="HingeAvoidanceWidth">详情区需避让的铰链宽度（dp）。</param>
public sealed record LayoutDecision(
    LayoutMode Mode,
    bool UseTabletInformationArchitecture,
    bool ShowPersistentObjectPanel,
    bool UseSideToolbar,
    double PersistentObjectPanelWidth,
    double HingeAvoidanceWidth);
