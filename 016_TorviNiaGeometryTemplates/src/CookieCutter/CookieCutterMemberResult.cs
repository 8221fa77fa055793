using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.CookieCutter;

/// <summary>Per member geometry. The mesh stays in its stamp local Z frame;
/// offset by OffsetZ (the in ink stamp plane, 0) when the artwork lifts it.</summary>
public sealed class CookieCutterMemberResult
{
    public required string Role { get; init; }
    public required IReadOnlyList<CookieCutterLayer> Layers { get; init; }
    public required CookieCutterSolidResult Solid { get; init; }
    public double OffsetZ { get; init; }
    /// <summary>
    /// Mesh, Signature, Size and Volume all read through to Solid, so they follow it and not
    /// OffsetZ.
    /// </summary>
    public CadMeshData Mesh => Solid.Mesh;
    public string Signature => Solid.Signature;
    public IReadOnlyList<double> Size => Solid.Box.Size;
    public double Volume => Solid.Volume;
    /// <summary>
    /// Only Z moves: a solid with Z 0..3 and OffsetZ 1.5 reports Z 1.5..4.5 while its mesh stays in
    /// local Z.
    /// </summary>
    public CookieCutterBox WorldBox => Solid.Box.ShiftZ(OffsetZ);
}
