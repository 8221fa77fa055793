/*
 * Holds mesh data ready for GPU upload: packed vertices plus triangle indices.
 */
using Telrabex.SharpEngine.Common;

namespace Brinelor.Desktop.App.Controls;

internal sealed record GpuMeshGeometry(
    PositionNormalTextureVertex[] Vertices,
    int[] TriangleIndices);
