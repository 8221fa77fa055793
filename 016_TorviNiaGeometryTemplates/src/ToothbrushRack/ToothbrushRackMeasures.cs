/*
 * Measures a rack mesh by casting rays. Cast returns sorted hit distances along a ray against
 * every triangle, and Span, First and Inside build widths, nearest hits and point containment on
 * it. The other methods pick probe points from the model's levels, slots and tray sizes and turn
 * the ray results into hole diameters and centres, ring sizes, outlet size, cell width and the
 * rack-to-tray gap. OutlineOverhang instead scans every vertex against the rounded outline.
 */
using System.Numerics;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.ToothbrushRack
{
    public static class ToothbrushRackMeasures
    {
        /// Sorted distances of all crossings with the mesh (Moller-Trumbore: does not need surface orientation).
        public static IReadOnlyList<double> Cast(CadMeshData mesh, CadVector3 origin, CadVector3 direction)
        {
            ArgumentNullException.ThrowIfNull(mesh);
            var result = new List<double>();
            var idx = mesh.TriangleIndices;
            // Each consecutive index triple is one triangle; an empty index list gives no hits.
            for (var t = 0; t < idx.Length; t += 3)
            {
                var v0 = mesh.Vertices[idx[t]].Position;
                var v1 = mesh.Vertices[idx[t + 1]].Position;
                var v2 = mesh.Vertices[idx[t + 2]].Position;
                var e1x = v1.X - v0.X; var e1y = v1.Y - v0.Y; var e1z = v1.Z - v0.Z;
                var e2x = v2.X - v0.X; var e2y = v2.Y - v0.Y; var e2z = v2.Z - v0.Z;
                var px = direction.Y * e2z - direction.Z * e2y;
                var py = direction.Z * e2x - direction.X * e2z;
                var pz = direction.X * e2y - direction.Y * e2x;
                var det = e1x * px + e1y * py + e1z * pz;
                // A near-zero determinant means the ray runs parallel to the triangle's plane, so
                // that triangle is skipped.
                if (Math.Abs(det) < 1e-14) continue;
                var inv = 1.0 / det;
                var tx = origin.X - v0.X; var ty = origin.Y - v0.Y; var tz = origin.Z - v0.Z;
                var u = (tx * px + ty * py + tz * pz) * inv;
                // u and v are barycentric coordinates. The small tolerance keeps hits exactly on
                // an edge, which neighbouring triangles may then both report.
                if (u < -1e-9 || u > 1 + 1e-9) continue;
                var qx = ty * e1z - tz * e1y;
                var qy = tz * e1x - tx * e1z;
                var qz = tx * e1y - ty * e1x;
                var v = (direction.X * qx + direction.Y * qy + direction.Z * qz) * inv;
                if (v < -1e-9 || u + v > 1 + 1e-9) continue;
                var d = (e2x * qx + e2y * qy + e2z * qz) * inv;
                // d is measured in multiples of the direction's length. Only hits strictly ahead
                // of origin are kept.
                if (d > 1e-9) result.Add(d);
            }
            // Ascending order lets callers take index 0 as the nearest hit.
            result.Sort();
            return result;
        }

        /// <summary>
        /// Full width through center along direction: the nearest hit forward plus the nearest hit
        /// backward, or null if either side misses.
        /// </summary>
        public static double? Span(CadMeshData mesh, CadVector3 center, CadVector3 direction)
        {
            var plus = Cast(mesh, center, direction);
            var minus = Cast(mesh, center, new CadVector3(-direction.X, -direction.Y, -direction.Z));
            return plus.Count > 0 && minus.Count > 0 ? plus[0] + minus[0] : null;
        }

        public static double? First(CadMeshData mesh, CadVector3 origin, CadVector3 direction)
        {
            var hits = Cast(mesh, origin, direction);
            return hits.Count > 0 ? hits[0] : null;
        }

        /// <summary>
        /// Odd-even test: counts surface crossings along one fixed ray. Hits less than 1e-7 apart
        /// merge, so a ray through a shared edge counts once.
        /// </summary>
        public static bool Inside(CadMeshData mesh, CadVector3 point)
        {
            ArgumentNullException.ThrowIfNull(mesh);
            var d = new CadVector3(0.5773502691896258, 0.5774502691896258, 0.5771502691896259);
            var n = Math.Sqrt(d.X * d.X + d.Y * d.Y + d.Z * d.Z);
            // Normalizing makes hit distances true lengths for the 1e-7 merge.
            d = new CadVector3(d.X / n, d.Y / n, d.Z / n);
            var hits = Cast(mesh, point, d);
            var count = 0;
            var last = double.NegativeInfinity;
            foreach (var h in hits)
            {
                if (h - last > 1e-7) count++;
                last = h;
            }
            return count % 2 == 1;
        }

        /// (diameter, dx, dy) on the horizontal line through the middle of the level hole.
        public static (double? Diameter, double? Dx, double? Dy) Hole(
            ToothbrushRackModel m, CadMeshData mesh, string id)
        {
            ArgumentNullException.ThrowIfNull(m);
            // Returns nulls unless the form is holes and both the point and the levels exist.
            if (m.Form != "holes" || m.PointOf(id) is not { } point || m.Levels is not { } levels)
                return (null, null, null);
            var guide = m.Parts.FirstOrDefault(p => p.Tag == "guideTop");
            var guideThickness = guide is null ? 0.0 : guide.Z1 - guide.Z0 - 0.5;
            // The probe height is half of ZGuideBottom + ZGuideTop - guideThickness;
            // guideThickness is zero when there is no guideTop part.
            var z = (levels.ZGuideBottom + levels.ZGuideTop - guideThickness) / 2.0;
            var center = new CadVector3(point.X, point.Y, z);
            var plusX = Cast(mesh, center, new CadVector3(1, 0, 0));
            var minusX = Cast(mesh, center, new CadVector3(-1, 0, 0));
            var plusY = Cast(mesh, center, new CadVector3(0, 1, 0));
            var minusY = Cast(mesh, center, new CadVector3(0, -1, 0));
            if (plusX.Count == 0 || minusX.Count == 0 || plusY.Count == 0 || minusY.Count == 0)
                return (null, null, null);

            // The diameter is the X span, and each centre is shifted by half the difference of its
            // two hits. For example, point.X 10 with hits 3 forward and 5 back gives diameter 8
            // and centre 9.
            return (plusX[0] + minusX[0], point.X + (plusX[0] - minusX[0]) / 2.0,
                point.Y + (plusY[0] - minusY[0]) / 2.0);
        }

        /// (width at rest, height over the wall) of the ring.
        public static (double? RestWidth, double? OverWall) Ring(ToothbrushRackModel m, CadMeshData mesh, string id)
        {
            ArgumentNullException.ThrowIfNull(m);
            if (m.PointOf(id) is not { } position || !m.Slots.TryGetValue(id, out var slot)) return (null, null);

            var restZ = m.ZRest + m.RingHeight;
            var restWidth = Span(mesh, new CadVector3(position.X, position.Y, restZ - 0.3),
                new CadVector3(1, 0, 0));
            var zTop = restZ + 10.0;
            // The probe X lies Dt/2 + RingWall/2 to the +X side of the point.
            var xWall = position.X + slot.Dt / 2.0 + m.RingWall / 2.0;
            var wall = First(mesh, new CadVector3(xWall, position.Y, zTop), new CadVector3(0, 0, -1));
            // zTop minus the downward hit distance is the height of the first surface met; e.g.
            // zTop 30 and a hit at 7 give 23.
            var overWall = wall is { } w ? zTop - w : (double?)null;
            return (restWidth, overWall);
        }

        public static double? Outlet(ToothbrushRackModel m, CadMeshData mesh, string id)
        {
            ArgumentNullException.ThrowIfNull(m);
            if (m.PointOf(id) is not { } point || !m.Slots.TryGetValue(id, out var slot)) return null;

            // The probe is shifted equally in X and Y; e.g. Dt 10 and Bar 4 give about 2.9.
            var offset = (slot.Dt / 2.0 + m.Bar / 2.0) / (1.0 + Math.Sqrt(2.0));
            var z = m.ZBase + m.Tb / 2.0;
            var cx = point.X + offset;
            var cy = point.Y + offset;
            var diagonal = Math.Sqrt(0.5);
            var spans = new[]
            {
                First(mesh, new CadVector3(cx, cy, z), new CadVector3(-1, 0, 0)),
                First(mesh, new CadVector3(cx, cy, z), new CadVector3(0, -1, 0)),
                First(mesh, new CadVector3(cx, cy, z), new CadVector3(diagonal, diagonal, 0)),
            };
            // Twice the nearest of the three wall distances, or null if any ray misses.
            return spans.All(v => v.HasValue) ? 2.0 * spans.Min()!.Value : (double?)null;
        }

        public static double? CellWidth(ToothbrushRackModel m, CadMeshData mesh, string id)
        {
            ArgumentNullException.ThrowIfNull(m);
            if (m.Form != "cells" || m.PointOf(id) is not { } point) return null;

            // Works only for the cells form: the X span at the height midway between LipTop and H.
            return Span(mesh, new CadVector3(point.X, point.Y, (m.LipTop + m.H) / 2.0), new CadVector3(1, 0, 0));
        }

        public static double? FitGap(ToothbrushRackModel m, CadMeshData rack, CadMeshData tray)
        {
            ArgumentNullException.ThrowIfNull(m);
            if (m.Tray is not { } geometry) return null;

            // The probe sits at X 0, Y -(SkirtHd + C/2), midway between ZSkirt and HT. The gap is
            // the rack distance going +Y plus the tray distance going -Y.
            var z = (geometry.ZSkirt + geometry.HT) / 2.0;
            var origin = new CadVector3(0, -geometry.SkirtHd - geometry.C / 2.0, z);
            var rackGap = First(rack, origin, new CadVector3(0, 1, 0));
            var trayGap = First(tray, origin, new CadVector3(0, -1, 0));
            return rackGap is { } r && trayGap is { } t ? r + t : (double?)null;
        }

        public static double OutlineOverhang(ToothbrushRackModel m, string role, CadMeshData mesh)
        {
            ArgumentNullException.ThrowIfNull(m);
            ArgumentNullException.ThrowIfNull(mesh);
            double hw;
            double hd;
            double r;
            if (role == "dripTray" && m.Tray is { } tray)
            {
                hw = tray.OutHw;
                hd = tray.OutHd;
                r = tray.OutR;
            }
            else
            {
                hw = m.Hw;
                hd = m.Hd;
                r = m.R;
            }
            // Clamps the corner radius into the range 0 to min(hw, hd).
            r = Math.Max(0.0, Math.Min(r, Math.Min(hw, hd)));
            var maximum = 0.0;
            foreach (var vertex in mesh.Vertices)
            {
                var p = vertex.Position;
                // The overhang is the negated rounded-outline signed distance. The maximum starts
                // at 0, so a mesh with no positive value, or no vertices, returns 0.
                var overhang = -ToothbrushRackPolygons.SignedDistanceRounded(p.X, p.Y, hw, hd, r);
                if (overhang > maximum) maximum = overhang;
            }
            return maximum;
        }
    }
}
