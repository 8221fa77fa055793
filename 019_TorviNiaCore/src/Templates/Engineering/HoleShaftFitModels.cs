namespace TorviNia.Core.Templates.Engineering;

/// <summary>
/// J01 孔轴配合试片服务（K05a，docs/PROPOSALS/0023-T-J01-JOURNAL.md）的接入状态。
/// </summary>
public sealed record HoleShaftFitServiceStatus(bool Connected, bool FixtureOnly, string Name, string Why)
{
    /// <summary>
    /// The shared service name, used by the NotConnected status below.
    /// </summary>
    public const string ServiceName = "J01 孔轴配合试片服务（K05a）";
    public const string NotConnectedWhy = "真实 J01 生成器、试片输出与档位读写尚未接入：当前版本只在测试中使用标明“测试夹具”的记录，不显示“真实试片已打印”或“实物已验证”";
    public const string PrototypeNotConnectedWhy = "真实 J01 生成器、试片输出与档位读写尚未接入：原型只用标明“测试夹具”的记录，不显示“真实试片已打印”或“实物已验证”";

    /// <summary>
    /// 服务尚未接入时的状态：既非真实接入，也非测试夹具。
    /// </summary>
    public static HoleShaftFitServiceStatus NotConnected { get; } = new(false, false, ServiceName, NotConnectedWhy);

    /// <summary>
    /// Fixture records are readable even while not connected, so readers must check FixtureOnly
    /// before treating data as from a real print.
    /// </summary>
    public bool CanRead => Connected || FixtureOnly;
}

/// <summary>
/// 一个配合档位（J01 几何契约在 docs/PROPOSALS/0023-T-J01-JOURNAL.md）：<see cref="Mark"/>
/// 是档位的字母后缀；<see cref="Semantics"/> 为 lin（Value 即直径补偿）或 rad（Value 为径向补偿，
/// 直径补偿取其两倍）。
/// </summary>
public sealed record HoleShaftFitGrade(int No, string Mark, string Semantics, double Value)
{
    /// <summary>
    /// Any value other than exactly "rad" (case-sensitive) is treated as linear; for example rad
    /// 0.1 gives a diameter compensation of 0.2.
    /// </summary>
    public double DiameterCompensation => Semantics == "rad" ? 2 * Value : Value;
}

/// <summary>
/// 一次配合识别的结果：状态、选定档位（可为 null）、位置与观察说明。
/// </summary>
public sealed record HoleShaftFitResult(string State, int? Grade, string At, string? Observation);
