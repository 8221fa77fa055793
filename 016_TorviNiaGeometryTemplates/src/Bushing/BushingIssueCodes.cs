/*
 * Turns the results of size, readback, fit, stop, insertion-path, tolerance-chain, mesh and
 * internal checks into BushingIssue rows. Each row carries a code, a severity, a layer and
 * location data. Every row goes through Make, which takes the location and target from
 * BushingTemplateDefinition and uses "G" as the layer when none is given. Some rows have a fixed
 * severity. Others take their severity from the registry via LevelOf, which depends on
 * install-plan mode, and in that mode the Fit and Path helpers also mark those rows as gates and
 * required. The class keeps no state, so the methods can be called in any order and callers join
 * their lists.
 */
using System.Globalization;
using TorviNia.Core;
using TorviNia.Core.Templates;
using TorviNia.Core.Templates.Engineering;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.Bushing;

/// <summary>
/// 诊断行工厂：把尺寸超包、轴/座孔配合、止口接触、装入路径、回读核对、公差链
/// 与内部失败等结果转成带码、带严重级、带分层的 <see cref="BushingIssue"/> 行。
/// 严重级按登记格（<see cref="BushingTemplateDefinition.Issue"/>）与装配模式取得。
/// </summary>
public static class BushingIssueCodes
{
    /// 包围盒边界匹配的判等 ε。
    public const double BoundMatchEps = 1e-9;

    /// 装配间隙预算的判等 ε。
    public const double BudgetEps = 1e-9;

    /// <summary>登记格中的全部码。</summary>
    public static IReadOnlyList<BushingIssueSpec> All => BushingTemplateDefinition.Issues;

    /// 按码取登记格。
    public static BushingIssueSpec? Spec(string code) => BushingTemplateDefinition.Issue(code);

    /// <summary>
    /// 码的机器码：优先取登记格中的值；未登记的码走 fallback：
    /// `N-BSH-` + 大写化的码，原码中非首位的大写字母前插入 `-`。
    /// </summary>
    public static string NativeCode(string code)
    {
        // When the registry has no native code, the fallback is built one character at a time: the
        // first character is uppercased, and each later uppercase letter gets a leading dash. For
        // example, an unregistered "rbMismatch" becomes "N-BSH-RB-MISMATCH".
        ArgumentNullException.ThrowIfNull(code);
        return BushingTemplateDefinition.NativeCode(code)
            ?? "N-BSH-" + string.Concat(code.Select((ch, i) =>
                char.IsUpper(ch) && i > 0 ? "-" + ch : char.ToUpperInvariant(ch).ToString()));
    }

    /// <summary>消息的前段（全角冒号之前的部分；无冒号时为整条消息）。</summary>
    public static string PrototypeHead(string message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // An ordinal search finds only the first full-width colon. For example, "头：尾：x" returns
        // "头". A message with no full-width colon comes back whole, and an ASCII colon does not
        // count.
        var cut = message.IndexOf('：', StringComparison.Ordinal);
        return cut >= 0 ? message[..cut] : message;
    }

    /// <summary>该码在登记格中登的严重级（未登记 → "error"）。</summary>
    public static string LevelOf(string code, bool install)
        => BushingTemplateDefinition.Issue(code)?.Level(install) ?? "error";

    /// <summary>按登记格生成带行数据（层缺省为 "G"）。</summary>
    public static BushingIssue Make(string level, string code, string message,
        string? field = null, string? layer = null)
    {
        // Level, code and message must not be null. Field and layer may be null.
        ArgumentNullException.ThrowIfNull(level);
        ArgumentNullException.ThrowIfNull(code);
        ArgumentNullException.ThrowIfNull(message);
        // Location and target come from the definition registry for this code and field pair, so
        // the caller never sets them directly.
        var (loc, target) = BushingTemplateDefinition.LocationOf(code, field);
        return new BushingIssue(code, level, message, field, layer ?? "G", loc, target);
    }

