/*
 * Computes the static fit and geometry checks for a bushing chain as pure functions with no shared
 * state. EvaluateFit combines a shaft fit, a mount fit and a BushingContact stop result into one
 * record. AttachPath swaps only the stop part when a newer path report arrives. Analytic runs the
 * hard model checks first and returns early if any fails, so the wall minimum and the soft gate
 * rows are computed only on geometry that still forms a solid. WallWhere and WallMinimumWhere turn
 * a wall point into a location phrase, choosing the chamfer wording when that chamfer exceeds
 * ChamferPresentEps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Bushing;

/// <summary>Pure analytic checks for the bushing screen.</summary>
public static class BushingChecks
{
    /// <summary>
    /// Chamfer lengths at or below this count as absent when choosing blamed fields and location
    /// phrases, so a tiny floating residue is not reported as a chamfer.
    /// </summary>
    public const double ChamferPresentEps = 1e-12;

    public const double BoreExpandedEps = 1e-12;

    /// <summary>
    /// Either fit may come back null when its part is switched off, while the contact result is
    /// always evaluated.
    /// </summary>
    public static BushingFitResult EvaluateFit(BushingChain c)
    {
        ArgumentNullException.ThrowIfNull(c);
        return new(ShaftFit(c), MountFit(c), BushingContact.Evaluate(c));
    }

    /// <summary>Re-point a departure report at an up-to-date path report.</summary>
    public static BushingFitResult AttachPath(
        BushingFitResult fit,
        IReadOnlyList<BushingPathRow> rows)
    {
        ArgumentNullException.ThrowIfNull(fit);
        ArgumentNullException.ThrowIfNull(rows);
        // With no stop result the same instance is returned unchanged; otherwise a copy is made
        // whose Stop is rebuilt against rows, and Shaft and Mount carry over as they were.
        return fit.Stop is null ? fit : fit with { Stop = BushingContact.AttachPath(fit.Stop, rows) };
    }

    public static BushingShaftFit? ShaftFit(BushingChain c)
    {
        ArgumentNullException.ThrowIfNull(c);
        var shaft = c.Shaft;
        // A disabled shaft yields null rather than a result, which keeps "not configured" apart
        // from "configured but not overlapping".
        if (!shaft.On) return null;

        var ov = BushingMechanics.ShaftOverlap(c);
        // With no axial overlap the class stays null and the clearance and its position are NaN,
        // so a shaft wider than the bore but lying outside the bushing span is not judged as a
        // collision.
        if (ov.Kind == BushingOverlapKind.None)
            return new(
                ov,
                shaft.Ds,
                c.Cd,
                c.Cr,
                shaft.Source,
                shaft.Zs,
                shaft.Z1,
                null,
                double.NaN,
                double.NaN,
                $"轴段 [{FitFmt(shaft.Zs, 3)}, {FitFmt(shaft.Z1, 3)}] 与轴套 [{FitFmt(c.ZA, 3)}, {FitFmt(c.ZB, 3)}] 没有轴向重叠：静态配合未评估（轴在孔外不因直径较大判为碰撞）");

        // The tightest bore radius is searched only over the overlap span ov.Z0..ov.Z1. delta is
        // the one-sided radial clearance: a minimum bore radius of 5.01 against a shaft radius of
        // 5.00 gives 0.01, and a negative value is interference, which RadialClass weighs against
        // PressIntent.
        var rin = BushingMechanics.RinMinOn(c, ov.Z0, ov.Z1);
        double delta = rin.R - shaft.Rs;
        var cls = BushingMechanics.RadialClass(delta, c.PressIntent);
        string scope = ov.Kind == BushingOverlapKind.Through ? "轴段贯穿轴套全长"
            : $"部分重叠 {FitFmt(ov.Length, 3)} mm（Z {FitFmt(ov.Z0, 3)}…{FitFmt(ov.Z1, 3)}）";
        return new(
            ov,
            shaft.Ds,
            c.Cd,
            c.Cr,
            shaft.Source,
            shaft.Zs,
            shaft.Z1,
            cls,
            delta,
            rin.At,
            $"{scope}：重叠段最小单边径向净距 {FitFmt(delta, 4)}（Z＝{FitFmt(rin.At, 3)}）");
    }

    public static BushingMountFit? MountFit(BushingChain c)
    {
        ArgumentNullException.ThrowIfNull(c);
        var mount = c.Mount;
        if (!mount.On) return null;

        // Overlap lengths at or below this tolerance are treated as no overlap.
        double eps = 1e-9;
        // The sleeve span is taken as 0..ZB and compared with the mount span FaceZ..Z1. A NaN
        // result means the overlap could not be computed.
        var ov = BushingMechanics.Overlap(0, c.ZB, mount.FaceZ, mount.Z1);
        // An unusable overlap gets the Unres class rather than null, so callers see the fit as
        // unresolved instead of absent.
        if (double.IsNaN(ov))
            return new(
                mount.Db,
                c.Cb,
                c.Cbr,
                mount.Source,
                0,
                c.ZB,
                mount.FaceZ,
                mount.Z1,
                ov,
                BushingRadialClass.Unres,
                BushingPath.MountRingInvalid(mount),
                "套筒与孔座的轴向重叠数值不可用：外圆配合未确认");

        // The class is judged on mount.Rb minus c.R, the mount bore radius less the bushing outer
        // radius. For example, 10.02 against 10.00 gives 0.02. Without overlap the class is null.
        var cls = ov > eps
            ? (BushingRadialClass?)BushingMechanics.RadialClass(mount.Rb - c.R, c.PressIntent)
            : null;
        string txt = ov > eps
            ? $"外圆—孔座单边径向净距 Cbr＝{FitFmt(c.Cbr, 4)}（套筒段重叠 {FitFmt(ov, 3)} mm）"
            : "套筒与孔座没有轴向重叠：外圆配合未评估";
        return new(
            mount.Db,
            c.Cb,
            c.Cbr,
            mount.Source,
            0,
            c.ZB,
            mount.FaceZ,
            mount.Z1,
            ov,
            cls,
            BushingPath.MountRingInvalid(mount),
            txt);
    }

    private static string FitFmt(double v, int digits) => BushingPathText.Fmt(v, digits);

    /// <summary>Geometry-field keys whose current values can be re-evaluated safely.</summary>
    public static IReadOnlyList<string> GeometryKeys(bool s02) => s02
        ? new[]
        {
            "bore.nominalDiameter",
            "bore.diameterDelta",
            "body.outerDiameter",
            "body.totalLength",
            "bore.chamferStart",
            "bore.chamferEnd",
            "flange.outerDiameter",
            "flange.thickness",
        }
        : new[]
        {
            "bore.nominalDiameter",
            "bore.diameterDelta",
            "body.outerDiameter",
            "body.totalLength",
            "bore.chamferStart",
            "bore.chamferEnd",
        };

    /// <summary>
    /// Island-1 checks that are safe to fold into the main gate.
    /// Returns no rows (<c>Complete</c> false) when any input field was already invalid.
    /// </summary>
    /// <remarks>
    /// Rows that break the model are <c>Hard = true</c> and come first; when any of them
    /// fails the result is returned incomplete. The wall minimum and the soft flange and
    /// straight-bore rows are appended only when nothing hard failed.
    /// </remarks>
    public static BushingGeometryChecks Analytic(
        BushingChain c,
        IReadOnlySet<string> invalidKeys)
    {
        ArgumentNullException.ThrowIfNull(c);
        ArgumentNullException.ThrowIfNull(invalidKeys);
        bool s02 = c.IsS02;

        // If any listed input is already invalid, no check runs: the result has no rows,
        // GeometryOk is false and Wall is null, so nothing is reported from bad values.
        if (GeometryKeys(s02).Any(invalidKeys.Contains))
            return new(Array.Empty<BushingCheckRow>(), GeometryOk: false, Wall: null);

        // The tests below are written as !(x > eps), so a NaN quantity fails them as well as a
        // too-small one.
        double eps = 1e-9;
        var rows = new List<BushingCheckRow>();

        // The message variant is picked by the sign of DeltaD and shows its magnitude, while the
        // blamed field is always the diameter delta.
        if (!(c.Dh > eps))
        {
            string where = c.DeltaD < 0
                ? BushingGeometryText.T("bsk.dhNonPos.minus", GeoFmt(c.D0, 3), GeoFmt(Math.Abs(c.DeltaD), 3), GeoFmt(c.Dh, 4))
                : BushingGeometryText.T("bsk.dhNonPos.plus", GeoFmt(c.D0, 3), GeoFmt(Math.Abs(c.DeltaD), 3), GeoFmt(c.Dh, 4));
            rows.Add(Fail(
                "g.dh",
                "dhNonPos",
                where,
                "bore.diameterDelta",
                new[] { "bore.nominalDiameter" },
                hard: true));
        }

        // The outer diameter must exceed the bore diameter by more than eps, or there is no wall
        // at all.
        if (!(c.D - c.Dh > eps))
        {
            rows.Add(Fail(
                "g.nowall",
                "noWall",
                BushingGeometryText.T("bsk.noWall", GeoFmt(c.D, 4), GeoFmt(c.Dh, 4)),
                "body.outerDiameter",
                new[] { "bore.diameterDelta", "bore.nominalDiameter" },
                hard: true));
        }

        // In s02 the sleeve length Lb must stay positive; the message shows flange thickness and
        // total length next to it, since those fields are blamed.
        if (s02 && !(c.Lb > eps))
        {
            rows.Add(Fail(
                "g.lb",
                "sleeveNone",
                BushingGeometryText.T("bsk.sleeveNone", GeoFmt(c.Tf, 3), GeoFmt(c.L, 3), GeoFmt(c.Lb, 4)),
                "flange.thickness",
                new[] { "body.totalLength" },
                hard: true));
        }

        if (s02 && !(c.Df - c.D > eps))
        {
            rows.Add(Fail(
                "g.fl",
                "flangeNone",
                BushingGeometryText.T("bsk.flangeNone", GeoFmt(c.Df, 4), GeoFmt(c.D, 4)),
                "flange.outerDiameter",
                new[] { "body.outerDiameter" },
                hard: true));
        }

        // The larger chamfer is blamed, and ties go to the start. For example, start 0.5 and end
        // 0.8 blame bore.chamferEnd.
        string chamferWhere = c.ChamferA >= c.ChamferB
            ? "bore.chamferStart"
            : "bore.chamferEnd";
        // The chamfers must leave more than eps of length. With L of 10, a sum of 10 or more
        // fails.
        if (!(c.ChamferA + c.ChamferB < c.L - eps))
        {
            rows.Add(Fail(
                "g.chs",
                "chamferSum",
                BushingGeometryText.T("bsk.chamferSum", GeoFmt(c.ChamferA + c.ChamferB, 3), GeoFmt(c.L, 3)),
                chamferWhere,
                new[]
                {
                    "bore.chamferStart",
                    "bore.chamferEnd",
                    "body.totalLength",
                },
                hard: true));
        }

        // Any hard failure stops here, because the wall minimum needs a valid profile.
        bool modelBroken = rows.Any(r => r.Hard);
        if (modelBroken)
            return new(rows, GeometryOk: false, Wall: null);

        // WallMin may return null; then no wall row is added, yet GeometryOk can still be true.
        var wm = BushingMechanics.WallMin(c);
        if (wm is not null)
        {
            const double wallMin = 1.20;
            // A wall exactly at 1.20 passes, and only one more than eps below it fails.
            if (wm.W < wallMin - eps)
            {
                string where = WallWhere(c, wm.At);
                // At a chamfered mouth the blame goes to that chamfer. At the shoulder it goes to
                // the start chamfer when the inner radius there exceeds Rh. Everywhere else it
                // goes to the outer diameter.
                string field = wm.At.Tag == BushingWallTag.StartMouth && c.ChamferA > ChamferPresentEps
                    ? "bore.chamferStart"
                    : wm.At.Tag == BushingWallTag.EndMouth && c.ChamferB > ChamferPresentEps
                        ? "bore.chamferEnd"
                        : wm.At.Tag == BushingWallTag.Shoulder && wm.At.Rin > c.Rh + ChamferPresentEps
                            ? "bore.chamferStart"
                            : "body.outerDiameter";
                // The row is soft but gates. The with expression stores the location phrase and
                // the measured wall on the row itself.
                rows.Add(Fail(
                    "g.wall",
                    "wallThin",
                    BushingGeometryText.T("bsk.wallThin", GeoFmt(wm.W, 4), GeoFmt(wallMin, 2), where, GeoFmt(wm.At.Rout, 4), GeoFmt(wm.At.Rin, 4)),
                    field,
                    new[] { "body.outerDiameter", "bore.diameterDelta" },
                    hard: false,
                    gate: true) with { Where = where, Value = wm.W });
            }
            else
            {
                string txt = wm.Uniform
                    ? BushingGeometryText.T("bsk.wallOk.uniform", GeoFmt(wm.W, 4), GeoFmt(wallMin, 2))
                    : BushingGeometryText.T("bsk.wallOk.at", GeoFmt(wm.W, 4), GeoFmt(wallMin, 2), WallWhere(c, wm.At));
                rows.Add(new()
                {
                    Id = "g.wall",
                    State = BushingCheckState.Ok,
                    Code = "wallOk",
                    Message = txt,
                    Value = wm.W,
                });
            }
        }

        // Flange thickness and flange projection are soft checks for s02 only, and both rows can
        // be added together.
        if (s02)
        {
            if (c.Tf < 1.20 - eps)
                rows.Add(Fail(
                    "g.flt",
                    "flangeThin",
                    BushingGeometryText.T("bsk.flangeThin", GeoFmt(c.Tf, 4), GeoFmt(1.20, 2)),
                    "flange.thickness",
                    Array.Empty<string>(),
                    hard: false,
                    gate: true));
            if (c.Pf < 0.80 - eps)
                rows.Add(Fail(
                    "g.flp",
                    "flangeNarrow",
                    BushingGeometryText.T("bsk.flangeNarrow", GeoFmt(c.Pf, 4), GeoFmt(0.80, 2)),
                    "flange.outerDiameter",
                    new[] { "body.outerDiameter" },
                    hard: false,
                    gate: true));
        }

        // A straight-bore length below 1.0 blames the larger chamfer, as the chamfer-sum check
        // does.
        if (c.Lstr < 1.0 - eps)
        {
            rows.Add(Fail(
                "g.str",
                "straightShort",
                BushingGeometryText.T("bsk.straightShort", GeoFmt(c.Lstr, 4), GeoFmt(1.0, 2)),
                chamferWhere,
                new[]
                {
                    "bore.chamferStart",
                    "bore.chamferEnd",
                    "body.totalLength",
                },
                hard: false,
                gate: true));
        }

        // Soft failures do not clear GeometryOk. It is false only for invalid inputs or hard
        // failures.
        return new(rows, GeometryOk: true, Wall: wm);
    }

    /// <summary>Names the profile location of a wall point.</summary>
    public static string WallWhere(BushingChain c, BushingWallPoint e)
    {
        ArgumentNullException.ThrowIfNull(c);
        ArgumentNullException.ThrowIfNull(e);
        double z = e.Z;
        string at = GeoFmt(z, 3);
        const double tol = 1e-12;

        // In s02, z of 0 is the shoulder. The Minus side reads as flange, and the other side reads
        // as sleeve, with or without chamfer. Because this test runs first, it takes precedence
        // over the mouth tests at the same z.
        if (c.IsS02 && Math.Abs(z) <= tol)
        {
            if (e.Side == BushingProfileSide.Minus)
                return BushingGeometryText.T("bsw.shoulderFlange", at);
            return e.Rin > c.Rh + ChamferPresentEps
                ? BushingGeometryText.T("bsw.shoulderSleeveChamfer", at)
                : BushingGeometryText.T("bsw.shoulderSleeve", at);
        }

        if (Math.Abs(z - c.ZA) <= tol)
            return c.ChamferA > ChamferPresentEps
                ? BushingGeometryText.T("bsw.startMouthChamfer", at)
                : BushingGeometryText.T("bsw.startMouth", at);

        if (Math.Abs(z - c.ZB) <= tol)
            return c.ChamferB > ChamferPresentEps
                ? BushingGeometryText.T("bsw.endMouthChamfer", at)
                : BushingGeometryText.T("bsw.endMouth", at);

        // Points at the inner ends of the chamfers get their own phrases, and any other z falls
        // through to the straight bore.
        if (Math.Abs(z - (c.ZA + c.ChamferA)) <= tol)
            return BushingGeometryText.T("bsw.startChamferEnd", at);

        if (Math.Abs(z - (c.ZB - c.ChamferB)) <= tol)
            return BushingGeometryText.T("bsw.endChamferEnd", at);

        return BushingGeometryText.T("bsw.straight", at);
    }

    /// <summary>
    /// Names the profile location that owns the minimum wall.
    /// </summary>
    /// <returns>
    /// One short phrase, or <c>null</c> when <paramref name="wm"/> is <c>null</c>
    /// because <see cref="Analytic"/> found the model broken.
    /// </returns>
    public static string? WallMinimumWhere(BushingChain c, BushingWallMinimum? wm)
    {
        ArgumentNullException.ThrowIfNull(c);
        // A uniform wall gets one phrase with no location, since no single point owns the minimum.
        return wm is null ? null : wm.Uniform ? BushingGeometryText.T("bsw.uniform") : WallWhere(c, wm.At);
    }

    /// <summary>
    /// Builds a failed row. Hard and gate default to false, and also lists further fields related
    /// to the failure besides the blamed one.
    /// </summary>
    private static BushingCheckRow Fail(
        string id,
        string code,
        string message,
        string? field,
        IReadOnlyList<string> also,
        bool hard = false,
        bool gate = false) => new()
    {
        Id = id,
        State = BushingCheckState.Fail,
        Code = code,
        Message = message,
        Field = field,
        Also = also,
        Hard = hard,
        Gate = gate,
    };

    private static string GeoFmt(double v, int digits) =>
        BushingPathText.Fmt(v, digits);
}
