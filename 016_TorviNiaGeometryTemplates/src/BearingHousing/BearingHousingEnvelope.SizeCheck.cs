/*
 * Measures the bearing housing's generated meshes as axis-aligned boxes and turns their sizes into
 * check rows. Box rotates each vertex by an optional row-major 3×3 matrix, takes the min and max,
 * and snaps the result. Member builds an unposed and a posed box for one solid. Product unions the
 * printed members with the purchased parts that the envelope scope includes. Rows runs the
 * engineering size gate on those sizes, turns each flagged axis into a failing row through
 * SizeRows and OverText, then appends the mount-scope rows and an informational budget row.
 * Message texts come from Phrases through T and use the invariant culture.
 */
using System.Globalization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Core.Templates.Engineering;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.BearingHousing;

public static class BearingHousingEnvelope
{
    public const double SnapStep = 1e-7;

    public const double GridUnit = 1.0 / (1 << 30);

    /// <summary>
    /// GridUnit is 2^-30 (about 9.3e-10), so this window is about 1.86e-9: the largest distance
    /// Snap will move a coordinate onto the 1e-7 grid.
    /// </summary>
    public const double SnapWindow = GridUnit * 2.0;

    public const string SizeCheckId = "s.size";

    public static IReadOnlyList<double> Budget => BearingHousingTemplateDefinition.Budget0;

    /// <summary>
    /// First throws if the key is not in Phrases. With no arguments the phrase is returned
    /// unformatted, so any braces in it stay literal.
    /// </summary>
    public static string T(string key, params object[] args)
    {
        var format = Phrases.First(p => p.Key == key).Value;
        return args.Length == 0
            ? format
            : string.Format(CultureInfo.InvariantCulture, format, args);
    }

    public static double Snap(double value)
    {
        // Non-finite values such as the infinite start values in Box pass through unchanged,
        // because rounding them would be meaningless.
        if (!double.IsFinite(value))
        {
            return value;
        }

        // Example: 12.34567890000001 rounds to 12.3456789 and lies within the window, so it is
        // snapped. 0.00000004 rounds to 0, but the gap of 4e-8 is larger than the window, so the
        // value is kept.
        var snapped = Math.Round(value * 1e7, MidpointRounding.AwayFromZero) / 1e7;
        return Math.Abs(value - snapped) <= SnapWindow ? snapped : value;
    }

    public static IReadOnlyList<double> SizeOf(HandStampBox3 box)
    {
        return [Clean(box.X1 - box.X0), Clean(box.Y1 - box.Y0), Clean(box.Z1 - box.Z0)];
    }

    /// <summary>
    /// Applies the same rounding as Snap, but with a 1e-12 tolerance to the differences of
    /// coordinates. Example: 0.3 - 0.1 gives 0.19999999999999998, which is within 1e-12 of 0.2 and
    /// becomes 0.2.
    /// </summary>
    private static double Clean(double v)
    {
        if (!double.IsFinite(v))
        {
            return v;
        }

        var snapped = Math.Round(v * 1e7, MidpointRounding.AwayFromZero) / 1e7;
        return Math.Abs(v - snapped) <= 1e-12 ? snapped : v;
    }

    public static HandStampBox3 Snap(HandStampBox3 box)
    {
        return new HandStampBox3(Snap(box.X0), Snap(box.X1), Snap(box.Y0), Snap(box.Y1), Snap(box.Z0), Snap(box.Z1));
    }

    public static (double Low, double High) Range(HandStampBox3 box, int axis)
    {
        // Axis 0 is X and 1 is Y; any other value, including negative ones, selects Z.
        return axis == 0 ? (box.X0, box.X1) : axis == 1 ? (box.Y0, box.Y1) : (box.Z0, box.Z1);
    }

    public static HandStampBox3 Union(HandStampBox3 a, HandStampBox3 b)
    {
        return new HandStampBox3(
            Math.Min(a.X0, b.X0), Math.Max(a.X1, b.X1),
            Math.Min(a.Y0, b.Y0), Math.Max(a.Y1, b.Y1),
            Math.Min(a.Z0, b.Z0), Math.Max(a.Z1, b.Z1));
    }

    public static HandStampBox3 Box(CadMeshData mesh, IReadOnlyList<double>? matrix = null)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        // An empty mesh is rejected because the min and max below would stay at their infinite
        // starting values.
        if (mesh.Vertices.Length == 0)
        {
            throw new ArgumentException("网格没有顶点：不能取包络。", nameof(mesh));
        }

