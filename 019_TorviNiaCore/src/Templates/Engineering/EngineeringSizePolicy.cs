/*
 * Checks parts of the bearing-housing, bushing and split-collar templates against a fixed cap of
 * 100 mm per axis. Evaluate first checks the template with AppliesTo. It then runs Check on the
 * finished product's extent and on each member's and each pose's extent, and bundles the results
 * into a report whose Ok and Failures cover all three groups. Check judges each axis on its own,
 * as too small or exceeded. ExtentOf and CheckBounds turn point sets or min/max corners into the
 * X, Y, Z list that Check expects. All members are static and keep no state between calls.
 */
namespace TorviNia.Core.Templates.Engineering;

/// <summary>
/// 单一事权的 A 类制造范围策略 <c>ej-product-100</c>（P10，见
/// docs/PROPOSALS/A-PLAN-MANUFACTURE-SEMANTICS.md §7）。
/// 范围：compiled engineering templates（E/J）。不改变参数 min/max、SMT 尺寸、
/// 工程件用途或孔径公式。
/// </summary>
public static class EngineeringSizePolicy
{
    public const string Id = "ej-product-100";
    public const int Version = 1;

    /// <summary>制造范围上限（mm），落在 <c>0&lt;extent≤Limit</c>。</summary>
    public const double Limit = 100.0;

    /// <summary>数值比较容差（mm）：判定时恰好等于 <see cref="Limit"/> 的尺寸放行。</summary>
    public const double Tolerance = 1e-9;

    /// <summary>
    /// AppliesTo matches these ids with ordinal comparison, so an id that differs only in letter
    /// case is not covered by the policy.
    /// </summary>
    public const string BearingHousingTemplateId = "engineering-parts.bearing-housing";
    public const string BushingTemplateId = "engineering-parts.bushing";
    public const string SplitCollarTemplateId = "engineering-parts.split-collar";

    public const string Description = "E/J 产品尺寸策略 ej-product-100 v1：成品、每个打印件、规定输出姿态各轴 0＜extent≤100 mm（硬上限，数值比较容差 1e-9 mm，与制造余量分开）";

    /// <summary>
    /// 施加本策略的 compiled engineering 模板族，次序固定。
    /// </summary>
    public static IReadOnlyList<string> TemplateIds =>
    [
        BearingHousingTemplateId,
        BushingTemplateId,
        SplitCollarTemplateId,
    ];

    /// <summary>
    /// 该 compiled engineering 模板是否施加本策略；不施加者（SMT/Custom/
    /// compiler-forge）返回 false。
    /// </summary>
    public static bool AppliesTo(string? templateId)
        => templateId is not null && TemplateIds.Contains(templateId, StringComparer.Ordinal);

    /// <summary>单轴尺寸硬限：0＜extent≤Limit（容差内放行）。</summary>
    public static bool WithinLimit(double extent)
        => double.IsFinite(extent) && extent > 0.0 && extent <= Limit + Tolerance;

    /// <summary>
    /// 按本策略判定一组 (x,y,z) 范围 extent。按轴序升序记录超限与过小；
    /// 单轴越界不影响其余轴的裁决。
    /// </summary>
    public static EngineeringSizeVerdict Check(EngineeringSizeScope scope, string subject, IReadOnlyList<double> extent)
    {
        ArgumentNullException.ThrowIfNull(subject);
        ArgumentNullException.ThrowIfNull(extent);
        // The list is read as X, Y, Z by index, so any other length throws instead of returning a
        // verdict.
        if (extent.Count != 3)
        {
            throw new ArgumentException("尺寸必须是 X、Y、Z 三个数。", nameof(extent));
        }

        var exceeded = new List<EngineeringAxisExtent>();
        var tooSmall = new List<EngineeringAxisExtent>();
        // Each axis is checked on its own. One bad axis never stops the others from being checked,
        // and the lists fill in ascending axis order.
        for (var axis = 0; axis < 3; axis++)
        {
            var value = extent[axis];
            // NaN and both infinities land here, so positive infinity is reported as too small
            // rather than exceeded. The else-if keeps any axis in at most one list.
            if (!double.IsFinite(value) || value <= 0.0)
            {
                tooSmall.Add(new EngineeringAxisExtent(axis, value));
            }
            else if (value > Limit + Tolerance)
            {
                exceeded.Add(new EngineeringAxisExtent(axis, value));
            }
        }

        // The three values are copied into a new list, so the verdict does not hold the caller's
        // list.
        return new EngineeringSizeVerdict(scope, subject, [extent[0], extent[1], extent[2]], exceeded, tooSmall);
    }