    /// <summary>按当前装配模式取码的登记严重级。</summary>
    public static BushingIssue Of(string code, string message, string? field, string layer, bool install)
        => Make(LevelOf(code, install), code, message, field, layer);

    /// <summary>结构失败项。</summary>
    public static BushingIssue FromStructure(BushingStructureIssue issue)
    {
        // A structure failure always becomes a gating error on layer G. Only its Hard flag is
        // copied from the source item.
        ArgumentNullException.ThrowIfNull(issue);
        return Make("error", issue.Code, issue.Message, issue.Field, "G")
            with { Hard = issue.Hard, Gate = true };
    }

    /// <summary>字段错（码 = range；层按字段依赖取）。</summary>
    public static BushingIssue FromField(BushingFieldError error)
    {
        ArgumentNullException.ThrowIfNull(error);
        // Every field error uses the single code "range". The error key becomes the field, and the
        // layer is chosen from the field's dependency.
        return Make("error", "range", error.Message, error.Key,
            BushingTemplateDefinition.DependencyLayer(error.Dependency));
    }

    /// <summary>检查行 → 发现。</summary>
    public static BushingIssue FromRow(BushingCheckRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // An Ok row becomes an info row that carries only Check and Value. Its Hard, Gate, Also
        // and Where flags are dropped, so a passing check never gates.
        if (row.State == BushingCheckState.Ok)
            return Make("info", row.Code, row.Message, row.Field, row.Layer) with
            { Check = row.Id, Value = row.Value };
        // Any state other than Ok becomes an error that copies all of the row's flags and its
        // location detail.
        return Make("error", row.Code, row.Message, row.Field, row.Layer) with
        {
            Check = row.Id,
            Hard = row.Hard,
            Gate = row.Gate,
            Also = row.Also,
            Where = row.Where,
            Value = row.Value,
        };
    }

    /// <summary>网格无效（列出前两条问题）。</summary>
    public static BushingIssue MeshInvalid(string memberName, BushingMeshCheck check)
    {
        ArgumentNullException.ThrowIfNull(check);
        // If the topology is invalid, its problems are reported instead of the general list. At
        // most the first two entries appear in the message.
        var problems = check.Topology.Valid ? check.Problems : check.Topology.Problems;
        return Make("error", "meshInvalid",
            BushingGeometryText.T("bsi.meshInvalid", memberName, string.Join(BushingGeometryText.T("bss.clause.sep"), problems.Take(2))),
            layer: "G");
    }

    /// <summary>网格含多个连通分量。</summary>
    public static BushingIssue Island(string memberName, int components)
        => Make("error", "island",
            BushingGeometryText.T("bsi.island", memberName, components.ToString(CultureInfo.InvariantCulture)),
            layer: "G");

    /// <summary>回读核对：每个不符项一条；壁厚未确认时追加一条警告。</summary>
    public static IReadOnlyList<BushingIssue> Readback(BushingReadbackVerdict verdict, BushingReadbackResult rb)
    {
        ArgumentNullException.ThrowIfNull(verdict);
        ArgumentNullException.ThrowIfNull(rb);
        var issues = new List<BushingIssue>();
        // Each mismatch adds its own gating error. ReadbackKey keeps the link to the item that was
        // checked.
        foreach (var item in verdict.Mismatches)
            issues.Add(Make("error", "rbMismatch",
                BushingGeometryText.T("bsi.rbMismatch", item.Name, BushingGeometryText.Fmt(item.Measured, 6), BushingGeometryText.Fmt(item.Analytic, 6)),
                layer: "G") with { Gate = true, ReadbackKey = item.Key });
        if (verdict.WallUnconfirmed)
        {
            // This relies on Wall being set whenever WallUnconfirmed is true, because the
            // null-forgiving access reads Wall.Measured directly.
            var wall = verdict.Wall!;
            // This row is a warning marked Unknown and OutputGate, not Gate. A missing ChordBound
            // is formatted as NaN. The fixed 1.20 value is passed into the message as is.
            issues.Add(Make("warn", "rbWallUnk",
                BushingGeometryText.T("bsi.rbWallUnk", BushingGeometryText.Fmt(wall.Measured, 4), BushingGeometryText.Fmt(1.20, 2), BushingGeometryText.Fmt(wall.Analytic, 4), BushingGeometryText.Fmt(rb.ChordBound ?? double.NaN, 4)),
                field: "body.outerDiameter", layer: "G") with { Unknown = true, OutputGate = true });
        }
        return issues;
    }

