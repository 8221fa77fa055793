/*
 * Builds the complete gear solid by extruding the toothed profile to the face width. When both hub
 * diameter and hub extension are positive, a round hub is extruded separately, with the bore
 * carried through it, and merged in. Validation runs first, so bad parameters throw before any
 * geometry is produced.
 */
using System.Numerics;
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.Gears;

public sealed record InvoluteGearMesh(CadMeshData Mesh, InvoluteGearDimensions Dimensions);

public static class InvoluteGearMeshBuilder
{
    public static InvoluteGearMesh Build(InvoluteGearParameters parameters, CancellationToken cancellationToken = default)
    {
        InvoluteGearDimensions dimensions = GearParameterValidator.Validate(parameters);
        CadMeshData mesh = CadContourExtruder.Extrude(InvoluteGearProfileBuilder.Build(parameters, cancellationToken),
            parameters.FaceWidth, SvgFillRule.EvenOdd, cancellationToken);
        if (parameters.HubDiameter > 0 && parameters.HubExtension > 0)
        {
            Vector2[] hub = Enumerable.Range(0, 96)
                .Select(index => 2 * Math.PI * index / 96)
                .Select(angle => new Vector2(
                    (float)(parameters.HubDiameter / 2 * Math.Cos(angle)),
                    (float)(parameters.HubDiameter / 2 * Math.Sin(angle))))
                .ToArray();
            var profiles = new List<Vector2[]> { hub };
            if (parameters.BoreDiameter > 0)
            {
                // The bore points run in reverse angle order, opposite to the hub circle, and the
                // even-odd rule leaves the bore open. This uses a fixed 64 segments, whereas the
                // gear body's bore count depends on the tooth count.
                profiles.Add(Enumerable.Range(0, 64).Reverse()
                    .Select(index => 2 * Math.PI * index / 64)
                    .Select(angle => new Vector2(
                        (float)(parameters.BoreDiameter / 2 * Math.Cos(angle)),
                        (float)(parameters.BoreDiameter / 2 * Math.Sin(angle)))).ToArray());
            }
            CadMeshData hubMesh = CadContourExtruder.Extrude(profiles, parameters.HubExtension,
                SvgFillRule.EvenOdd, cancellationToken);
            // Before merging, the hub is shifted along z by FaceWidth, the depth used for the gear
            // body's extrusion.
            mesh = TemplateMeshOperations.Combine(mesh, TemplateMeshOperations.Translate(hubMesh, 0, 0, parameters.FaceWidth));
        }
        return new InvoluteGearMesh(mesh, dimensions);
    }
}
