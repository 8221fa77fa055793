/*
 * Builds unit-sized triangle meshes for CAD primitives, each centered on the origin with y from
 * -0.5 to 0.5 and a widest radius of 0.5, where every vertex carries a position, normal and UV.
 * The frustum and the sphere place their vertices and indices directly. The hemisphere, capsule
 * and rounded cylinder instead build a 2D (radius, y) profile ordered from bottom to top and pass
 * it to a shared routine that revolves it around the Y axis. Each call fills fresh vertex and
 * index lists, adds triangles three indices at a time and wraps the result in a StandardMesh, so
 * calls share no state.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Meshes;

namespace TorviNia.Rendering.Geometry
{
    /// <summary>
    /// Creates unit parametric primitives (center-origin; extents scaled separately).
    /// Winding: outward-facing front faces.
    /// </summary>
    public static class CadParameterizedMeshFactory
    {
        /// <summary>
        /// Creates a Frustum unit (radius 0.5, height 1.0, center-origin) with the given top/bottom ratio.
        /// topRadiusRatio in [0, 1]: 1.0 = cylinder, 0.0 = cone.
        /// </summary>
        public static StandardMesh CreateFrustum(int radialSegments, double topRadiusRatio)
        {
            // The ratio is clamped to [0, 1] and scaled by the bottom radius 0.5, so a ratio of
            // 0.5 gives topR = 0.25 and any ratio above 1 gives a cylinder.
            var topR = (float)(0.5 * Math.Clamp(topRadiusRatio, 0.0, 1.0));
            // The capacity matches the vertices added below: a center, three rings and, when there
            // is a top, a fourth ring plus a top center. For 16 segments that is 66 vertices, or
            // 49 for a cone.
            var vertices = new List<PositionNormalTextureVertex>(topR > 0.000001f ? radialSegments * 4 + 2 : radialSegments * 3 + 1);
            // Each segment adds at most four triangles (bottom cap, two side, top cap), which is
            // 12 indices.
            var indices = new List<int>(radialSegments * 12);

            // Bottom center cap — normal -Y, UV from radial projection.
            int bottomCenterIndex = vertices.Count;
            vertices.Add(new PositionNormalTextureVertex(
                new Vector3(0f, -0.5f, 0f),
                -Vector3.UnitY,
                new Vector2(0.5f, 0.5f)));

            // Bottom ring (-Y normal).
            int bottomRingStart = vertices.Count;
            // Cap vertices share positions with the side ring below but stay separate so the rim
            // keeps a hard edge: cap normals point straight down while side normals follow the
            // slant.
            AddRadialRing(vertices, radialSegments, 0.5f, -0.5f,
                (_) => -Vector3.UnitY,
                capTextureCoordinates: true);

            // Side bottom ring (for smooth side normals).
            int sideBottomStart = vertices.Count;
            // The side normal's Y part is the radius drop over the unit height, taken before
            // normalizing. A cylinder (topR 0.5) gets 0 and horizontal normals; a cone gets 0.5,
            // which normalizes to a Y of about 0.447.
            float sideNormalY = 0.5f - topR; // consistent normal tilt
            AddRadialRing(vertices, radialSegments, 0.5f, -0.5f,
                (angle) => Vector3.Normalize(new Vector3(MathF.Cos(angle), sideNormalY, MathF.Sin(angle))),
                capTextureCoordinates: false);

            // Side top ring (same normal tilt).
            int sideTopStart = vertices.Count;
            // For a cone every vertex of this ring lands on the apex (0, 0.5, 0), yet each keeps
            // its own angle-based normal.
            AddRadialRing(vertices, radialSegments, topR, 0.5f,
                (angle) => Vector3.Normalize(new Vector3(MathF.Cos(angle), sideNormalY, MathF.Sin(angle))),
                capTextureCoordinates: false);

            // Top ring (+Y normal) — skip when cone (top radius ~0).
            int topRingStart = -1;
            int topCenterIndex = -1;
            // Without a top cap, topRingStart and topCenterIndex stay -1; they are only read under
            // this same test.
            if (topR > 0.000001f)
            {
                topRingStart = vertices.Count;
                AddRadialRing(vertices, radialSegments, topR, 0.5f,
                    (_) => Vector3.UnitY,
                    capTextureCoordinates: true);

                // Top center vertex for the top cap fan.
                topCenterIndex = vertices.Count;
                vertices.Add(new PositionNormalTextureVertex(
                    new Vector3(0f, 0.5f, 0f),
                    Vector3.UnitY,
                    new Vector2(0.5f, 0.5f)));
            }

            // Build triangles.
            for (int i = 0; i < radialSegments; i++)
            {
                // The last segment wraps back to vertex 0 because the rings hold no duplicated
                // seam vertex.
                int i1 = (i + 1) % radialSegments;

                // Bottom cap: CCW from below (front faces outward = -Y).
                AddTriangle(indices, bottomCenterIndex, bottomRingStart + i, bottomRingStart + i1);

                // Side bottom-to-top quads (two triangles).
                AddTriangle(indices, sideBottomStart + i, sideTopStart + i, sideBottomStart + i1);
                // For a cone this second triangle would join two apex vertices at the same point
                // and have zero area, so a cone gets one side triangle per segment.
                if (topR > 0.000001f)
                    AddTriangle(indices, sideBottomStart + i1, sideTopStart + i, sideTopStart + i1);

                // Top cap: CCW from above (outward = +Y).
                // Frustum: triangle fan from center to ring; a cone has no top cap.
                if (topR > 0.000001f)
                {
                    // The order ring i, center, ring i+1 is reversed from the bottom cap's order,
                    // so this fan faces +Y.
                    AddTriangle(indices, topRingStart + i, topCenterIndex, topRingStart + i1);
                }
            }

            return new StandardMesh(vertices.ToArray(), indices.ToArray(), name: "Frustum");
        }

        /// <summary>
        /// Appends exactly radialSegments vertices at height y, starting on +X and stepping
        /// 2π/radialSegments toward +Z, so callers can address vertex i as start + i. The callback
        /// supplies each normal from its angle.
        /// </summary>
        private static void AddRadialRing(List<PositionNormalTextureVertex> vertices, int radialSegments, float radius, float y, Func<float, Vector3> getNormal, bool capTextureCoordinates)
        {
            for (int i = 0; i < radialSegments; i++)
            {
                float t = (float)i / radialSegments;
                float angle = MathF.PI * 2f * t;
                float cos = MathF.Cos(angle);
                float sin = MathF.Sin(angle);
                var position = new Vector3(radius * cos, y, radius * sin);
                var normal = getNormal(angle);

                // Planar UVs center the ring at (0.5, 0.5): a radius-0.5 ring spans [0, 1], a top
                // ring of radius 0.25 only [0.25, 0.75]. Side UVs run u from 0 to (n-1)/n and v =
                // y + 0.5, giving 0 at the bottom and 1 at the top.
                Vector2 uv = capTextureCoordinates
                    ? new Vector2(0.5f + radius * cos, 0.5f + radius * sin) // planar radial projection
                    : new Vector2(t, y + 0.5f); // cylindrical fallback

                vertices.Add(new PositionNormalTextureVertex(position, normal, uv));
            }
        }

        /// <summary>
        /// Creates a Sphere unit (radius 0.5, center-origin) using UV-sphere tessellation.
        /// </summary>
        public static StandardMesh CreateSphere(int longitudeSegments, int latitudeSegments)
        {
            // Index 0 is the north pole, followed by latitudeSegments - 1 rings of
            // longitudeSegments vertices from top to bottom, with the south pole last.
            // latitudeSegments must be at least 2 for any ring to exist.
            var vertices = new List<PositionNormalTextureVertex>(2 + (latitudeSegments - 1) * longitudeSegments);
            var indices = new List<int>(longitudeSegments * 6 * (latitudeSegments - 1));

            vertices.Add(CreateSphereVertex(Vector3.UnitY * 0.5f, 0.5f, 0f));

            for (int latitude = 1; latitude < latitudeSegments; latitude++)
            {
                // phi is the angle down from +Y. With latitudeSegments = 4 the first ring has phi
                // = π/4, radius 0.5·sin(π/4) ≈ 0.354 and y ≈ 0.354.
                float v = (float)latitude / latitudeSegments;
                float phi = MathF.PI * v;
                float radius = 0.5f * MathF.Sin(phi);
                float y = 0.5f * MathF.Cos(phi);

                for (int longitude = 0; longitude < longitudeSegments; longitude++)
                {
                    float u = (float)longitude / longitudeSegments;
                    float theta = MathF.PI * 2f * u;
                    var position = new Vector3(radius * MathF.Cos(theta), y, radius * MathF.Sin(theta));
                    vertices.Add(CreateSphereVertex(position, u, v));
                }
            }

            int bottomCenterIndex = vertices.Count;
            vertices.Add(CreateSphereVertex(-Vector3.UnitY * 0.5f, 0.5f, 1f));

            // Triangle fan around top center.
            int firstRingStart = 1;
            for (int i = 0; i < longitudeSegments; i++)
            {
                int i1 = (i + 1) % longitudeSegments;
                // The order pole, i+1, i makes this fan's normal point toward +Y, outward at the
                // top.
                AddTriangle(indices, 0, firstRingStart + i1, firstRingStart + i);
            }

            // Quad strips between layers (center-origin design: outward normals from surface).
            for (int latitude = 0; latitude < latitudeSegments - 2; latitude++)
            {
                // There are latitudeSegments - 2 strips, one per pair of adjacent rings, and ring
                // k starts at 1 + k·longitudeSegments.
                int ringStart = firstRingStart + latitude * longitudeSegments;
                int nextRingStart = ringStart + longitudeSegments;

                for (int longitude = 0; longitude < longitudeSegments; longitude++)
                {
                    int l1 = (longitude + 1) % longitudeSegments;
                    AddTriangle(indices, ringStart + longitude, ringStart + l1, nextRingStart + longitude);
                    AddTriangle(indices, ringStart + l1, nextRingStart + l1, nextRingStart + longitude);
                }
            }

            // Bottom triangle fan (reversed winding for bottom cap).
            int lastRingStart = bottomCenterIndex - longitudeSegments;
            // The last ring sits directly before the south pole, so it starts longitudeSegments
            // below that pole's index.
            for (int i = 0; i < longitudeSegments; i++)
            {
                int i1 = (i + 1) % longitudeSegments;
                AddTriangle(indices, bottomCenterIndex, lastRingStart + i, lastRingStart + i1);
            }

            return new StandardMesh(vertices.ToArray(), indices.ToArray(), name: "Sphere");
        }

        /// <summary>
        /// Creates a Hemisphere unit (top half-sphere, center baseline at y = -0.5).
        /// capHeightRatio in [0, 1]: 0 = flat disk, 0.5 = half sphere, 1 = full sphere cap.
        /// </summary>
        public static StandardMesh CreateHemisphere(int radialSegments, int verticalSegments, double capHeightRatio)
        {
            // angle is the polar angle of the cap rim: ratio 0.5 gives π/2, a half sphere.
            // apexHeight = cos(angle) is the rim height on a unit sphere and is used below to
            // stretch the cap to height 1.
            var angle = (float)(Math.PI * capHeightRatio);
            var apexHeight = MathF.Cos(angle);
            // Up to a half sphere the rim is the widest point, so radii are divided by sin(angle)
            // to bring the rim to 0.5, and the 0.0001 floor keeps the divisor nonzero. Past a half
            // sphere the equator is widest and already at 0.5, so the scale is 1.
            var horizontalScale = angle <= MathF.PI * 0.5f
                ? Math.Max(MathF.Sin(angle), 0.0001f)
                : 1f;
            var bulgeNormalize = 0.5f;
            // The profile opens with the base center and the base rim. Beyond a half sphere the
            // rim radius is 0.5·sin(angle), narrower than the equator.
            List<Vector2> profile = new() { new(0f, -0.5f), new(angle <= MathF.PI * 0.5f ? 0.5f : 0.5f * MathF.Sin(angle), -0.5f) };

            // Counting down walks from the rim toward the apex, which keeps the profile ordered
            // bottom to top as the revolve step needs for outward normals.
            for (int latitude = verticalSegments - 1; latitude >= 1; latitude--)
            {
                float phi = angle * latitude / verticalSegments;
                float radius = bulgeNormalize * MathF.Sin(phi) / horizontalScale;
                // cos(phi) in [apexHeight, 1] maps onto y in [-0.5, 0.5]. With ratio 0.5 and
                // verticalSegments 2, the single sample has phi = π/4, radius ≈ 0.354 and y ≈
                // 0.207.
                float y = -0.5f + (MathF.Cos(phi) - apexHeight) / Math.Max(1f - apexHeight, 0.0001f);
                profile.Add(new Vector2(radius, y));
            }

            profile.Add(new Vector2(0f, 0.5f));
            return CreateRevolvedMesh(profile, radialSegments, "Hemisphere");
        }

        /// <summary>
        /// Creates a Capsule unit (radius 0.5, total height 1.0, cylindrical body + hemispherical caps).
        /// capRatio in (0, 0.5): controls the cap size relative to total height.
        /// </summary>
        public static StandardMesh CreateCapsule(int radialSegments, int capSegments, double capRatio)
        {
            // c is each cap's vertical half-axis while the horizontal one stays 0.5, so the caps
            // are half-ellipsoids. With capRatio 0.25, bodyY is 0.25, the body spans [-0.25, 0.25]
            // and each cap adds another 0.25.
            float c = (float)capRatio;
            float bodyY = 0.5f - c;
            List<Vector2> profile = new() { new(0f, -0.5f) };
            // Starting at step 1 skips the pole already added, and the last step (theta 0) ends at
            // (0.5, -bodyY), the bottom of the body.
            for (int step = 1; step <= capSegments; step++)
            {
                float theta = -MathF.PI * 0.5f + (MathF.PI * 0.5f) * step / capSegments;
                profile.Add(new Vector2(0.5f * MathF.Cos(theta), -bodyY + c * MathF.Sin(theta)));
            }
            profile.Add(new Vector2(0.5f, bodyY));
            for (int step = 1; step <= capSegments; step++)
            {
                float theta = (MathF.PI * 0.5f) * step / capSegments;
                // The final step reaches theta π/2, the top pole (0, 0.5). Float cosine leaves a
                // tiny X there that falls below the 1e-6 axis threshold, so it becomes a single
                // vertex.
                profile.Add(new Vector2(0.5f * MathF.Cos(theta), bodyY + c * MathF.Sin(theta)));
            }
            return CreateRevolvedMesh(profile, radialSegments, "Capsule");
        }

        /// <summary>
        /// Creates a RoundedCylinder unit (radius 0.5, height 1.0, circular rim fillets).
        /// edgeRadiusRatio in (0, 0.5): circular arc radius at top/bottom rims.
        /// Side normals are consistently tilted via tangent-based radial normals.
        /// </summary>
        public static StandardMesh CreateRoundedCylinder(int radialSegments, int edgeSegments, double edgeRadiusRatio)
        {
            // r is the fillet radius, and outer is where the flat caps end. With r = 0.1 the
            // profile runs base center, (0.4, -0.5), an arc centered at (0.4, -0.4) to (0.5,
            // -0.4), the wall to (0.5, 0.4), an arc to (0.4, 0.5) and the top center.
            float r = (float)edgeRadiusRatio;
            float outer = 0.5f - r;
            List<Vector2> profile = new() { new(0f, -0.5f), new(outer, -0.5f) };
            for (int step = 1; step <= edgeSegments; step++)
            {
                float theta = -MathF.PI * 0.5f + (MathF.PI * 0.5f) * step / edgeSegments;
                profile.Add(new Vector2(outer + r * MathF.Cos(theta), -0.5f + r + r * MathF.Sin(theta)));
            }
            profile.Add(new Vector2(0.5f, 0.5f - r));
            for (int step = 1; step <= edgeSegments; step++)
            {
                float theta = (MathF.PI * 0.5f) * step / edgeSegments;
                profile.Add(new Vector2(outer + r * MathF.Cos(theta), 0.5f - r + r * MathF.Sin(theta)));
            }
            profile.Add(new Vector2(0f, 0.5f));
            return CreateRevolvedMesh(profile, radialSegments, "RoundedCylinder");
        }

        /// <summary>
        /// Revolves a 2D profile (r, y) around the Y axis into a center-origin mesh.
        /// Smooth radial normals derived from profile tangents.
        /// </summary>
        private static StandardMesh CreateRevolvedMesh(List<Vector2> profile, int radialSegments, string name)
        {
            var vertices = new List<PositionNormalTextureVertex>();
            var rings = new List<int[]>();

            for (int sample = 0; sample < profile.Count; sample++)
            {
                var point = profile[sample];
                var previous = profile[Math.Max(0, sample - 1)];
                var next = profile[Math.Min(profile.Count - 1, sample + 1)];
                // The tangent is a central difference that becomes one-sided at the ends through
                // the clamped indices. Rotating it to (Y, -X) points outward only when the profile
                // runs bottom to top; a wall going straight up gets normal (1, 0).
                var tangent = next - previous;
                var outwardNormal = new Vector2(tangent.Y, -tangent.X);
                // A zero tangent occurs when the neighbours coincide. An axis point then faces
                // down if it is the first sample and up otherwise, and any other point faces
                // radially.
                if (outwardNormal.LengthSquared() < 0.000001f)
                    outwardNormal = point.X <= 0.000001f ? new Vector2(0f, sample == 0 ? -1f : 1f) : Vector2.UnitX;
                outwardNormal = Vector2.Normalize(outwardNormal);

                // An axis sample becomes one vertex whose normal keeps only the Y part, and its
                // length-1 entry in rings marks it as a pole for triangulation. The v coordinate
                // needs at least two samples.
                if (point.X <= 0.000001f)
                {
                    int index = vertices.Count;
                    vertices.Add(new PositionNormalTextureVertex(new Vector3(0f, point.Y, 0f), new Vector3(0f, outwardNormal.Y, 0f), new Vector2(0.5f, sample / (float)(profile.Count - 1))));
                    rings.Add(new[] { index });
                    continue;
                }

                int[] ringIndices = new int[radialSegments];
                for (int radial = 0; radial < radialSegments; radial++)
                {
                    float u = radial / (float)radialSegments;
                    float angle = MathF.PI * 2f * u;
                    float cos = MathF.Cos(angle);
                    float sin = MathF.Sin(angle);
                    ringIndices[radial] = vertices.Count;
                    // The 2D normal is swung around Y by the same angle as the position, so each
                    // ring shares one profile normal tilt.
                    vertices.Add(new PositionNormalTextureVertex(
                        new Vector3(point.X * cos, point.Y, point.X * sin),
                        Vector3.Normalize(new Vector3(outwardNormal.X * cos, outwardNormal.Y, outwardNormal.X * sin)),
                        new Vector2(u, sample / (float)(profile.Count - 1))));
                }
                rings.Add(ringIndices);
            }

            var indices = new List<int>();
            for (int ring = 0; ring < rings.Count - 1; ring++)
            {
                var current = rings[ring];
                var next = rings[ring + 1];
                // Two consecutive axis samples form a segment along the axis with no area, so
                // nothing is emitted for them.
                if (current.Length == 1 && next.Length == 1)
                    continue;
                if (current.Length == 1)
                {
                    for (int radial = 0; radial < radialSegments; radial++)
                    {
                        int radialNext = (radial + 1) % radialSegments;
                        // A pole followed by a ring forms a fan; the index order matches the quad
                        // winding below so faces stay outward.
                        AddTriangle(indices, current[0], next[radial], next[radialNext]);
                    }
                }
                else if (next.Length == 1)
                {
                    for (int radial = 0; radial < radialSegments; radial++)
                    {
                        int radialNext = (radial + 1) % radialSegments;
                        AddTriangle(indices, current[radial], next[0], current[radialNext]);
                    }
                }
                else
                {
                    for (int radial = 0; radial < radialSegments; radial++)
                    {
                        int radialNext = (radial + 1) % radialSegments;
                        // Each quad between rings becomes two triangles, wound like the frustum's
                        // side quads.
                        AddTriangle(indices, current[radial], next[radial], current[radialNext]);
                        AddTriangle(indices, current[radialNext], next[radial], next[radialNext]);
                    }
                }
            }

            return new StandardMesh(vertices.ToArray(), indices.ToArray(), name: name);
        }

        private static PositionNormalTextureVertex CreateSphereVertex(Vector3 position, float u, float v)
        {
            // The normal equals the direction of the position only because the sphere is centered
            // at the origin; the position must be nonzero.
            var normal = Vector3.Normalize(position);
            return new PositionNormalTextureVertex(position, normal, new Vector2(u, v));
        }

        /// <summary>
        /// The order a, b, c decides which side of the triangle is its front face.
        /// </summary>
        private static void AddTriangle(List<int> indices, int a, int b, int c)
        {
            indices.Add(a);
            indices.Add(b);
            indices.Add(c);
        }
    }
}