    /// <summary>尺寸报告 → 成品超包 / 部件超包 / 姿态超包行。
    /// 成品超包行的 <c>Who</c> 列出边界贴在该轴包围盒上的成品内部件。</summary>
    public static IReadOnlyList<BushingIssue> Size(EngineeringSizeReport? report,
        IReadOnlyList<BushingIssueCodes.Component> components, HandStampBox3 productBox,
        string memberName, bool s02, string poseId, string poseName)
    {
        ArgumentNullException.ThrowIfNull(components);
        var issues = new List<BushingIssue>();
        // A null report gives an empty list. The components argument is still null-checked before
        // this point.
        if (report is null) return issues;
        // Axis indexes 0, 1 and 2 map to X, Y and Z. The same indexes select the product-box
        // bounds below and in Lo and Hi.
        var names = new[] { "X", "Y", "Z" };
        double[] lo = { productBox.X0, productBox.Y0, productBox.Z0 };
        double[] hi = { productBox.X1, productBox.Y1, productBox.Z1 };

        // 成品：每条超包轴一条；「哪件越过」只取贴在该轴边界上的件。
        var prod = report.Product;
        // Over-limit and non-positive extents are joined and ordered by axis, so the product rows
        // come out X, Y, Z.
        foreach (var ext in prod.Over.Concat(prod.NonPositive).OrderBy(e => e.Axis))
        {
            var i = ext.Axis;
            // Only components inside the product whose low or high bound on this axis lies within
            // 1e-9 of the product box bound are named. For example, a part ending at Z=50 in a box
            // ending at Z=50 is listed.
            var who = components.Where(x => x.InProduct && (Math.Abs(Lo(x.Box, i) - lo[i]) < BoundMatchEps || Math.Abs(Hi(x.Box, i) - hi[i]) < BoundMatchEps))
                .Select(x => x.Name).ToList();
            // The Z axis points to total length. On X and Y, an S02 form points to the flange
            // outer diameter and any other form to the body outer diameter.
            var field = i == 2 ? "body.totalLength" : (s02 ? "flange.outerDiameter" : "body.outerDiameter");
            issues.Add(Make("error", "sizeOver",
                BushingGeometryText.T("bsi.sizeOver", names[i], BushingGeometryText.Fmt(ext.Value, 4), string.Join(BushingGeometryText.T("bss.list.sep"), who)),
                field, layer: "S") with { Axis = i, Value = ext.Value, Gate = true, Who = who });
        }
        foreach (var fit in report.Members)
        foreach (var ext in fit.Over.OrderBy(e => e.Axis))
        {
            // A member overage is skipped on any axis that already has a product sizeOver row.
            // Overages from different members on the same axis are not merged, so two members over
            // on X give two rows.
            if (issues.Any(i => i.Code == "sizeOver" && i.Axis == ext.Axis)) continue;
            issues.Add(Make("error", "memberOver",
                BushingGeometryText.T("bsi.memberOver", memberName, names[ext.Axis], BushingGeometryText.Fmt(ext.Value, 4)), layer: "S")
                with { Axis = ext.Axis, Value = ext.Value, Gate = true });
        }
        foreach (var pose in report.Poses)
        foreach (var ext in pose.Over.OrderBy(e => e.Axis))
        {
            // Only the "up" pose is suppressed on axes already reported as sizeOver or memberOver.
            // Every other pose reports every axis that is over.
            if (poseId == "up" && issues.Any(i => (i.Code == "sizeOver" || i.Code == "memberOver") && i.Axis == ext.Axis)) continue;
            issues.Add(Make("error", "poseOver",
                BushingGeometryText.T("bsi.poseOver", poseName, names[ext.Axis], BushingGeometryText.Fmt(ext.Value, 4)), "output.pose", "S")
                with { Axis = ext.Axis, Value = ext.Value, Gate = true });
        }
        return issues;
    }

