/*
 * Builds triangle meshes for headphone-stand parts by extruding 2D sections along a world axis.
 * Prism snaps a section, triangulates it with EarClip, and emits two caps plus side walls whose
 * normals are shared across gentle corners; the cylinder helpers and Part feed it. MemberSolids
 * reads a role's parts and shift from the model, moves each section and range with Shift, and
 * pairs each outer solid with cutter solids for its holes, notch or recess. LocalToAssembly builds
 * a pose from the same shift.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using static TorviNia.Core.Templates.HeadphoneStandPlanar;

namespace TorviNia.Geometry.Templates.HeadphoneStand;
public static class HeadphoneStandGeometry
{
  /// <summary>
  /// Grid step for S; values closer than half a step round to the same number, e.g. 0.12345678
  /// becomes 0.1234568.
  /// </summary>
  public const double Snap = 1e-7;
  public const double CutterRelief = 1.0;
  /// <summary>
  /// Corner angle in degrees up to which two adjacent side faces share one averaged normal.
  /// </summary>
  public const double SmoothAngle = 30.0;
  private static double S(double v) { return Math.Round(v / Snap) * Snap; }
  // 以截面多边形沿主轴拉伸到 [a0,a1]
  public static CadMeshData Prism(IReadOnlyList<CadVector2> polygon, char axis, double a0, double a1)
  {
    // Snapping before Clean lets nearly coincident points compare equal; reversing on a negative
    // Area fixes the winding that EarClip's positive-cross ear test and the (dy,-dx) edge normals
    // assume.
    var poly = Clean(polygon.Select(q => new CadVector2(S(q.X), S(q.Y)))).ToArray();
    if (Area(poly) < 0) Array.Reverse(poly);
    int n = poly.Length; a0 = S(a0); a1 = S(a1);
    if (n < 3 || a1 <= a0) throw new InvalidDataException("棱柱截面或拉伸范围无效。");
    // 截面法线；沿 y 轴拉伸时绕向需反转
    CadVector3 normal = ToWorld(0, 0, 1);
    // For 'y', ToWorld maps (u,v,a) to (u,a,v), a coordinate swap that mirrors the frame, so tri
    // reverses every triangle's winding.
    bool flip = axis == 'y';
    var verts = new List<CadMeshVertex>(n * 6); var indices = new List<int>(n * 12);
    var tris = EarClip(poly);
    // 底/顶面
    CadVector3 nb = flip ? new CadVector3(-normal.X, -normal.Y, -normal.Z) : normal;
    int baseIndex = verts.Count;
    // The a1 cap normal is +axis whether or not flip is set, since flip negates nb twice; the a0
    // cap below likewise always gets -axis and uses reversed triangle order.
    for (int i = 0; i < n; i++) verts.Add(new CadMeshVertex(ToWorld(poly[i].X, poly[i].Y, a1), flip ? new CadVector3(-nb.X, -nb.Y, -nb.Z) : nb));
    foreach (var (p, q, rr) in tris) tri(baseIndex + p, baseIndex + q, baseIndex + rr);
    int baseIndex0 = verts.Count;
    for (int i = 0; i < n; i++) verts.Add(new CadMeshVertex(ToWorld(poly[i].X, poly[i].Y, a0), flip ? nb : new CadVector3(-nb.X, -nb.Y, -nb.Z)));
    foreach (var (p, q, rr) in tris) tri(baseIndex0 + p, baseIndex0 + rr, baseIndex0 + q);
    // 侧面（逐边法向，平滑顶点处共享平均法向）
    var edgeNormals = new CadVector2[n];
    for (int i = 0; i < n; i++)
    {
      var a = poly[i]; var b = poly[(i + 1) % n];
      double dx = b.X - a.X, dy = b.Y - a.Y;
      double len = Math.Sqrt(dx * dx + dy * dy);
      // For a counter-clockwise ring, (dy,-dx)/len points to the right of the edge, outward;
      // zero-length edges get a zero normal and produce no wall.
      edgeNormals[i] = len < 1e-12 ? new CadVector2(0, 0) : new CadVector2(dy / len, -dx / len);
    }
    double minCos = Math.Cos(SmoothAngle * Math.PI / 180.0);
    var cap = new (int s0, int s1)?[n]; // 平滑顶点 i 处两条侧边共用的底/顶顶点
    for (int i = 0; i < n; i++)
    {
      var na = edgeNormals[(i - 1 + n) % n]; var nb2 = edgeNormals[i];
      // Corner i is smooth when its two edge normals are at most SmoothAngle apart; a regular
      // 28-gon turns 360/28 ≈ 12.9° per corner, so every corner shares normals, while a square's
      // 90° corners stay sharp.
      if (na.X * nb2.X + na.Y * nb2.Y >= minCos)
      {
        // Two unit normals at most 30° apart sum to a length of at least 2·cos 15° ≈ 1.93, so this
        // division is well defined.
        double mx = na.X + nb2.X, my = na.Y + nb2.Y; double ln = Math.Sqrt(mx * mx + my * my);
        var n3 = ToWorld(mx / ln, my / ln, 0);
        int i0 = verts.Count; verts.Add(new CadMeshVertex(ToWorld(poly[i].X, poly[i].Y, a0), n3));
        int i1 = verts.Count; verts.Add(new CadMeshVertex(ToWorld(poly[i].X, poly[i].Y, a1), n3));
        cap[i] = (i0, i1);
      }
    }
    for (int i = 0; i < n; i++)
    {
      int j = (i + 1) % n;
      if (edgeNormals[i].X == 0 && edgeNormals[i].Y == 0) continue;
      var n3 = ToWorld(edgeNormals[i].X, edgeNormals[i].Y, 0);
      int iA0, iB0, iA1, iB1;
      // Smooth corners reuse the shared vertex pair; sharp corners get fresh vertices with this
      // edge's flat normal, leaving a visible crease.
      if (cap[i] is (int, int) t) { (iA0, iA1) = t; }
      else
      {
        iA0 = verts.Count; verts.Add(new CadMeshVertex(ToWorld(poly[i].X, poly[i].Y, a0), n3));
        iA1 = verts.Count; verts.Add(new CadMeshVertex(ToWorld(poly[i].X, poly[i].Y, a1), n3));
      }
      if (cap[j] is (int, int) u) { (iB0, iB1) = u; }
      else
      {
        iB0 = verts.Count; verts.Add(new CadMeshVertex(ToWorld(poly[j].X, poly[j].Y, a0), n3));
        iB1 = verts.Count; verts.Add(new CadMeshVertex(ToWorld(poly[j].X, poly[j].Y, a1), n3));
      }
      tri(iA0, iB0, iB1); tri(iA0, iB1, iA1);
    }
    return new CadMeshData(verts.ToArray(), indices.ToArray());
    void tri(int i0, int i1, int i2)
    {
      if (flip) indices.AddRange([i0, i2, i1]);
      else indices.AddRange([i0, i1, i2]);
    }
    CadVector3 ToWorld(double u, double v, double a) => axis switch
    {
      'x' => new CadVector3(a, u, v),
      'y' => new CadVector3(u, a, v),
      _ => new CadVector3(u, v, a),
    };
  }

  // 截面多边形的耳切三角化
  public static List<(int I0, int I1, int I2)> EarClip(IReadOnlyList<CadVector2> ring)
  {
    // Positive when a→b→c turns left, i.e. counter-clockwise.
    double Cross(CadVector2 a, CadVector2 b, CadVector2 c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
    bool Inside(CadVector2 p, CadVector2 a, CadVector2 b, CadVector2 c)
    {
      double d1 = Cross(a, b, p), d2 = Cross(b, c, p), d3 = Cross(c, a, p);
      if (d1 > 1.0E-12 && d2 > 1.0E-12 && d3 > 1.0E-12) return true;
      // A point on edge a–b or b–c does not block the ear; only a point on c–a, the diagonal the
      // ear would create, is checked further.
      if (Math.Abs(d3) > 1.0E-12 || d1 < -1.0E-12 || d2 < -1.0E-12) return false;
      // 共线：仅当顶点严格落在边内部（非前置端点）
      double t = ((p.X - c.X) * (a.X - c.X) + (p.Y - c.Y) * (a.Y - c.Y)) / ((a.X - c.X) * (a.X - c.X) + (a.Y - c.Y) * (a.Y - c.Y));
      return t > 1.0E-12 && t < 1.0 - 1.0E-12;
    }
    var idx = Enumerable.Range(0, ring.Count).ToList();
    var tris = new List<(int, int, int)>(ring.Count);
    // Bounds the outer loop; each pass removes one vertex, so a ring of n points needs at most n-3
    // passes.
    int guard = ring.Count * ring.Count + 10;
    while (idx.Count > 3 && guard-- > 0)
    {
      bool earFound = false;
      for (int k = 0; k < idx.Count; k++)
      {
        // Tries b as an ear tip; flat or reflex corners are skipped. For (0,0),(1,0),(1,1),(0,1)
        // the first ear is (3,0,1), leaving (1,2,3) for the final triangle.
        int ia = idx[(k - 1 + idx.Count) % idx.Count], ib = idx[k], ic = idx[(k + 1) % idx.Count];
        var a = ring[ia]; var b = ring[ib]; var c = ring[ic];
        if (Cross(a, b, c) <= 1.0E-12) continue;
        bool hasInside = false;
        foreach (int m in idx)
          if (m != ia && m != ib && m != ic && Inside(ring[m], a, b, c)) { hasInside = true; break; }
        if (hasInside) continue;
        tris.Add((ia, ib, ic)); idx.RemoveAt(k); earFound = true; break;
      }
      // With no usable ear, a collinear vertex is dropped instead, emitting a zero-area triangle;
      // if none exists the ring is rejected.
      if (!earFound)
      {
        // 退化共线顶点：删除第一个共线顶点以推进
        int best = -1;
        for (int k = 0; k < idx.Count && best < 0; k++)
        {
          var a = ring[idx[(k - 1 + idx.Count) % idx.Count]]; var b = ring[idx[k]]; var c = ring[idx[(k + 1) % idx.Count]];
          if (Math.Abs(Cross(a, b, c)) <= 1.0E-12) best = k;
        }
        if (best < 0) throw new InvalidDataException("截面不是简单多边形，无法三角化。");
        // 移除退化顶点
        int ix = idx[(best - 1 + idx.Count) % idx.Count]; int iy = idx[best]; int iz = idx[(best + 1) % idx.Count];
        tris.Add((ix, iy, iz)); idx.RemoveAt(best);
      }
    }
    if (idx.Count == 3 && Cross(ring[idx[0]], ring[idx[1]], ring[idx[2]]) > -1.0E-12)
      tris.Add((idx[0], idx[1], idx[2]));
    return tris;
  }

  // 圆柱为棱柱特例
  public static CadMeshData CylinderZ(double cx, double cy, double r, double z0, double z1, int n)
    => Prism(Circle(cx, cy, r, n), 'z', z0, z1);
  public static CadMeshData CylinderY(double cx, double cz, double r, double y0, double y1, int n)
    => Prism(Circle(cx, cz, r, n), 'y', y0, y1);

  // local→装配：把截面与区间整体平移
  private static (CadVector2[] Poly, double A0, double A1) Shift(IReadOnlyList<CadVector2> poly, char axis, double a0, double a1, CadVector3 s)
  {
    // Splits the world offset into section u, section v and axis parts exactly as ToWorld
    // assembles them; e.g. axis 'y' with s=(2,3,4) moves the section by (2,4) and the range by 3.
    double ds = axis switch { 'x' => s.Y, 'y' => s.X, _ => s.X };
    double dt = axis switch { 'x' => s.Z, 'y' => s.Z, _ => s.Y };
    double da = axis switch { 'x' => s.X, 'y' => s.Y, _ => s.Z };
    return (poly.Select(q => new CadVector2(q.X + ds, q.Y + dt)).ToArray(), a0 + da, a1 + da);
  }

  private static CadMeshData Part(IReadOnlyList<CadVector2> poly, char axis, double a0, double a1, CadVector3 s)
  {
    var (P, A0, A1) = Shift(poly, axis, a0, a1, s);
    return Prism(P, axis, A0, A1);
  }

  // 部件的装配级外形及其孔/切除体
  public static IReadOnlyList<(CadMeshData Outer, IReadOnlyList<CadMeshData> PinHoles)> MemberSolids(HeadphoneStandModel model, string role)
  {
    ArgumentNullException.ThrowIfNull(model);
    var s = model.LocalShift(role);
    var list = new List<(CadMeshData, IReadOnlyList<CadMeshData>)>();
    bool clampDone = false;
    foreach (var part in model.MemberParts(role))
    {
      if (part.Tag is "jawLb" or "jawLn" or "jawLt")
      {
        // The three jaw tags describe one clamp, built on the first one seen; later ones are
        // skipped.
        if (clampDone) continue; clampDone = true;
        var c = model.Clamp; double W = c.W;
        var outer = Part([new CadVector2(-W / 2.0, c.YS0), new CadVector2(W / 2.0, c.YS0), new CadVector2(W / 2.0, c.YTip), new CadVector2(-W / 2.0, c.YTip)],
          'z', c.ZLb, c.ZLi, s);
        // Apex at x=±b and shoulders at x=±h, y±F/2 put each slanted notch edge at 60° to the x
        // axis, a 120° V; F=6 gives b≈3.46, h≈1.73. rem reaches 1 past the half-width so the notch
        // breaks through the side, toward -x when Side ≤ 0, otherwise +x.
        double b = c.F / Math.Sqrt(3.0), h = c.F / (2.0 * Math.Sqrt(3.0)), y = c.Ys, F = c.F, rem = W / 2.0 + 1.0;
        // The pin hole overruns the clamp by 1 at each end along z so it passes through both
        // faces.
        var pinHoles = new List<CadMeshData>
        {
          Part(Circle(0, y, c.Dh / 2.0, 28), 'z', c.ZLb - 1.0, c.ZLi + 1.0, s),
        };
        // 夹口切除体（按夹持侧朝向）
        var palm = c.Side <= 0
          ? new[] { new CadVector2(b, y), new CadVector2(h, y + F / 2), new CadVector2(-rem, y + F / 2), new CadVector2(-rem, y - F / 2), new CadVector2(h, y - F / 2) }
          : new[] { new CadVector2(-b, y), new CadVector2(-h, y - F / 2), new CadVector2(rem, y - F / 2), new CadVector2(rem, y + F / 2), new CadVector2(-h, y + F / 2) };
        // The notch cutter spans only ZN0..ZN1 along z and shares the cutter list with the pin
        // hole.
        pinHoles.Add(Part(palm, 'z', c.ZN0, c.ZN1, s));
        list.Add((outer, pinHoles));
        continue;
      }
      if (part.Tag == "plate")
      {
        var n = model.Wall;
        var outer = Part(part.Outer, 'y', part.A0, part.A1, s);
        // Two holes at section (0,Z1) and (0,Z2), which for axis 'y' means world x=0 and those z
        // values, each overrunning the plate by 1.
        var holes = new[] { n.Z1, n.Z2 }.Select(z => Part(Circle(0, z, n.Dh / 2.0, 28), 'y', part.A0 - 1.0, part.A1 + 1.0, s)).ToArray();
        list.Add((outer, holes));
        continue;
      }
      if (part.Tag == "pad")
        {
          var r = part.Recess; double d = r.Depth;
          var outer = Part(part.Outer, 'z', part.A0, part.A1, s);
          // The recess starts 1 outside the A0 face and ends d inside, so it opens only on that
          // face.
          var recess = Part(Circle(r.X, r.Y, r.R, 28), 'z', part.A0 - 1.0, part.A0 + d, s);
          list.Add((outer, [recess]));
          continue;
        }
      list.Add((Part(part.Outer, part.Axis, part.A0, part.A1, s), Array.Empty<CadMeshData>()));
    }
    return list;
  }

  // 局部→装配坐标：纯平移位姿
  public static CadRigidPose LocalToAssembly(HeadphoneStandModel model, string role)
  {
    ArgumentNullException.ThrowIfNull(model);
    var s = model.LocalShift(role);
    // The first vector is the negated shift and the other three are the world unit axes, so the
    // pose carries no rotation.
    return new CadRigidPose(new CadVector3(-s.X, -s.Y, -s.Z), new CadVector3(1, 0, 0), new CadVector3(0, 1, 0), new CadVector3(0, 0, 1));
  }
}
