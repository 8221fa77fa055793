/*
 * Describes a named workspace region as a flat polygon plus size label and fixed flag, and derives
 * its area centroid from the vertices.
 */
using System;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// 打印机工作区语义区域。Polygon 为按 X/Y 交替排列的顶点坐标，Center 为多边形的面积重心。
/// </summary>
public sealed record PpDeskTrayZone(string Id, double[] Polygon, string Size, bool IsFixed)
{
    public (double X, double Y) Center
    {
        get
        {
            double signedArea = 0, centroidX = 0, centroidY = 0;
            // j wraps to 0 for the last vertex. For the square (0,0),(2,0),(2,2),(0,2), the
            // crosses sum to 8 and both coordinate sums are 24, so the centre is 24/(3·8) = 1 on
            // each axis.
            for (var i = 0; i + 1 < Polygon.Length; i += 2)
            {
                var j = (i + 2) % Polygon.Length;
                var cross = Polygon[i] * Polygon[j + 1] - Polygon[j] * Polygon[i + 1];
                signedArea += cross;
                centroidX += (Polygon[i] + Polygon[j]) * cross;
                centroidY += (Polygon[i + 1] + Polygon[j + 1]) * cross;
            }

            // Zero-area polygons return (0, 0) instead of dividing by zero.
            return Math.Abs(signedArea) < 1e-12 ? (0, 0) : (centroidX / (3 * signedArea), centroidY / (3 * signedArea));
        }
    }
}