    /// <summary>装配间隙预算（信息行，非门非错）。</summary>
    public static BushingIssue Budget(IReadOnlyList<double> size)
    {
        ArgumentNullException.ThrowIfNull(size);
        // Budget0 is indexed by three axes. The size list must have at least three entries, or the
        // index in the Where below throws.
        var bud = BushingTemplateDefinition.Budget0;
        var axn = new[] { "X", "Y", "Z" };
        var budTxt = string.Join("×", bud.Select(b => BushingGeometryText.Js(b)));
        var sizeTxt = string.Join("×", size.Select(v => BushingGeometryText.Fmt(v, 2)));
        // An axis counts as over only if it is more than 1e-9 above the budget. For example, a
        // budget of 40 with a size of 40.0000000005 stays within budget.
        var over = Enumerable.Range(0, 3).Where(i => size[i] > bud[i] + BudgetEps).Select(i => axn[i]).ToList();
        var msg = over.Count == 0
            ? BushingGeometryText.T("bsi.budget.in", budTxt, sizeTxt)
            : BushingGeometryText.T("bsi.budget.over", budTxt, sizeTxt, string.Join(BushingGeometryText.T("bss.list.sep"), over));
        // The row is info whether or not any axis is over, so the budget never gates.
        return Make("info", "budget", msg, layer: "S");
    }

