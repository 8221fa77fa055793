/*
 * Records describe plaque bands, grid blocks, depth entries and named solid boxes, and
 * PhotoPlaquePanelPieces gathers them with a model and its panel mesh. At construction it caches
 * the mesh height array, the row stride and the cell spacing derived from the model's inner size.
 * Node turns grid indices into coordinates from those cached values. CellTris builds on Node to
 * emit a cell's two triangles. SolidCache is an internally settable list kept with the pieces.
 */
using System;
using System.Collections.Generic;

namespace TorviNia.Geometry.Templates.PhotoPlaque
{
    public sealed record PhotoPlaqueBand(string Id, string Name,
        IReadOnlyList<PhotoPlaqueVec2> Polygon, bool IsRect, double X0, double X1, double Y0, double Y1, double Z0, double Z1);

    public sealed record PhotoPlaqueBlock(int I0, int I1, int J0, int J1, double X0, double X1, double Y0, double Y1, double ZMax, double ZMin);

    public readonly record struct PhotoPlaqueDepth(double S, string WhoId, string Who);

    public sealed record PhotoPlaqueSolidBox(string Id, string Name, PhotoPlaqueBox Box);

    /// <summary>
    /// Cachés del mesh (z / cx / hx / hy). CellTris genera los 2 triángulos de una celda
    /// (A=(i,j), B=(i+1,j), C=(i+1,j+1), D=(i,j+1)): (A,B,C) y (A,C,D).
    /// </summary>
    public sealed class PhotoPlaquePanelPieces
    {
        private readonly double[] _z;
        private readonly int _cx;
        private readonly double _hx;
        private readonly double _hy;
        private IReadOnlyList<PhotoPlaqueSolidBox> _solid;

        internal PhotoPlaquePanelPieces(PhotoPlaqueModel model, PhotoPlaquePanelMesh mesh,
            IReadOnlyList<PhotoPlaqueBand> bands, IReadOnlyList<PhotoPlaqueBlock> blocks)
        {
            Model = model; Mesh = mesh; Bands = bands; Blocks = blocks;
            // Heights are stored row-major with Nx+1 nodes per row, so node (i,j) sits at j*_cx+i;
            // with Nx=4, node (2,1) is at index 1*5+2=7.
            _z = mesh.Z; _cx = mesh.Nx + 1; _hx = model.Wi / mesh.Nx; _hy = model.Hi / mesh.Ny;
        }

        public PhotoPlaqueModel Model { get; }
        public PhotoPlaquePanelMesh Mesh { get; }
        public IReadOnlyList<PhotoPlaqueBand> Bands { get; }
        public IReadOnlyList<PhotoPlaqueBlock> Blocks { get; }

        /// <summary>Cache de sólidos elementales.</summary>
        internal IReadOnlyList<PhotoPlaqueSolidBox> SolidCache { get => _solid; set => _solid = value; }

        public (double x, double y, double z) Node(int i, int j)
        {
            // Valid indices run 0..Nx and 0..Ny; the last index takes Ix1 or Iy1 directly, so
            // summed spacing rounding cannot move the far edge.
            double x = i == Mesh.Nx ? Model.Ix1 : Model.Ix0 + i * _hx; // borde canónico exacto
            double y = j == Mesh.Ny ? Model.Iy1 : Model.Iy0 + j * _hy;
            return (x, y, _z[j * _cx + i]);
        }

        /// <summary>Los 6 vértices (2 triángulos) de la celda (i,j).</summary>
        public void CellTris(int i, int j, Span<(double x, double y, double z)> six)
        {
            var a = Node(i, j); var b = Node(i + 1, j); var c = Node(i + 1, j + 1); var d = Node(i, j + 1);
            // Reads nodes i+1 and j+1, so i must be below Nx, j below Ny, and the span must hold
            // at least six entries; both triangles share the diagonal a–c.
            six[0] = a; six[1] = b; six[2] = c; six[3] = a; six[4] = c; six[5] = d;
        }
    }
}
