/*
 * Computes axis-aligned bounding boxes for a split collar's printed meshes and hardware parts,
 * then turns size checks on those boxes into issues. Evaluate builds the component list with the
 * printed members first and the hardware layout parts after them. It unions the parts that go into
 * the product into one product box. It also boxes each member twice: once as it stands, and once
 * rotated by the matrix of its pose. The product, member and pose sizes go to the engineering size
 * policy, whose report becomes error issues. A budget info issue is always appended last.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Core.Templates.Engineering;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>包络与结构复核。</summary>
public static class SplitCollarEnvelope
{
    /// <summary>
    /// Tolerances used when matching a part's bounds to the product's bounds, when choosing a size
    /// field, and when comparing against the budget. OverDigits sets how many decimals an overrun
    /// value shows in a message.
    /// </summary>
    public const double BoundMatchEps = 1e-9, FieldMatchEps = 1e-9, BudgetEps = 1e-9;
    public const int OverDigits = 6;
    /// <summary>
    /// Indexed by axis number, 0 to 2.
    /// </summary>
    private static readonly string[] AxisNames = ["X", "Y", "Z"];

    public static HandStampBox3 Box(CadMeshData mesh) => Box(mesh, null);
    /// <summary>
    /// Scans every vertex once, rotating it first when a matrix is given, and keeps the running
    /// minimum and maximum on each axis. An empty mesh throws, so MembersOf filters out such meshes
    /// before they reach here.
    /// </summary>
    public static HandStampBox3 Box(CadMeshData mesh, IReadOnlyList<double>? matrix)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        if (mesh.Vertices.Length == 0) throw new ArgumentException("网格没有顶点：不能取包络。", nameof(mesh));
        if (matrix is not null && (matrix.Count != 9 || matrix.Any(x => !double.IsFinite(x))))
            throw new ArgumentException("旋转矩阵必须是 9 个有限数（行主序 3×3）。", nameof(matrix));
        double x0 = double.PositiveInfinity, y0 = x0, z0 = x0;
        double x1 = double.NegativeInfinity, y1 = x1, z1 = x1;
        foreach (var v in mesh.Vertices)
        {
            var p = Rotate(matrix, v.Position);
            x0 = Math.Min(x0, p.X); x1 = Math.Max(x1, p.X);
            y0 = Math.Min(y0, p.Y); y1 = Math.Max(y1, p.Y);
            z0 = Math.Min(z0, p.Z); z1 = Math.Max(z1, p.Z);
        }
        return new HandStampBox3(x0, x1, y0, y1, z0, z1);
    }

    /// <summary>
    /// Treats matrix as row-major 3×3 and applies it as matrix times p. For example, the rows
    /// (0,-1,0), (1,0,0), (0,0,1) map (2,3,5) to (-3,2,5). A null matrix returns p unchanged.
    /// </summary>
    public static CadVector3 Rotate(IReadOnlyList<double>? matrix, CadVector3 p)
        => matrix is null ? p : new CadVector3(
            matrix[0] * p.X + matrix[1] * p.Y + matrix[2] * p.Z,
            matrix[3] * p.X + matrix[4] * p.Y + matrix[5] * p.Z,
            matrix[6] * p.X + matrix[7] * p.Y + matrix[8] * p.Z);

    /// <summary>
    /// A null accumulator yields b, so folding from null over one box gives that box itself.
    /// </summary>
    public static HandStampBox3 Union(HandStampBox3? a, HandStampBox3 b) => a is HandStampBox3 v
        ? new HandStampBox3(
            Math.Min(v.X0, b.X0), Math.Max(v.X1, b.X1),
            Math.Min(v.Y0, b.Y0), Math.Max(v.Y1, b.Y1),
            Math.Min(v.Z0, b.Z0), Math.Max(v.Z1, b.Z1))
        : b;

    /// <summary>
    /// Any axis other than 0 or 1 falls through to Z, the same in Hi.
    /// </summary>
    public static double Lo(HandStampBox3 b, int axis) => axis == 0 ? b.X0 : axis == 1 ? b.Y0 : b.Z0;
    public static double Hi(HandStampBox3 b, int axis) => axis == 0 ? b.X1 : axis == 1 ? b.Y1 : b.Z1;

    /// <summary>
    /// Drops solids whose mesh has no vertices, so that Box never throws on them later.
    /// </summary>
    public static IReadOnlyList<SplitCollarEnvelopeMember> MembersOf(IReadOnlyList<SplitCollarSolidResult> solids)
    {
        ArgumentNullException.ThrowIfNull(solids);
        var members = new List<SplitCollarEnvelopeMember>();
        members.AddRange(solids.Where(s => s.Mesh.Vertices.Length > 0).Select(s => new SplitCollarEnvelopeMember(s.Role, s.Mesh)));
        return members;
    }

    /// <summary>
    /// Printed members are always marked as in the product. Hardware parts carry their own flag and
    /// box from the layout, which depends on whether the fasteners and the shaft are valid.
    /// </summary>
    public static IReadOnlyList<SplitCollarEnvelopeComponent> Components(SplitCollarChain c, IReadOnlyList<SplitCollarEnvelopeMember> members, bool fastenersValid, bool shaftValid)
    {
        ArgumentNullException.ThrowIfNull(c);
        ArgumentNullException.ThrowIfNull(members);
        var result = new List<SplitCollarEnvelopeComponent>();
        foreach (var member in members)
            result.Add(new SplitCollarEnvelopeComponent(member.Role,
                SplitCollarGeometryText.T("sce.printed", SplitCollarTemplateDefinition.RoleName(member.Role)),
                CadPartPurpose.Printed, Box(member.Mesh), true));
        foreach (var p in SplitCollarHardwareLayout.EnvelopeParts(c, fastenersValid, shaftValid))
            result.Add(new SplitCollarEnvelopeComponent(p.Key, p.Name, p.Role, p.Box, p.InProduct));
        return result;
    }

    public static SplitCollarEnvelopeResult Evaluate(SplitCollarChain c, IReadOnlyList<SplitCollarEnvelopeMember> members,
        bool fastenersValid, bool shaftValid, string poseId)
    {
        ArgumentNullException.ThrowIfNull(c);
        // Looks up each role's pose by poseId and the chain's structure.
        return Evaluate(c, members, fastenersValid, shaftValid,
            role => SplitCollarTemplateDefinition.PoseDef(role, poseId, c.Structure));
    }

    /// <summary>成件包络取进入成件的部件之并；各成员另按自身包络与所给姿势下的包络分别复核。</summary>
    public static SplitCollarEnvelopeResult Evaluate(SplitCollarChain c, IReadOnlyList<SplitCollarEnvelopeMember> members,
        bool fastenersValid, bool shaftValid, Func<string, SplitCollarPose> poseOf)
    {
        ArgumentNullException.ThrowIfNull(c);
        ArgumentNullException.ThrowIfNull(members);
        ArgumentNullException.ThrowIfNull(poseOf);
        var components = Components(c, members, fastenersValid, shaftValid);
        HandStampBox3? product = null;
        // When no component is in the product, product stays null and the size used below is
        // 0×0×0.
        foreach (var part in components.Where(x => x.InProduct)) product = Union(product, part.Box);
        var memberBoxes = members.Select(m => new SplitCollarMemberEnvelope(m.Role, Box(m.Mesh))).ToList();
        var poseBoxes = members.Select(m =>
        {
            var p = poseOf(m.Role);
            return new SplitCollarPoseEnvelope(m.Role, p.Id, p.Name, p.Matrix, Box(m.Mesh, p.Matrix));
        }).ToList();
        var size = product?.Size ?? new double[] { 0, 0, 0 };
        var report = EngineeringSizePolicy.Evaluate("engineering-parts.split-collar", size,
            memberBoxes.Select(m => (m.Role, m.Size)),
            poseBoxes.Select(p => (p.Role + ":" + p.PoseId, p.Size)));
        // The budget issue is added even when the report is null and SizeIssues returns an empty
        // list.
        var issues = SizeIssues(c, report, components, product, memberBoxes, poseBoxes);
        issues.Add(Budget(size));
        return new SplitCollarEnvelopeResult(components, product, memberBoxes, poseBoxes, report, issues);
    }

    /// <summary>包络对预算的复核：列出超出预算的轴。</summary>
    public static SplitCollarIssue Budget(IReadOnlyList<double> size)
    {
        ArgumentNullException.ThrowIfNull(size);
        var bud = SplitCollarTemplateDefinition.Budget0;
        // Builds the budget text and the measured text as A×B×C strings for the message.
        var which = string.Join("×", bud.Select(SplitCollarGeometryText.Js));
        var got = string.Join("×", size.Select(v => SplitCollarGeometryText.Fmt(v, 2)));
        // An axis counts as over only beyond budget plus BudgetEps, so a size of 80.0000000005
        // against a budget of 80 is still within. This reads the first three entries of both size
        // and budget.
        var over = Enumerable.Range(0, 3).Where(i => size[i] > bud[i] + BudgetEps).Select(i => AxisNames[i]).ToList();
        var body = over.Count == 0
            ? SplitCollarGeometryText.T("sce.budget.in", which, got)
            : SplitCollarGeometryText.T("sce.budget.over", which, got, string.Join("、", over));
        return SplitCollarIssueCodes.Make("info", "budget", body, null, "S");
    }

    /// <summary>成件、成员与姿势包络的超尺寸项；成件超出时列出贴着该轴边界的部件。</summary>
    private static List<SplitCollarIssue> SizeIssues(SplitCollarChain c, EngineeringSizeReport? report, IReadOnlyList<SplitCollarEnvelopeComponent> comp,
        HandStampBox3? pb, List<SplitCollarMemberEnvelope> members, List<SplitCollarPoseEnvelope> poses)
    {
        var issues = new List<SplitCollarIssue>();
        if (report is null) return issues;
        // Product overruns and non-positive extents both become sizeOver errors, taken in axis
        // order.
        foreach (var e in report.Product.Over.Concat(report.Product.NonPositive).OrderBy(e => e.Axis))
        {
            var axis = e.Axis;
            // Names the in-product parts whose lower or upper bound on this axis equals the
            // product's within BoundMatchEps, meaning the parts that set that edge.
            var who = pb is HandStampBox3 b
                ? comp.Where(x => x.InProduct && (Math.Abs(Lo(x.Box, axis) - Lo(b, axis)) < BoundMatchEps || Math.Abs(Hi(x.Box, axis) - Hi(b, axis)) < BoundMatchEps))
                    .Select(x => x.Name).ToArray()
                : Array.Empty<string>();
            issues.Add(SplitCollarIssueCodes.Make("error", "sizeOver",
                SplitCollarGeometryText.T("sce.sizeOver", AxisNames[axis], SplitCollarGeometryText.Fmt(e.Value, OverDigits), string.Join("、", who)),
                SizeField(c, pb, axis), "S") with { Axis = axis, Value = e.Value, Gate = true, Who = who });
        }
        // Report entries are paired with members by position, up to the shorter of the two lists.
        // A member overrun is dropped when a product sizeOver already exists on the same axis.
        for (var i = 0; i < members.Count && i < report.Members.Count; i++)
            foreach (var e in report.Members[i].Over.OrderBy(e => e.Axis))
                if (!issues.Any(x => x.Code == "sizeOver" && x.Axis == e.Axis))
                    issues.Add(SplitCollarIssueCodes.Make("error", "memberOver",
                        SplitCollarGeometryText.T("sce.memberOver", SplitCollarTemplateDefinition.RoleName(members[i].Role), AxisNames[e.Axis], SplitCollarGeometryText.Fmt(e.Value, OverDigits)), null, "S")
                        with { Axis = e.Axis, Value = e.Value, Gate = true, Role = members[i].Role });
        for (var i = 0; i < poses.Count && i < report.Poses.Count; i++)
            foreach (var e in report.Poses[i].Over.OrderBy(e => e.Axis))
            {
                // Overruns in the flat pose are dropped when a sizeOver or memberOver already
                // covers that axis. Overruns in every other pose are always reported.
                if (poses[i].PoseId != "flat" || !issues.Any(x => x.Code is "sizeOver" or "memberOver" && x.Axis == e.Axis))
                    issues.Add(SplitCollarIssueCodes.Make("error", "poseOver",
                        SplitCollarGeometryText.T("sce.poseOver", SplitCollarTemplateDefinition.RoleName(poses[i].Role), poses[i].PoseName, AxisNames[e.Axis], SplitCollarGeometryText.Fmt(e.Value, OverDigits)), "output.pose", "S")
                        with { Axis = e.Axis, Value = e.Value, Gate = true, Role = poses[i].Role });
            }
        return issues;
    }

    private static string SizeField(SplitCollarChain c, HandStampBox3? pb, int axis)
    {
        // Z points to shaft.length only when the shaft is in the product and the product's top
        // rises past c.W plus BudgetEps. Otherwise it points to body.width.
        if (axis == 2) return c.Shaft.InProduct && pb is HandStampBox3 v && v.Z1 > c.W + BudgetEps ? "shaft.length" : "body.width";
        if (axis == 0) return "body.outerDiameter";
        // For Y, a product bottom below -OuterRadius points to fastener.underHeadLength. For
        // example, with OuterRadius 20 a Y0 of -26 selects that field, while a Y0 of -20 gives
        // body.outerDiameter.
        return pb is HandStampBox3 box && box.Y0 < -c.OuterRadius - BudgetEps ? "fastener.underHeadLength" : "body.outerDiameter";
    }
}

public sealed record SplitCollarInstallNeed(string Name, bool Ok, string Why);