        if (matrix is not null && matrix.Count != 9)
        {
            throw new ArgumentException("旋转矩阵必须是 9 个数（行主序 3×3）。", nameof(matrix));
        }

        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var minZ = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;
        var maxZ = double.NegativeInfinity;
        foreach (var vertex in mesh.Vertices)
        {
            // The vertex is rotated before it is measured, so the result is the axis-aligned box
            // in the posed frame, not a rotated copy of the unposed box.
            var p = Rotate(matrix, vertex.Position);
            minX = Math.Min(minX, p.X);
            maxX = Math.Max(maxX, p.X);
            minY = Math.Min(minY, p.Y);
            maxY = Math.Max(maxY, p.Y);
            minZ = Math.Min(minZ, p.Z);
            maxZ = Math.Max(maxZ, p.Z);
        }

        return Snap(new HandStampBox3(minX, maxX, minY, maxY, minZ, maxZ));
    }

    /// <summary>
    /// A null matrix is the identity. Row i of the result uses entries 3i to 3i+2. Example:
    /// [0,-1,0, 1,0,0, 0,0,1] maps (1,0,0) to (0,1,0).
    /// </summary>
    public static CadVector3 Rotate(IReadOnlyList<double>? matrix, CadVector3 p)
    {
        if (matrix is null)
        {
            return p;
        }

        return new CadVector3(
            matrix[0] * p.X + matrix[1] * p.Y + matrix[2] * p.Z,
            matrix[3] * p.X + matrix[4] * p.Y + matrix[5] * p.Z,
            matrix[6] * p.X + matrix[7] * p.Y + matrix[8] * p.Z);
    }

    // ---- 参考轴 / 成员包络 / 成品包络 ----

    public static BearingHousingShaftReference Shaft(BearingHousingSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        if (!spec.ShaftUse)
        {
            return BearingHousingShaftReference.Off;
        }

        // A field that has a recorded error yields NaN instead of being read through Number.
        double V(string key) => spec.FieldErrors.ContainsKey(key) ? double.NaN : spec.Number(key);
        return new BearingHousingShaftReference(true, spec.ShaftProduct, V("env.shaft.d"), V("env.shaft.L"), V("env.shaft.y0"));
    }

    public static BearingHousingMemberEnvelope Member(BearingHousingSpec spec, BearingHousingSolidResult solid)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(solid);

        var role = solid.Role;
        // Without a chosen pose, PoseDef with a null id supplies the default pose's id; that id is
        // then resolved again to get the full definition.
        var poseId = spec.Poses.TryGetValue(role, out var chosen)
            ? chosen
            : BearingHousingTemplateDefinition.PoseDef(role, null, spec.Structure).Id;
        var pose = BearingHousingTemplateDefinition.PoseDef(role, poseId, spec.Structure);
        // Both boxes come from the same mesh: the first unposed, the last through the pose matrix.
        return new BearingHousingMemberEnvelope(
            role,
            BearingHousingTemplateDefinition.RoleName(role, spec.Structure),
            Box(solid.Mesh),
            pose.Id,
            pose.Name,
            Box(solid.Mesh, pose.Matrix));
    }

    public static BearingHousingProductEnvelope Product(BearingHousingSpec spec, IReadOnlyDictionary<string, BearingHousingSolidResult> solids)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // The layout is built from the chain and the negated MountWithWorkpiece flag. The shaft
        // reference is added to the purchased envelope parts before the general overload is
        // called.
        var hardware = BearingHousingHardwareLayout.Of(spec.Chain, !spec.MountWithWorkpiece);
        return Product(spec, solids, BearingHousingHardwareLayout.EnvelopeParts(spec.Chain, hardware, Shaft(spec)));
    }

    public static BearingHousingProductEnvelope Product(
        BearingHousingSpec spec, IReadOnlyDictionary<string, BearingHousingSolidResult> solids, IEnumerable<BearingHousingEnvelopePart> purchased)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(solids);
        ArgumentNullException.ThrowIfNull(purchased);

        // ToDictionary throws if the scope has duplicate keys; keys are compared ordinally.
        var included = BearingHousingParameterResolver.EnvelopeScope(spec).Entries
            .ToDictionary(e => e.Key, e => e.Included, StringComparer.Ordinal);
        var parts = new List<BearingHousingProductPart>();
        foreach (var role in spec.Members)
        {
            // Each member must have a non-empty mesh, otherwise the product envelope is refused.
            // Printed members are always marked as in the product.
            if (!solids.TryGetValue(role, out var solid) || solid.Mesh.Vertices.Length == 0)
            {
                throw new ArgumentException($"成员 {role} 没有生成网格：成品包络不能确定。", nameof(solids));
            }

            parts.Add(new BearingHousingProductPart(role, BearingHousingTemplateDefinition.RoleName(role, spec.Structure),
                CadPartPurpose.Printed, Box(solid.Mesh), true, true));
        }

        foreach (var item in purchased)
        {
            // An entry in the envelope scope overrides the part's own InProduct default. Purchased
            // boxes are snapped here, while printed boxes were already snapped by Box.
            var inProduct = included.TryGetValue(item.Key, out var h) ? h : item.InProduct;
            parts.Add(new BearingHousingProductPart(item.Key, item.Name, item.Role, Snap(item.Box), inProduct, false));
        }

        HandStampBox3? box = null;
        // Only in-product parts widen the box. Excluded purchased parts stay in the list with
        // InProduct false.
        foreach (var part in parts.Where(p => p.InProduct))
        {
            box = box is null ? part.Box : Union(box.Value, part.Box);
        }

        return new BearingHousingProductEnvelope(parts, box!.Value);
    }

    // ---- 成品尺寸门 ----

    public static EngineeringSizeReport? Gate(string templateId, IReadOnlyList<double> product, IReadOnlyList<BearingHousingMemberEnvelope> members)
    {
        ArgumentNullException.ThrowIfNull(product);
        ArgumentNullException.ThrowIfNull(members);
        // Unposed and posed member sizes go to the policy as two separate lists keyed by role; a
        // null report yields no size rows.
        return EngineeringSizePolicy.Evaluate(
            templateId, product, members.Select(m => (m.Role, m.Size)), members.Select(m => (m.Role, m.PoseSize)));
    }

    public static IReadOnlyList<BearingHousingCheckRow> SizeRows(
        EngineeringSizeReport? report, BearingHousingProductEnvelope product, IReadOnlyList<BearingHousingMemberEnvelope> members)
    {
        ArgumentNullException.ThrowIfNull(product);
        ArgumentNullException.ThrowIfNull(members);
        if (report is null)
        {
            return Array.Empty<BearingHousingCheckRow>();
        }

        var rows = new List<BearingHousingCheckRow>();
        // Non-positive and over-limit product axes both become sizeOver rows, sorted together by
        // axis.
        foreach (var axis in report.Product.NonPositive.Concat(report.Product.Over).OrderBy(a => a.Axis))
        {
            var bounding = string.Join("、", product.Bounding(axis.Axis).Select(p => p.Name));
            // The comparison bound is 100 for a positive extent and 0 otherwise, so a tiny
            // negative extent is not written as text that reads back as 0.
            rows.Add(Row("sizeOver", T("bhe.sizeOver", axis.AxisName, OverText(axis.Value, axis.Value > 0 ? 100.0 : 0), bounding), axis.Value, "product"));
        }

        for (var i = 0; i < members.Count; i++)
        {
            var member = members[i];
            // First throws if the report lacks a verdict for a member's role. Each member gets its
            // unposed rows, then its posed rows.
            var verdict = report.Members.First(v => v.Subject == member.Role);
            foreach (var axis in verdict.Over.OrderBy(a => a.Axis))
            {
                rows.Add(Row("memberOver", T("bhe.memberOver", member.Name, axis.AxisName, OverText(axis.Value, 100.0)), axis.Value, member.Role));
            }

            var posed = report.Poses.First(v => v.Subject == member.Role);
            foreach (var axis in posed.Over.OrderBy(a => a.Axis))
            {
                rows.Add(Row("poseOver", T("bhe.poseOver", member.Name, member.PoseName, axis.AxisName, OverText(axis.Value, 100.0)), axis.Value, member.Role));
            }
        }

        return rows;
    }

    /// <summary>
    /// 一个会把真实越限写成 100 的舍入，要明确改用扩大精度。
    /// </summary>
    /// <param name="value">越限值。</param>
    /// <param name="bound">当前轴边界。</param>
    /// <returns>保证不把超限与边界相等混淆的文本。</returns>
    public static string OverText(double value, double bound)
    {
        // With a non-finite value or one equal to the bound there is no side of the bound to keep,
        // so four digits are used directly.
        if (!double.IsFinite(value) || value == bound)
        {
            return BearingHousingChecks.Fmt(value, 4);
        }

        // Each text is read back, and the shortest one that stays on the same side of the bound as
        // the value is returned. For example, 100.00003 must not come back as a text that reads
        // 100.
        for (var digits = 4; digits <= 6; digits++)
        {
            var text = BearingHousingChecks.Fmt(value, digits);
            var rounded = double.Parse(text, CultureInfo.InvariantCulture);
            if (value > bound ? rounded > bound : rounded < bound)
            {
                return text;
            }
        }

        // After six digits the seven-digit text is returned without a read-back check.
        return BearingHousingChecks.Fmt(value, 7);
    }

    /// <summary>
    /// 设计预算目标行：预算是设计目标，不是限制。
    /// </summary>
    /// <param name="productSize">成品尺寸。</param>
    /// <returns>信息行。</returns>
    public static BearingHousingCheckRow BudgetRow(IReadOnlyList<double> productSize)
    {
        ArgumentNullException.ThrowIfNull(productSize);
        var b = Budget;
        var axes = new[] { "X", "Y", "Z" };
        // The negated comparison also flags NaN sizes as over budget. The 1e-9 slack keeps
        // 80.0000000005 within a budget of 80. Both lists need at least three entries.
        var over = Enumerable.Range(0, 3).Where(i => !(productSize[i] <= b[i] + 1e-9)).Select(i => axes[i]).ToList();
        var budget = string.Join("×", b.Select(v => BearingHousingChecks.Fmt(v, 2)));
        var actual = string.Join("×", productSize.Select(v => BearingHousingChecks.Fmt(v, 2)));
        // Exceeding the budget only changes the message; the row's state stays Info.
        return new BearingHousingCheckRow
        {
            Id = SizeCheckId,
            Layer = BearingHousingCheckLayer.S,
            State = BearingHousingCheckState.Info,
            Code = "budget",
            Message = over.Count == 0 ? T("bhe.budget", budget, actual) : T("bhe.budget.over", budget, actual, string.Join("、", over)),
            Subject = "product",
        };
    }

    /// <summary>
    /// 把门限、范围与预算合成为检查行。
    /// </summary>
    /// <param name="spec">规格。</param>
    /// <param name="product">成品包络。</param>
    /// <param name="members">成员包络。</param>
    /// <returns>检查行。</returns>
    public static IReadOnlyList<BearingHousingCheckRow> Rows(
        BearingHousingSpec spec, BearingHousingProductEnvelope product, IReadOnlyList<BearingHousingMemberEnvelope> members)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(product);
        ArgumentNullException.ThrowIfNull(members);

        var rows = new List<BearingHousingCheckRow>();
        // The gate always runs with this fixed template id. Its rows come first, then scope rows,
        // with the budget row last.
        var gate = Gate("engineering-parts.bearing-housing", product.Size, members);
        rows.AddRange(SizeRows(gate, product, members));

        var scopeInput = new BearingHousingCheckInput
        {
            Chain = spec.Chain,
            MountScope = new BearingHousingMountScope(spec.MountWithWorkpiece, spec.MountBasis),
        };
        rows.AddRange(BearingHousingChecks.ScopeRows(scopeInput));
        rows.Add(BudgetRow(product.Size));
        return rows;
    }

    /// <summary>
    /// Every row built here is a Fail in layer S and shares SizeCheckId.
    /// </summary>
    private static BearingHousingCheckRow Row(string code, string message, double value, string subject)
    {
        return new BearingHousingCheckRow
        {
            Id = SizeCheckId,
            Layer = BearingHousingCheckLayer.S,
            State = BearingHousingCheckState.Fail,
            Code = code,
            Message = message,
            Value = value,
            Subject = subject,
        };
    }

    /// <summary>
    /// The number of placeholders must match the call sites: sizeOver and memberOver take three
    /// arguments, poseOver four, budget two and budget.over three.
    /// </summary>
    public static IReadOnlyList<(string Key, string Value)> Phrases { get; } =
    [
        ("bhe.sizeOver", "成品 {0} 向 {1} mm 超过 E/J 产品硬上限 100（定界：{2}）：不允许应用为合格 E01，换大设备、隐藏、改为参考或只选部分成员都不能绕过；不自动缩放"),
        ("bhe.memberOver", "{0} {1} 向 {2} mm 超过 100"),
        ("bhe.poseOver", "{0}按输出姿态“{1}”{2} 向 {3} mm 超过 100"),
        ("bhe.budget", "首样板预算 {0}（设计目标，不是限制）：当前成品 {1}，在预算内"),
        ("bhe.budget.over", "首样板预算 {0}（设计目标，不是限制）：当前成品 {1}，超出预算的轴：{2}"),
    ];
}