    /// <summary>轴配合、座孔配合与止口接触行。</summary>
    public static IReadOnlyList<BushingIssue> Fit(BushingChain c, BushingFitResult fit)
    {
        ArgumentNullException.ThrowIfNull(c);
        ArgumentNullException.ThrowIfNull(fit);
        var issues = new List<BushingIssue>();
        // Install-plan mode decides registry severities and whether the Mdr rows gate.
        var inst = c.InstallPlan;

        // Mdr takes its severity from the registry on layer F. Gate and Required are set only in
        // install mode when gate is true, and no call here passes false.
        BushingIssue Mdr(string code, string message, string? field = null, bool unknown = false, bool gate = true)
            => Of(code, message, field, "F", inst) with { Gate = inst && gate, Required = inst && gate, Unknown = unknown };

        // An install plan with neither a shaft reference nor a mount reference gets a gating error
        // of its own.
        if (inst && !c.Shaft.On && !c.Mount.On)
            issues.Add(Make("error", "planNoRef", BushingGeometryText.T("bsi.planNoRef"), "plan.mode", "F") with { Gate = true });

        // With the shaft enabled but fit.Shaft null, no shaft row is added at all.
        if (!c.Shaft.On)
            issues.Add(Make("info", "fitNA", BushingGeometryText.T("bsi.fitNA"), layer: "F") with { NotEvaluated = true });
        else if (fit.Shaft is { } sf)
        {
            // An unknown shaft source is flagged as Unknown only in design mode. In install mode
            // it is a gated row instead.
            if (!BushingContact.IsSourceKnown(c.Shaft.Source))
                issues.Add(Mdr("shaftSrc", BushingGeometryText.T("bsi.shaftSrc"), unknown: !inst));
            // A null Class means there is no axial overlap, and Why carries the explanation. No
            // radial classification follows in that case.
            if (sf.Class is null)
                issues.Add(Mdr("shaftNoOverlap", sf.Why, "shaftRef.startZ", unknown: !inst));
            else
            {
                // A partial overlap adds an info note and then still goes on to the radial
                // classification.
                if (sf.Overlap.Kind == BushingOverlapKind.Partial)
                    issues.Add(Make("info", "shaftPartial", BushingGeometryText.T("bsi.shaftPartial", sf.Why), "shaftRef.startZ", "F"));
                var bodyTxt = BushingGeometryText.T("bsi.shaftBase",
                    BushingGeometryText.Fmt(c.Dh, 4), BushingGeometryText.Fmt(c.Shaft.Ds, 4),
                    BushingGeometryText.Fmt(c.Cd, 4), BushingGeometryText.Fmt(c.Cr, 4), sf.Why);
                // The minimum gap is negated and doubled. For example, a GapMin of -0.01 gives
                // "0.0200".
                var deltaTxt = BushingGeometryText.Fmt(-sf.GapMin * 2.0, 4);
                // Sep, Near and Touch give rows with a fixed severity that never gate. Pen and
                // Press go through Mdr, so their severity and gating follow the registry and the
                // mode. Near messages include the 0.05 threshold.
                switch (sf.Class)
                {
                    case BushingRadialClass.Sep:
                        issues.Add(Make("info", "fitClear", BushingGeometryText.T("bsi.fitClear", bodyTxt), layer: "F"));
                        break;
                    case BushingRadialClass.Near:
                        issues.Add(Make("warn", "fitNear", BushingGeometryText.T("bsi.fitNear", bodyTxt, BushingGeometryText.Js(0.05)), layer: "F"));
                        break;
                    case BushingRadialClass.Touch:
                        issues.Add(Make("warn", "fitZero", BushingGeometryText.T("bsi.fitZero", bodyTxt), layer: "F"));
                        break;
                    case BushingRadialClass.Pen:
                        issues.Add(Mdr("fitInterf", BushingGeometryText.T("bsi.fitInterf", bodyTxt, deltaTxt), "bore.diameterDelta", unknown: false));
                        break;
                    // Press is reported as pressUnsupported in install mode and as pressCand in
                    // design mode, and both point at fit.intent.
                    case BushingRadialClass.Press:
                        issues.Add(inst
                            ? Mdr("pressUnsupported", BushingGeometryText.T("bsi.pressUnsupported.shaft", bodyTxt, deltaTxt), "fit.intent", unknown: false)
                            : Mdr("pressCand", BushingGeometryText.T("bsi.pressCand", bodyTxt, deltaTxt), "fit.intent", unknown: false));
                        break;
                    default:
                        // Any other class reuses the shaftSrc code with an "unresolved" message
                        // and is always marked Unknown.
                        issues.Add(Mdr("shaftSrc", BushingGeometryText.T("bsi.unresolved", bodyTxt), unknown: true));
                        break;
                }
            }
        }

        if (!c.Mount.On)
        {
            // With no mount reference, only an S02 form gets a note that the stop is checked by
            // shape only.
            if (c.IsS02)
                issues.Add(Make("info", "stopShapeOnly", BushingGeometryText.T("bsi.stopShapeOnly"), layer: "F") with { NotEvaluated = true });
        }
        else
        {
            var m = fit.Mount;
            var known = BushingContact.IsSourceKnown(c.Mount.Source);
            if (!known)
                issues.Add(Mdr("mountUnk", BushingGeometryText.T("bsi.mountUnk"), "mountRef.boreDiameter", unknown: !inst));
            // A bad support ring is reported whether or not the mount source is known.
            if (m is { RingBad: true })
                issues.Add(Mdr("mountRingBad", BushingGeometryText.T("bsi.mountRingBad", BushingGeometryText.Fmt(c.Mount.Dsup, 3), BushingGeometryText.Fmt(c.Mount.Db, 3)), "mountRef.supportOuterDiameter", unknown: false));
            // Radial classification of the mount runs only when the source is known and a mount
            // result exists.
            if (known && m != null)
            {
                var bodyTxt = BushingGeometryText.T("bsi.mountBase",
                    BushingGeometryText.Fmt(c.D, 4), BushingGeometryText.Fmt(c.Mount.Db, 4),
                    BushingGeometryText.Fmt(c.Cb, 4), BushingGeometryText.Fmt(c.Cbr, 4));
                // The mount interference delta is the negated Cb, not a doubled gap as on the
                // shaft.
                var deltaTxt = BushingGeometryText.Fmt(-c.Cb, 4);
                switch (m.Class)
                {
                    case BushingRadialClass.Sep:
                        issues.Add(Make("info", "mountClear", BushingGeometryText.T("bsi.mountClear", bodyTxt), layer: "F"));
                        break;
                    case BushingRadialClass.Near:
                        issues.Add(Make("warn", "mountNear", BushingGeometryText.T("bsi.mountNear", bodyTxt, BushingGeometryText.Js(0.05)), layer: "F"));
                        break;
                    case BushingRadialClass.Touch:
                        issues.Add(Make("warn", "mountZero", BushingGeometryText.T("bsi.mountZero", bodyTxt), layer: "F"));
                        break;
                    case BushingRadialClass.Pen:
                        issues.Add(Mdr("mountInterf", BushingGeometryText.T("bsi.mountInterf", bodyTxt, deltaTxt), "body.outerDiameter", unknown: false));
                        break;
                    case BushingRadialClass.Press:
                        // Both branches use the same message key. Only the code differs:
                        // pressUnsupported in install mode, mountPress in design mode.
                        issues.Add(inst
                            ? Mdr("pressUnsupported", BushingGeometryText.T("bsi.mountPress", bodyTxt, deltaTxt), "fit.intent", unknown: false)
                            : Mdr("mountPress", BushingGeometryText.T("bsi.mountPress", bodyTxt, deltaTxt), "fit.intent", unknown: false));
                        break;
                    // The message shows the bushing range from 0 to ZB next to the mount range
                    // from FaceZ to Z1. Its wording depends on the mode.
                    case null:
                        // 座孔与衬套轴向不重叠：无法判定径向配合。
                        issues.Add(Mdr("mountNA",
                            BushingGeometryText.T(inst ? "bsi.mountNA.install" : "bsi.mountNA.design",
                                BushingGeometryText.Fmt(0.0, 3), BushingGeometryText.Fmt(c.ZB, 3),
                                BushingGeometryText.Fmt(c.Mount.FaceZ, 3), BushingGeometryText.Fmt(c.Mount.Z1, 3)),
                            "mountRef.faceZ", unknown: !inst));
                        break;
                    default:
                        // An unrecognised class is reported as mountUnk pointing at faceZ and is
                        // always marked Unknown.
                        issues.Add(Mdr("mountUnk", BushingGeometryText.T("bsi.unresolved", bodyTxt), "mountRef.faceZ", unknown: true));
                        break;
                }
            }
            // A form that is not S02 has no stop, so it gets an info note. An S02 form with
            // fit.Stop null adds nothing.
            if (!c.IsS02)
                issues.Add(Make("info", "noStop", BushingGeometryText.T("bsi.noStop"), layer: "F"));
            else if (fit.Stop is { } st)
            {
                // The tuple holds the code, whether the row goes through Mdr, and the shared
                // message. Only Contact becomes plain info. Gap and SepBack share stopGap.
                var (sev, why, msg) = st.Kind switch
                {
                    BushingStopKind.Contact => ("stopOk", false, BushingGeometryText.T("bsi.stop", st.Why)),
                    BushingStopKind.Gap or BushingStopKind.SepBack => ("stopGap", true, BushingGeometryText.T("bsi.stop", st.Why)),
                    BushingStopKind.Back => ("stopBack", true, BushingGeometryText.T("bsi.stop", st.Why)),
                    BushingStopKind.Pen => ("stopPen", true, BushingGeometryText.T("bsi.stop", st.Why)),
                    BushingStopKind.NoRing => ("stopNoRing", true, BushingGeometryText.T("bsi.stop", st.Why)),
                    BushingStopKind.Narrow => ("stopNarrow", true, BushingGeometryText.T("bsi.stop", st.Why)),
                    _ => ("stopUnk", true, BushingGeometryText.T("bsi.stop", st.Why)),
                };
                // NoRing points to the flange, Narrow to the support diameter, and Unknown has no
                // field. Every other kind points to the mount face Z.
                string? fld = st.Kind switch { BushingStopKind.NoRing => "flange.outerDiameter", BushingStopKind.Narrow => "mountRef.supportOuterDiameter", BushingStopKind.Unknown => null, _ => "mountRef.faceZ" };
                // Unknown is flagged only for the Unknown kind in design mode.
                issues.Add(why
                    ? Mdr(sev, msg, fld, unknown: st.Kind == BushingStopKind.Unknown && !inst)
                    : Make("info", sev, msg, fld, "F"));
            }
        }

        // Every S02 form gets this scope note last, whatever the mount state.
        if (c.IsS02)
            issues.Add(Make("info", "stopScope", BushingGeometryText.T("bsi.stopScope"), layer: "F") with { NotEvaluated = true });
        return issues;
    }

