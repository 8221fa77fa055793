using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorviNia.Geometry.Templates.SpongeRack;

/// <summary>The print-down candidates for a sponge rack, the overhang each one leaves, and the one
/// picked among them.</summary>
public static class SpongeRackPrintPose
{
  /// <summary>Noise floor (mm²), 0.01: a face with less area than this is tessellation noise, not a
  /// real face, and is not counted as overhang.</summary>
  public const double NoiseArea = 0.01;

  /// <summary>Distance from the bed, in mm: a down-face whose centroid sits within this of the
  /// lowest point of the mesh is where the part is RESTING, not where it is hanging, and is not
  /// counted as overhang.</summary>
  public const double BedDistance = 0.05;

  /// <summary>Orient candidate <paramref name="id"/>: the direction, in model coordinates, that
  /// faces the bed, and the pose that puts the model there. <c>top-down</c> and <c>back-down</c>
  /// are known; any other id keeps the model as it is.</summary>
  public static (CadVector3 Up, CadRigidPose Pose) Pose(string id) => id switch
  {
    "top-down" => (new CadVector3(0, 0, 1), new CadRigidPose(CadVector3.Zero, new(1, 0, 0), new(0, -1, 0), new(0, 0, -1))),
    "back-down" => (new CadVector3(0, 1, 0), new CadRigidPose(CadVector3.Zero, new(1, 0, 0), new(0, 0, -1), new(0, 1, 0))),
    _ => (new CadVector3(0, 0, -1), CadRigidPose.Identity),
  };

  /// <summary>Every candidate of <paramref name="model"/>'s <see cref="SpongeRackModel.Style"/> —
  /// <see cref="SpongeRackTemplateDefinition.PoseCandidates"/>, in which order is the preference
  /// among equals — scored against <paramref name="mesh"/>.</summary>
  public static IReadOnlyList<SpongeRackPoseCandidate> Candidates(SpongeRackModel model, CadMeshData mesh)
  {
    ArgumentNullException.ThrowIfNull(model);
    ArgumentNullException.ThrowIfNull(mesh);
    var result = new List<SpongeRackPoseCandidate>();
    foreach (var id in SpongeRackTemplateDefinition.PoseCandidates(model.Style))
    {
      var (up, pose) = Pose(id);
      // The pose's up vector is passed as the overhang's down direction, because that model
      // direction is the one facing the bed after the pose.
      var (overhang, over) = Overhang(model, mesh, up);
      result.Add(new SpongeRackPoseCandidate(id, overhang, pose, over));
    }
    return result;
  }

  /// <summary>The one candidate actually chosen: the first
  /// <see cref="SpongeRackPoseCandidate.NeedsSupport"/>-free one; otherwise the candidate with
  /// least <see cref="SpongeRackPoseCandidate.Area"/>, ties keeping
  /// <see cref="SpongeRackTemplateDefinition.PoseCandidates"/>'s preference.</summary>
  public static SpongeRackPoseCandidate Choose(SpongeRackModel model, CadMeshData mesh)
  {
    var cs = Candidates(model, mesh);
    // The tolerance means a later candidate must beat the best area by more than 1e-9 to replace
    // it, so near-ties keep the earlier, preferred candidate. cs[0] throws if the style yields no
    // candidates.
    return cs.FirstOrDefault(c => !c.NeedsSupport) ?? cs.Skip(1).Aggregate(cs[0], (best, c) => c.Area < best.Area - 1e-9 ? c : best);
  }

