/*
 * A three-way check result; Unknown is zero and therefore the default.
 */
namespace TorviNia.Geometry;

public enum CadSurfaceCheckState { Unknown, Pass, Fail }