    /// <summary>装入路径：按每行最坏分类生成消息行；覆盖不全时追加一条。</summary>
    /// <param name="fixtureCoverage">覆盖率来自夹具通道时改用对应文案。</param>
    public static IReadOnlyList<BushingIssue> Path(BushingChain c, IReadOnlyList<BushingPathRow> rows,
        bool fixtureCoverage)
    {
        ArgumentNullException.ThrowIfNull(c);
        ArgumentNullException.ThrowIfNull(rows);
        var inst = c.InstallPlan;
        var issues = new List<BushingIssue>();
        foreach (var r in rows)
        {
            // MdS is declared inside the loop so it captures the current row. Target and Step are
            // the row key, and the layer is P with no field.
            BushingIssue MdS(string code, string message, bool unknown = false)
                => Of(code, message, null, "P", inst) with
                { Gate = inst, Required = inst, Unknown = unknown, Target = r.Key, Step = r.Key };

            // Each row adds at most one classification message, for its worst class. A worst class
            // other than Pen, Unres, Press or Near adds none.
            var worst = r.Worst;
            var name = r.Name;
            if (worst == BushingPathClass.Pen)
                issues.Add(MdS("pathHit", BushingGeometryText.T("bsi.pathHit", name, Who(r, BushingPathClass.Pen), Ranges(r, BushingPathClass.Pen), r.MethodText), false));
            else if (worst == BushingPathClass.Unres)
                issues.Add(MdS("pathUnres", BushingGeometryText.T("bsi.pathUnres", name, Who(r, BushingPathClass.Unres)), !inst));
            else if (worst == BushingPathClass.Press)
                issues.Add(Make("warn", "pathPress", BushingGeometryText.T("bsi.pathPress", name, Who(r, BushingPathClass.Press), Ranges(r, BushingPathClass.Press)), "fit.intent", "P") with { Target = r.Key });
            else if (worst == BushingPathClass.Near)
            {
                // The Near class may have no names. In that case the noWho wording is used, which
                // leaves out the list.
                var near = r.Who.TryGetValue(BushingPathClass.Near, out var n) ? n : Array.Empty<string>();
                var nearWords = near.Count > 0
                    ? BushingGeometryText.T("bsi.pathNear", name, BushingGeometryText.Js(0.05), string.Join(BushingGeometryText.T("bss.list.sep"), near), Ranges(r, BushingPathClass.Near))
                    : BushingGeometryText.T("bsi.pathNear.noWho", name, BushingGeometryText.Js(0.05), Ranges(r, BushingPathClass.Near));
                issues.Add(MdS("pathNear", nearWords, unknown: false));
            }
            // Partial coverage adds a row in addition to the classification row. It is marked
            // Unknown only in design mode.
            if (r.IsPartial)
            {
                // The coverage fraction is shown as a whole percent. For example, 0.734 gives
                // "73".
                var pct = BushingGeometryText.Fmt(r.Coverage * 100.0, 0);
                // When coverage came from the fixture channel, the fixture wording is used.
                issues.Add(MdS("pathPartial", BushingGeometryText.T(fixtureCoverage ? "bsi.pathPartial.fixture" : "bsi.pathPartial", name, pct), !inst));
            }
        }
        return issues;
    }

