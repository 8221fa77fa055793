/*
 * Builds the text and face-region data for a shim wedge from its model and contact data. RealText
 * and NearText turn contact data into joined descriptive phrases. RegionsOf, RegionPlace and
 * SectionPlanes derive the face regions, their role/shape pairs and the cutting planes from model
 * flags and dimensions. RegionAt finds which body face a point lies on, using Inside to project
 * that face onto its own plane.
 */
using System;
using System.Collections.Generic;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates
{
    /// <summary>
    /// 垫片楔体中文描述与面命名的纯解析。
    /// 与输入实例解耦，故保持公开静态形态。
    /// </summary>
    public static partial class ShimWedgeParameterResolver
    {
        /// <summary>纯函数：真实贴合说明。</summary>
        public static string RealText(ShimWedgeContact ct)
        {
            if (ct == null) return Phrase("real.unknown");
            // A full-face contact ends here, so segments and points are only listed for other
            // states.
            if (ct.State == "face") return Phrase("real.face", R(ct.Geometric, 1));
            var parts = new List<string>();
            foreach (var sg in ct.RealSegments)
                parts.Add(Phrase("real.line", LocText(new[] { sg.A, sg.B })));
            foreach (var p in ct.RealPoints)
                parts.Add(Phrase("real.point", LocText(new[] { p.Q })));
            // Segment phrases come before point phrases, joined by a full-width semicolon; with
            // neither, the "none" phrase is returned instead of an empty string.
            return parts.Count > 0 ? string.Join("；", parts) : Phrase("real.none");
        }

        /// <summary>纯函数：靠近说明。</summary>
        public static string NearText(ShimWedgeContact ct)
        {
            if (ct == null || ct.State != "near" || ct.NearGap == null) return "";
            double g = ct.NearGap.Value;
            bool edge = ct.NearMode == "edge";
            string loc = LocText(ct.NearAt);
            // A negative gap means penetration: for g = -0.002 the pen phrase gets 0.002, so the
            // shown amount is never negative.
            return !(g < 0)
                ? Phrase(edge ? "near.gapEdge" : "near.gap", R(g, 4), loc)
                  : Phrase(edge ? "near.penEdge" : "near.pen", R(-g, 4), loc);
        }

        /// <summary>纯函数：垫片楔体的本体面区域 (region)。</summary>
        public static IReadOnlyList<string> RegionsOf(ShimWedgeModel m)
        {
            ArgumentNullException.ThrowIfNull(m);
            // The order is fixed: the main face first, then groove and edge when present, and
            // bottom always last.
            var r = new List<string> { m.Wedge ? "slope" : "top" };
            if (m.Grooved) r.Add("groove");
            // A chamfer size at or below 1e-12 counts as zero, so no edge region is added.
            if (m.C > 1e-12) r.Add("edge");
            r.Add("bottom");
            return r;
        }

        /// <summary>
        /// Unknown region names give null rather than a default pair.
        /// </summary>
        public static (string role, string shape)? RegionPlace(string region)
            => region switch
            {
                "top" or "slope" => ("shape", "main"),
                "edge" => ("shape", "detail"),
                "groove" => ("groove", "groove"),
                "bottom" => ("support", "ground"),
                _ => null
            };

        /// <summary>纯函数：剖切平面：
        /// long 过坡脚 y（越出宽度则取中线 y=0）走长度；cross 过坡脚 x（越出长度则取中点）垂直长度；
        /// groove 仅带槽时（垂 y 的 y=0 平面）。</summary>
        public static IReadOnlyList<ShimWedgeSectionPlane> SectionPlanes(ShimWedgeModel m)
        {
            ArgumentNullException.ThrowIfNull(m);
            // The foot y is kept only strictly inside half the width: with W = 10, fy = 6 falls
            // outside, so y becomes 0.
            double y = m.Foot.Y is double fy && Math.Abs(fy) < m.W / 2 ? fy : 0;
            // The foot x must lie strictly between 0 and L, so fx = 0 or fx = L falls back to L /
            // 2.
            double cx = m.Foot.X is double fx && fx > 0 && fx < m.L ? fx : m.L / 2;
            var r = new List<ShimWedgeSectionPlane>
            {
                new ShimWedgeSectionPlane("long", new CadVector3(0, -1, 0), -y),
                new ShimWedgeSectionPlane("cross", new CadVector3(1, 0, 0), cx)
            };
            if (m.Grooved)
                r.Add(new ShimWedgeSectionPlane("groove", new CadVector3(0, -1, 0), 0));
            return r;
        }

        /// <summary>纯函数：某点所在的本体面区域（在面多边形投影平面内判内，
        /// 多面命中取距离最近的）；带槽时落在槽面记 groove；无本体时取理论面。</summary>
        public static string RegionAt(ShimWedgeModel m, CadVector3 p)
        {
            ArgumentNullException.ThrowIfNull(m);
            string theo = m.Wedge ? "slope" : "top";
            if (m.Body is null) return theo;
            ShimWedgeFace best = null;
            double bestD = double.PositiveInfinity;
            foreach (var f in m.Body.Faces)
            {
                var n = f.Normal;
                // Distance from p to the face plane, measured along the normal from the face's
                // first vertex.
                double d = Math.Abs((n.X * (p.X - f.Points[0].X) + n.Y * (p.Y - f.Points[0].Y)
                    + n.Z * (p.Z - f.Points[0].Z)));
                // The cheap distance test runs before the polygon test; the strict comparison
                // keeps the earlier face on ties.
                if (d >= bestD) continue;
                if (!Inside(f, p)) continue;
                best = f;
                bestD = d;
            }
            // A top, slope or unnamed face, or no hit at all, falls back to the theoretical face.
            return best?.Region switch { "groove" => "groove", "edge" => "edge", "bottom" => "bottom", _ => theo };
        }

        private static bool Inside(ShimWedgeFace f, CadVector3 p)
        {
            // 把 3D 面投到它自身平面
            var n = f.Normal;
            // The Z seed is swapped for X when the normal is close to Z, because the cross product
            // would then be near zero.
            var seed = Math.Abs(n.Z) < 0.9 ? new CadVector3(0, 0, 1) : new CadVector3(1, 0, 0);
            var u = Unit(new CadVector3(seed.Y * n.Z - seed.Z * n.Y, seed.Z * n.X - seed.X * n.Z,
                seed.X * n.Y - seed.Y * n.X));
            // n × u gives v, the second axis in the plane, perpendicular to u.
            var v = new CadVector3(n.Y * u.Z - n.Z * u.Y, n.Z * u.X - n.X * u.Z, n.X * u.Y - n.Y * u.X);
            CadVector2 Proj(CadVector3 q) => new CadVector2(
                q.X * u.X + q.Y * u.Y + q.Z * u.Z, q.X * v.X + q.Y * v.Y + q.Z * v.Z);
            var poly = new List<CadVector2>();
            foreach (var q in f.Points) poly.Add(Proj(q));
            return ShimWedgePlanar.InConvex(Proj(p), poly, 1e-6);
        }

        private static CadVector3 Unit(CadVector3 a)
        {
            double l = Math.Sqrt(a.X * a.X + a.Y * a.Y + a.Z * a.Z);
            // A near-zero vector is returned unchanged, which avoids dividing by zero.
            return l > 1e-15 ? new CadVector3(a.X / l, a.Y / l, a.Z / l) : a;
        }
    }
}
