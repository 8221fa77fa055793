/*
 * Records a cut height with the triangle counts below and above it.
 */
namespace Brinelor.Desktop.Workspace;

public sealed record ModelCutResult(double CutHeight, int LowerTriangles, int UpperTriangles);