    /// <summary>公差链判定行；服务未接通时追加一条信息行。</summary>
    public static IReadOnlyList<BushingIssue> J01(BushingJ01Result j01,
        HoleShaftFitServiceStatus service)
    {
        ArgumentNullException.ThrowIfNull(j01);
        ArgumentNullException.ThrowIfNull(service);
        // Only a Match state is info. Every other state, whether unknown or not matching, becomes
        // a warning.
        var ok = j01.State is HoleShaftFitState.Match;
        var lv = ok ? "info" : "warn";
        var issues = new List<BushingIssue>
        {
            Make(lv, "j01", BushingGeometryText.T("bsi.j01", j01.Label, j01.Why), layer: "J"),
        };
        // A service that is not connected adds a second info row that names the service and gives
        // its reason.
        if (j01.ServiceUnconnected)
            issues.Add(Make("info", "j01Svc", BushingGeometryText.T("bsi.j01Svc", service.Name, j01.ServiceWhy), layer: "J"));
        return issues;
    }

    /// <summary>真实制造工艺检查未验证（固定 1 条）。</summary>
    public static BushingIssue RealUnverified() =>
        Make("info", "realUnverified", BushingGeometryText.T("bsi.realUnverified"),
            layer: "R");

    /// <summary>内部失败捕获。</summary>
    public static BushingIssue Internal(string message) =>
        Make("error", "internal", BushingGeometryText.T("bsi.internal", message), layer: "G");

