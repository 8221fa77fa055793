/*
 * Declares private immutable records, nested in the workspace, that group node names, faces,
 * parameters and numeric arrays as sweep, NURBS surface, patch-order and fillet inputs.
 */
using System.Text.Json;
using Telrabex.SharpEngine.Common;

namespace Brinelor.Desktop.Cad
{
    public sealed partial class DesktopCadBrepToolWorkspace
    {
        private sealed record PathSweepDefinition(string Node, DesktopCadBrepAuthorParameters.PathSweep Parameters);

        private sealed record NurbsSurfaceDefinition(string Node, DesktopCadBrepAuthorParameters.NurbsSurface Parameters);

        private sealed record PatchOrder(string Node, string Side, int Order);

        /// <summary>
        /// Record equality compares the Positions and Radii arrays by reference, so two inputs
        /// holding equal values in separate arrays are not equal.
        /// </summary>
        private sealed record VariableFilletInput(string Selection, Face Start, double[] Positions, double[] Radii);

        private sealed record FaceFilletInput(Face[] Faces, double Radius);

        private sealed record FullRoundInput(Face[] Faces);

        private sealed record CornerSetbackInput(Face[] Faces, double CornerRadius, double[] Radii, double[] Distances);

        private sealed partial record SketchFilletInput(Guid First, Guid Second, double Radius);
    }
}
