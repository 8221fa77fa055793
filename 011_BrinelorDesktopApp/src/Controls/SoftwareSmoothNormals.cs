/*
 * Holds three uint entries per triangle and one face normal per triangle; Matches checks both
 * lengths against a triangle count.
 */
using System.Numerics;

namespace Brinelor.Desktop.App.Controls;

internal sealed record SoftwareSmoothNormals(uint[] Corners,Vector3[] Faces)
{
    internal bool Matches(int triangleCount)
        => Faces.Length==triangleCount && Corners.Length==triangleCount*3;
}
