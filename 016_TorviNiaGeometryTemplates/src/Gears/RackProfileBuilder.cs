/*
 * Builds a straight-sided rack as an extruded solid. The parameters are range-checked, and the
 * trapezoidal tooth widths are derived from the module, pressure angle and backlash. One closed 2D
 * outline, a base rectangle with the teeth walked right to left, is passed to CadContourExtruder,
 * which extrudes it by the face width. Cancellation is checked once per tooth.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.Gears;

public sealed record RackParameters(double Module, int ToothCount, double PressureAngleDegrees,
    double FaceWidth, double BaseThickness, double Backlash = 0.0);

public static class RackProfileBuilder
{
    public static CadMeshData Build(RackParameters parameters, CancellationToken cancellationToken = default)
    {
        if (parameters.Module is < 0.3 or > 20 || parameters.ToothCount is < 2 or > 400 ||
            parameters.PressureAngleDegrees is < 14.5 or > 25 || parameters.FaceWidth is < 0.5 or > 300 ||
            parameters.BaseThickness < parameters.Module * 0.5 || parameters.Backlash < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(parameters));
        }

        double pitch = Math.PI * parameters.Module;
        double adendum = parameters.Module;
        double dedendum = parameters.Module * 1.25;
        double pressureAngle = GearParameterValidator.DegreesToRadians(parameters.PressureAngleDegrees);
        // Half the tooth thickness at the pitch line: a quarter pitch, minus half the backlash.
        double halfWidthAtPitch = pitch / 4.0 - parameters.Backlash / 2.0;
        // Flanks move tan(pressure angle) per unit height; e.g. module 2, 20°, no backlash gives a
        // tip of 1.571 - 0.728 ≈ 0.843 and a root of 2.481.
        double top = halfWidthAtPitch - adendum * Math.Tan(pressureAngle);
        double root = halfWidthAtPitch + dedendum * Math.Tan(pressureAngle);
        // Rejects tips thinner than 5% of the module, and roots so wide they would meet the
        // neighboring tooth.
        if (top <= parameters.Module * 0.05 || root >= pitch / 2.0)
        {
            throw new ArgumentException("齿条齿顶或齿根宽度无效。", nameof(parameters));
        }

        double rackLength = parameters.ToothCount * pitch, bottom = parameters.BaseThickness;
        // The outline runs along the bottom and up the right end, so the teeth must be appended in
        // decreasing x to keep one non-crossing loop.
        var contour = new List<Vector2>
        {
            new(0, 0), new((float)rackLength, 0), new((float)rackLength, (float)bottom)
        };

        for (int i = parameters.ToothCount - 1; i >= 0; i--)
        {
            cancellationToken.ThrowIfCancellationRequested();
            double center = (i + 0.5) * pitch;
            contour.Add(new Vector2((float)(center + root), (float)bottom));
            contour.Add(new Vector2((float)(center + top), (float)(bottom + dedendum + adendum)));
            contour.Add(new Vector2((float)(center - top), (float)(bottom + dedendum + adendum)));
            contour.Add(new Vector2((float)(center - root), (float)bottom));
        }

        // Closes the left side; the NonZero rule fills this single loop as one region.
        contour.Add(new Vector2(0, (float)bottom));
        return CadContourExtruder.Extrude(new[] { contour.ToArray() }, parameters.FaceWidth,
            SvgFillRule.NonZero, cancellationToken);
    }
}
