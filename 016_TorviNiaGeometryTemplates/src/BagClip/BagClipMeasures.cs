/*
 * Measures a bag clip's member parts by casting axis-aligned rays through their triangle mesh and
 * reading the distances between crossings. Hits tests every triangle against one ray and returns
 * sorted, merged distances. ZHits, YHits and XHits start that ray 5000 units back along an axis
 * and turn the distances into coordinates. Measure picks probe positions from the model's
 * dimensions by role, treats any unrecognised role as the body, and stores a label only when its
 * probe returns the expected number of crossings, so callers must allow for absent keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.BagClip;

/// <summary>Measures the parts of a <see cref="BagClipModel"/> by ray casting on the mesh
/// (Möller-Trumbore ray/triangle hits). Hits closer than 1e-6 along one ray fold into one.
/// Probes are offset by a small jitter so they do not run exactly along faces or edges.</summary>
public static class BagClipMeasures
{
    /// <summary>Distance of the probe start from the measured plane.</summary>
    private const double Far = 5000.0;

    private const double Jitter = 0.000137;

    /// <summary>Sorted distances ≥ 0 along the ray through (<paramref name="origin"/>,
    /// <paramref name="direction"/>) at which it crosses triangles of <paramref name="mesh"/>.</summary>
    public static IReadOnlyList<double> Hits(CadMeshData mesh, CadVector3 origin, CadVector3 direction)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        List<double> raw = [];
        // Each consecutive triple of indices into Vertices forms one triangle.
        int[] triangles = mesh.TriangleIndices;
        for (int t = 0; t < triangles.Length; t += 3)
        {
            CadVector3 v0 = mesh.Vertices[triangles[t]].Position;
            CadVector3 v1 = mesh.Vertices[triangles[t + 1]].Position;
            CadVector3 v2 = mesh.Vertices[triangles[t + 2]].Position;
            double ex1 = v1.X - v0.X;
            double ey1 = v1.Y - v0.Y;
            double ez1 = v1.Z - v0.Z;
            double ex2 = v2.X - v0.X;
            double ey2 = v2.Y - v0.Y;
            double ez2 = v2.Z - v0.Z;
            double hx = direction.Y * ez2 - direction.Z * ey2;
            double hy = direction.Z * ex2 - direction.X * ez2;
            double hz = direction.X * ey2 - direction.Y * ex2;
            // h is direction × edge2 and det is edge1 · h. A det near zero means the ray runs
            // parallel to the triangle's plane, so no single crossing exists and the triangle is
            // skipped.
            double det = ex1 * hx + ey1 * hy + ez1 * hz;
            if (Math.Abs(det) < 1e-14)
            {
                continue;
            }
            double inv = 1.0 / det;
            double lx = origin.X - v0.X;
            double ly = origin.Y - v0.Y;
            double lz = origin.Z - v0.Z;
            // Worked case: triangle (0,0,0),(1,0,0),(0,1,0), origin (0.2,0.2,-5), direction +z
            // gives det -1, u 0.2, v 0.2 and w 5, so the ray crosses 5 units along.
            double u = (lx * hx + ly * hy + lz * hz) * inv;
            // u and v are barycentric coordinates. The 1e-12 slack admits crossings exactly on an
            // edge, which is why adjacent triangles can report the same point twice.
            if (u is < -1e-12 or > 1.0 + 1e-12)
            {
                continue;
            }
            double qx = ly * ez1 - lz * ey1;
            double qy = lz * ex1 - lx * ez1;
            double qz = lx * ey1 - ly * ex1;
            double v = (direction.X * qx + direction.Y * qy + direction.Z * qz) * inv;
            if (v < -1e-12 || u + v > 1.0 + 1e-12)
            {
                continue;
            }
            double w = (ex2 * qx + ey2 * qy + ez2 * qz) * inv;
            // w is measured in multiples of direction's length, which is unit for every probe
            // here. A negative w lies behind the origin.
            if (w >= 0.0)
            {
                raw.Add(w);
            }
        }
        // Hits on shared edges or vertices of adjacent triangles lie within 1e-6 of each other and
        // collapse into one.
        raw.Sort();
        List<double> hits = new(raw.Count);
        foreach (double h in raw)
        {
            // Each value is compared with the last kept value, not the last raw one. For 0,
            // 0.0000008 and 0.0000016, the middle value is dropped and the last is kept, since it
            // is 1.6e-6 past 0.
            if (hits.Count == 0 || h - hits[^1] > 1e-6)
            {
                hits.Add(h);
            }
        }
        return hits;
    }

    /// <summary>Ray at (x,y) in +z; returns the z coordinates of the hits.</summary>
    public static IReadOnlyList<double> ZHits(CadMeshData mesh, double x, double y)
    {
        // t is converted back to a coordinate by subtracting Far, so t 5003 becomes z 3. Surface
        // below z = -5000 is never reported, because Hits keeps only t ≥ 0.
        return [.. Hits(mesh, new CadVector3(x, y, -Far), new CadVector3(0, 0, 1)).Select(t => t - Far)];
    }

    /// <summary>Ray at (x,z) in +y; returns the y coordinates of the hits.</summary>
    public static IReadOnlyList<double> YHits(CadMeshData mesh, double x, double z)
    {
        return [.. Hits(mesh, new CadVector3(x, -Far, z), new CadVector3(0, 1, 0)).Select(t => t - Far)];
    }

    /// <summary>Ray at (y,z) in +x; returns the x coordinates of the hits.</summary>
    public static IReadOnlyList<double> XHits(CadMeshData mesh, double y, double z)
    {
        return [.. Hits(mesh, new CadVector3(-Far, y, z), new CadVector3(1, 0, 0)).Select(t => t - Far)];
    }

    /// <summary>Measures one member part on its mesh. Keys are the measurement labels; a label is
    /// missing when its probe does not find the expected number of hits.</summary>
    public static IReadOnlyDictionary<string, double> Measure(
        BagClipModel model, string role, CadMeshData mesh, int innerRays = 360)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(mesh);
        // Labels are compared with ordinal string comparison.
        Dictionary<string, double> measurements = new(StringComparer.Ordinal);
        switch (role)
        {
            case "rod":
                {
                    // The rod probe runs along z at x = RodEnd/2, just off y = 0. Exactly two
                    // crossings give the chord through the rod.
                    double sectionZ = model.RodEnd / 2.0 + Jitter;
                    IReadOnlyList<double> trackChord = ZHits(mesh, sectionZ, Jitter);
                    if (trackChord.Count == 2)
                    {
                        measurements["rod.d"] = trackChord[1] - trackChord[0];
                    }
                    // The ray along x runs at a radius midway between the rod and the shoulder;
                    // with D 6 and ShoulderDiameter 10 that is y 4. The last crossing gives the x
                    // coordinate of the shoulder face.
                    IReadOnlyList<double> ring = XHits(mesh, (model.D / 2.0 + model.ShoulderDiameter / 2.0) / 2.0, Jitter);
                    if (ring.Count >= 2)
                    {
                        measurements["rod.shoulderFace"] = ring[ring.Count - 1];
                    }
                    break;
                }
            case "sleeve":
                {
                    // The flare counts only when both its length and its amount exceed 1e-9;
                    // otherwise the section starts at 0.
                    double flareLength = model.FlareLength > 1e-9 && model.Flare > 1e-9 ? model.FlareLength
                        : 0.0;
                    // The section sits midway between the flare end and 3 short of the sleeve end,
                    // but at least 0.5 past the flare. With no flare and SleeveLength 20 this
                    // gives 8.5.
                    double sectionZ = (flareLength + Math.Max(flareLength + .5, model.SleeveLength - 3.0)) / 2.0 + Jitter;
                // This is the half-angle around +y that is kept clear of the slit, plus a 0.05 and
                // 0.02 rad margin. With Slit 2 and Ri 5 it is asin(0.21) + 0.02 ≈ 0.232 rad.
                double skip = Math.Asin(Math.Min(1.0, (model.Slit / 2.0 + .05) / model.Ri)) + .02;
                double Inner(double y)
                {
                    double best = double.PositiveInfinity;
                    for (int j = 0; j < innerRays; ++j)
                    {
                        // The half-step offset keeps every ray off angle 0, which points along +y.
                        // Atan2 folds the angle into (-π, π] so the skip test covers both sides.
                        double angle = 2.0 * Math.PI * (j + .5) / innerRays;
                        if (Math.Abs(Math.Atan2(Math.Sin(angle), Math.Cos(angle))) < skip)
                        {
                            continue;
                        }
                        // First hit only: the inner wall nearest to the axis.
                        IReadOnlyList<double> hits = Hits(mesh, new(y, 0, 0), new(0, Math.Cos(angle), Math.Sin(angle)));
                        // The origin lies on the x axis and the direction is unit, so hits[0] is a
                        // radial distance. The minimum is the smallest inner radius, or infinity
                        // if no ray hits. Each call costs innerRays passes over all triangles.
                        if (hits.Count > 0)
                        {
                            best = Math.Min(best, hits[0]);
                        }
                    }
                    return best;
                }
                double innerMin = Inner(sectionZ);
                if (double.IsFinite(innerMin))
                {
                    measurements["sleeve.innerMin"] = innerMin;
                }
                // This ray runs from the axis towards -y, away from the slit. Its first two
                // crossings are the inner and outer wall surfaces.
                IReadOnlyList<double> ring = Hits(mesh, new(sectionZ, 0, Jitter), new(0, -1, 0));
                if (ring.Count >= 2)
                {
                    measurements["sleeve.wall"] = ring[1] - ring[0];
                }
                // Slit width sampled across the wall between the inner and the outer radius.
                double halfSlit = model.Slit / 2.0;
                // These are the y values where the slit edges z = ±Slit/2 meet the inner and outer
                // radii. With Ri 5, Ro 7 and Slit 2 they are about 4.90 and 6.93.
                double innerY = Math.Sqrt(Math.Max(0.0, model.Ri * model.Ri - halfSlit * halfSlit));
                double outerY = Math.Sqrt(Math.Max(0.0, model.Ro * model.Ro - halfSlit * halfSlit));
                double slit = double.PositiveInfinity;
                // s runs from 1 to 19, so samples fall at 1/20 to 19/20 of the span and never on
                // either radius.
                for (int s = 1; s < 20; s++)
                {
                    IReadOnlyList<double> innerSlit = ZHits(mesh, sectionZ, innerY + (outerY - innerY) * s / 20.0 + Jitter);
                    // Four crossings mean wall, gap, wall. The middle pair bound the gap, and the
                    // narrowest sample is kept.
                    if (innerSlit.Count == 4)
                    {
                        slit = Math.Min(slit, innerSlit[2] - innerSlit[1]);
                    }
                }
                if (double.IsFinite(slit))
                {
                    measurements["sleeve.slit"] = slit;
                }
                if (flareLength > 0.0)
                {
                    // The inner radius is probed at one quarter and three quarters of the flare
                    // length.
                    double mFlare0 = Inner(flareLength / 4.0 + Jitter);
                    double mF1 = Inner(flareLength * 3.0 / 4.0 + Jitter);
                    if (double.IsFinite(mFlare0))
                    {
                        measurements["sleeve.flare0"] = mFlare0;
                    }
                    if (double.IsFinite(mF1))
                    {
                        measurements["sleeve.flare1"] = mF1;
                    }
                }
                break;
            }
            case "base":
                {
                    // The base is probed at 60% of its length, on the y of the rib.
                    double sectionX = model.BaseLength * .6 + Jitter;
                    double stationZ = model.RibY + Jitter;
                    IReadOnlyList<double> hits = ZHits(mesh, sectionX, stationZ);
                    if (hits.Count == 2)
                    {
                        measurements["base.top"] = hits[1];
                        measurements["base.thickness"] = hits[1] - hits[0];
                    }
                    // This ray along y runs at mid-thickness; its first crossing gives the y of
                    // the tongue.
                    IReadOnlyList<double> footprint = YHits(mesh, sectionX, -model.BaseThickness / 2.0 + Jitter);
                    if (footprint.Count >= 1)
                    {
                        measurements["base.tongue"] = footprint[0];
                    }
                    break;
                }
            case "slider":
                {
                    double sliderStart = model.SliderStart;
                    double sliderLength = model.SliderLength;
                    // With SliderStart 10, SliderLength 20 and BumpAt 10, the station 20.37 lies
                    // within 3 of the bump at 20, so it moves to 24.
                    double stationX = sliderStart + sliderLength / 2.0 + .37 + Jitter;
                    if (model.Bump > 0.0 && Math.Abs(stationX - (sliderStart + model.BumpAt)) < 3.0) {
                        // Keep the probe clear of the bump.
                        stationX = sliderStart + model.BumpAt + 4.0 + Jitter;
                    }
                    IReadOnlyList<double> chord = ZHits(mesh, stationX, model.RibY + Jitter);
                    if (chord.Count == 2)
                    {
                        measurements["slider.h"] = chord[0];
                    }
                    // The probe beside the rib is taken only when it still lies 0.2 inside
                    // BandWidth.
                    double isolation = model.RibY + model.RibWidth / 2.0 + .4;
                    if (isolation < model.BandWidth - .2) {
                        IReadOnlyList<double> hits = ZHits(mesh, stationX, isolation + Jitter);
                        if (hits.Count == 2)
                        {
                            measurements["slider.armBottom"] = hits[0];
                        }
                    }
                    // The second crossing along y at mid-thickness is stored as the inner back
                    // face.
                    IReadOnlyList<double> cavity = YHits(mesh, stationX, -model.BaseThickness / 2.0 + Jitter);
                    if (cavity.Count >= 2)
                    {
                        measurements["slider.backInner"] = cavity[1];
                    }
                    // At 0.30 above TongueY, with four or more crossings, the second and third
                    // bound the lip and the pad.
                    IReadOnlyList<double> profile = ZHits(mesh, stationX, model.TongueY + .30 + Jitter);
                    if (profile.Count >= 4)
                    {
                        measurements["slider.lipTop"] = profile[1];
                        measurements["slider.padBottom"] = profile[2];
                    }
                    if (model.Bump > 0.0) {
                        // The same height is probed at the bump position, and its third crossing
                        // is read as the groove.
                        IReadOnlyList<double> notch = ZHits(mesh, sliderStart + model.BumpAt + Jitter,
                            model.TongueY + .30 + Jitter);
                        if (notch.Count >= 4)
                        {
                            measurements["slider.groove"] = notch[2];
                        }
                    }
                    break;
                }
            default:
                {
                    // Every probe for the body runs along z, at y = JawWidth/2.
                    double sectionZ = model.JawWidth / 2.0 + Jitter;
                    // This probe sits 0.02 inside the jaw end. Four crossings read as arm, gap,
                    // arm, so the first pair gives the arm thickness and the middle pair gives the
                    // gap.
                    IReadOnlyList<double> tip = ZHits(mesh, model.JawEnd - .02 + Jitter, sectionZ);
                    if (tip.Count == 4)
                    {
                        measurements["body.gapTip"] = tip[2] - tip[1];
                        measurements["body.arm"] = tip[1] - tip[0];
                    }
                    IReadOnlyList<double> root = ZHits(mesh, model.JawStart + .02 + Jitter, sectionZ);
                    if (root.Count == 4)
                    {
                        measurements["body.gapRoot"] = root[2] - root[1];
                    }
                    // Across the loop, the outer two crossings give its overall size and the first
                    // pair gives its wall.
                    IReadOnlyList<double> loop = ZHits(mesh, model.LoopCenter + Jitter, sectionZ);
                    if (loop.Count == 4)
                    {
                        measurements["body.loopOuter"] = loop[3] - loop[0];
                        measurements["body.loopWall"] = loop[1] - loop[0];
                    }
                    break;
                }
        }
        return measurements;
    }
}
