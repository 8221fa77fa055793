namespace TorviNia.Core.Templates;

/// <summary>
/// K05a 配合试片服务的现况．
/// </summary>
/// <remarks>
/// 为了把衍生条件标示为尚未接入的试片服务．
/// </remarks>
public sealed record BearingHousingFitServiceStatus(
    bool Connected,
    bool FixtureOnly,
    string Name,
    string Why)
{
    /// <summary>服务名称．</summary>
    public const string ServiceName = "J03 配合试片服务（K05a）";

    /// <summary>未接入时的说明．</summary>
    public const string NotConnectedWhy = "真实 J03 生成器、档位读写与试片尚未接入：当前版本只在测试中使用标明“测试夹具”的记录";

    /// <summary>仅限原型的试片来源时的说明．</summary>
    public const string PrototypeNotConnectedWhy = "真实 J03 生成器、档位读写与试片尚未接入：原型使用标明“测试夹具”的记录";

    /// <summary>是否可读取试片源（已接入或仅测试夹具）．</summary>
    public bool CanRead => Connected || FixtureOnly;

    /// <summary>未接入任何试片源时的现况．</summary>
    public static BearingHousingFitServiceStatus NotConnected { get; } = new(false, false, ServiceName, NotConnectedWhy);
}