    /// <summary>几何规则失败。</summary>
    public static BushingIssue GeoRule(int rule) =>
        Make("error", "geoRule", BushingGeometryText.T("bsi.geoRule", rule.ToString(CultureInfo.InvariantCulture)),
            layer: "G");

    // ---- 私有辅 ----
    private static string Who(BushingPathRow r, BushingPathClass cls) =>
        r.Who.TryGetValue(cls, out var w) && w.Count > 0 ? BushingGeometryText.T("bsi.who", string.Join(BushingGeometryText.T("bss.list.sep"), w)) : "";

    /// <summary>该分类的前三段区间（百分比）。</summary>
    private static string Ranges(BushingPathRow r, BushingPathClass cls) =>
        string.Join(BushingGeometryText.T("bss.list.sep"), r.Runs.Where(q => q.Class == cls).Take(3)
            .Select(q => BushingGeometryText.T("bsi.range", BushingGeometryText.Fmt(q.Start * 100, 1), BushingGeometryText.Fmt(q.End * 100, 1))));

    /// <summary>
    /// Axis 0 reads X and axis 1 reads Y. Any other value, not only 2, reads Z, so an axis of 5
    /// would read Z0.
    /// </summary>
    private static double Lo(HandStampBox3 b, int axis) => axis == 1 ? b.Y0 : (axis == 0 ? b.X0 : b.Z0);
    /// <summary>
    /// This uses the same axis mapping as Lo but reads the upper bounds.
    /// </summary>
    private static double Hi(HandStampBox3 b, int axis) => axis == 1 ? b.Y1 : (axis == 0 ? b.X1 : b.Z1);

    /// <summary>参与尺寸检查的部件（成品外的部件不计入成品包围盒）。</summary>
    public sealed record Component(string Key, string Name, string Role, HandStampBox3 Box, bool InProduct);
}