  /// <summary>Downward-facing area (footprint of surfaces the slicer has to bridge), in
  /// <paramref name="model"/>'s units² — <c>0.5·‖edge₁ × edge₂‖</c> summed over the triangles of
  /// <paramref name="mesh"/> whose normal points more than 45° towards <paramref name="down"/> —
  /// skipping faces with area below <see cref="NoiseArea"/>, and faces whose centroid sits within
  /// <see cref="BedDistance"/> of the lowest point over ALL of <paramref name="mesh"/> along
  /// <paramref name="down"/>: those are a part resting on the plate, not hanging from it.
  /// <c>By</c> names the parts that caused that area, largest share first: each face is credited to
  /// the first part (<see cref="SpongeRackPart.Tag"/>) whose bounding box holds its centroid, else
  /// to <c>body</c>. <paramref name="mesh"/> and <paramref name="model"/> are assumed to already
  /// agree on units.</summary>
  public static (double Overhang, IReadOnlyList<string> By) Overhang(SpongeRackModel model, CadMeshData mesh, CadVector3 down)
  {
    ArgumentNullException.ThrowIfNull(model);
    ArgumentNullException.ThrowIfNull(mesh);
    // Largest projection on the down direction is the point nearest the bed; an empty vertex list
    // makes Max throw.
    var roof = mesh.Vertices.Max(v => Proj(v.Position, down));
    var cos45 = Math.Sqrt(0.5); // √½
    var total = 0.0;
    var byTag = new Dictionary<string, double>(StringComparer.Ordinal);
    var bounds = model.Parts.Select(p => (p.Tag, Bounds: SpongeRackSolid.BoundsOf(p.Pieces))).ToList();
    // The area factor (0.5·|N|, N = a × b twice over) and the normalisation the dot product used to
    // cost both stay inline — true scalars accumulated per part, no tuple churn per triangle.
    var indices = mesh.TriangleIndices;
    for (var i = 0; i < indices.Length; i += 3)
    {
      var va = mesh.Vertices[indices[i]].Position;
      var vb = mesh.Vertices[indices[i + 1]].Position;
      var vc = mesh.Vertices[indices[i + 2]].Position;
      var ax = vb.X - va.X; var ay = vb.Y - va.Y; var az = vb.Z - va.Z;
      var ex = vc.X - va.X; var ey = vc.Y - va.Y; var ez = vc.Z - va.Z;
      var cx = ay * ez - az * ey; var cy = az * ex - ax * ez; var cz = ax * ey - ay * ex;
      var n = Math.Sqrt(cx * cx + cy * cy + cz * cz);
      // Degenerate triangles have no normal and no area, and would divide by zero below.
      if (n < 1e-12) continue;
      // Cosine of the angle between the face normal and down, dividing by n instead of
      // normalising; exactly 45° is not overhang. Example: normal (0,0,-1) with down (0,0,-1)
      // gives 1, counted; a wall normal gives 0, skipped.
      if ((cx * down.X + cy * down.Y + cz * down.Z) / n <= cos45 + 1e-9) continue;
      var area = n / 2;
      if (area < NoiseArea) continue;
      var centroid = new CadVector3((va.X + vb.X + vc.X) / 3, (va.Y + vb.Y + vc.Y) / 3, (va.Z + vb.Z + vc.Z) / 3);
      // Faces at most BedDistance above the lowest point rest on the bed, so they add nothing.
      if (Proj(centroid, down) >= roof - BedDistance) continue;
      total += area;
      // A default tuple has a null Tag, which sends faces outside every box to body; the first
      // matching box wins where boxes overlap.
      var owner = bounds.FirstOrDefault(p => Contains(p.Bounds, centroid)).Tag ?? "body";
      byTag[owner] = byTag.GetValueOrDefault(owner) + area;
    }
    var overhang = total;
    // Only parts that actually contributed area are listed; an empty list means no overhang at
    // all.
    IReadOnlyList<string> by = [.. from p in byTag orderby p.Value descending select p.Key];
    return (overhang, by);
  }

  /// <summary><paramref name="p"/> projected onto <paramref name="d"/>.</summary>
  static double Proj(CadVector3 p, CadVector3 d) => p.X * d.X + p.Y * d.Y + p.Z * d.Z;

  /// <summary><paramref name="b"/>'s <c>[xMin, xMax, yMin, yMax, zMin, zMax]</c> with a hair of
  /// <see cref="NoiseArea"/>'s own tolerance either way, so rounding in a centroid the closed mesh
  /// carried through a few floating-point steps can't drop it outside every box.</summary>
  static bool Contains(double[] b, CadVector3 p) =>
    p.X >= b[0] - NoiseArea && p.X <= b[1] + NoiseArea &&
    p.Y >= b[2] - NoiseArea && p.Y <= b[3] + NoiseArea &&
    p.Z >= b[4] - NoiseArea && p.Z <= b[5] + NoiseArea;
}