    /// <summary>已知打印件 min/max 的判定（最终蒙皮之后的真实打印体）。</summary>
    public static EngineeringSizeVerdict CheckBounds(EngineeringSizeScope scope, string subject, Models.CadVector3 min, Models.CadVector3 max)
       => Check(scope, subject, [max.X - min.X, max.Y - min.Y, max.Z - min.Z]);

    /// <summary>一组点的各轴“最大-最小”尺寸；无点时三轴均为 0。</summary>
    public static IReadOnlyList<double> ExtentOf(IEnumerable<Models.CadVector3> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        // Starting at the infinities lets the first point set both the min and the max on every
        // axis.
        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var minZ = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;
        var maxZ = double.NegativeInfinity;
        var any = false;
        foreach (var point in points)
        {
            any = true;
            minX = Math.Min(minX, point.X);
            minY = Math.Min(minY, point.Y);
            minZ = Math.Min(minZ, point.Z);
            maxX = Math.Max(maxX, point.X);
            maxY = Math.Max(maxY, point.Y);
            maxZ = Math.Max(maxZ, point.Z);
        }

        // Without this flag, empty input would yield negative-infinity extents. Returning zeros
        // instead means Check reports all three axes as too small.
        if (!any)
        {
            return [0.0, 0.0, 0.0];
        }

        return [maxX - minX, maxY - minY, maxZ - minZ];
    }

    /// <summary>
    /// 对成品、每个打印件与每个输出姿态施加本策略；模板不施加本策略时返回 null。
    /// </summary>
    public static EngineeringSizeReport? Evaluate(
        string? templateId,
        IReadOnlyList<double> product,
        IEnumerable<(string, IReadOnlyList<double>)> members,
        IEnumerable<(string, IReadOnlyList<double>)> poses)
    {
        // The null checks run before the template check, so null arguments throw even for
        // templates outside the policy.
        ArgumentNullException.ThrowIfNull(product);
        ArgumentNullException.ThrowIfNull(members);
        ArgumentNullException.ThrowIfNull(poses);
        // Templates outside the policy, including a null id, get null rather than a passing
        // report.
        if (!AppliesTo(templateId))
        {
            return null;
        }

        var productVerdict = Check(EngineeringSizeScope.Product, "product", product);
        // The product's subject is always "product". Members and poses take their subject from the
        // first tuple item, and the spread runs each sequence once.
        IReadOnlyList<EngineeringSizeVerdict> memberVerdicts = [.. members.Select(m => Check(EngineeringSizeScope.Member, m.Item1, m.Item2))];
        IReadOnlyList<EngineeringSizeVerdict> poseVerdicts = [.. poses.Select(p => Check(EngineeringSizeScope.Pose, p.Item1, p.Item2))];
        return new EngineeringSizeReport(productVerdict, memberVerdicts, poseVerdicts);
    }
}

/// <summary>
/// 策略结论：成品、每个打印件与规定输出姿态各轴“最大-最小”尺寸
/// （<see cref="Product"/>/<see cref="Members"/>/<see cref="Poses"/>）的判定及超限/过小列表。
/// 不改变参数 min/max、SMT 尺寸、工程件用途或孔径公式。
/// </summary>
public sealed record EngineeringSizeReport(
    EngineeringSizeVerdict Product,
    IReadOnlyList<EngineeringSizeVerdict> Members,
    IReadOnlyList<EngineeringSizeVerdict> Poses)
{
    /// <summary>成品、每个打印件与规定输出姿态均在本策略内。</summary>
    public bool Ok => Product.Ok && Members.All(static m => m.Ok) && Poses.All(static p => p.Ok);

    /// <summary>每个越限/过小的范围（成品、打印件与输出姿态各自独立）。</summary>
    public IEnumerable<EngineeringSizeVerdict> Failures
        => new[] { Product }.Concat(Members).Concat(Poses).Where(static v => !v.Ok);
}
