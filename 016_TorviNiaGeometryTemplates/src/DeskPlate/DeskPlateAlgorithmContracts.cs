/*
 * Describes a desk plate generation request and a kernel of mesh delegates whose Raised method
 * turns labelled polygon groups into meshes between two heights. It makes one call to the Sections
 * delegate with every ring. If that call throws InvalidDataException, it calls Sections again on
 * each group so the failing group's label reaches the caller-supplied failure factory.
 */
using System.Numerics;
using Clipper2Lib;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.DeskPlate;

public sealed record DeskPlateGenerationRequest(
    Guid InstanceId,
    IReadOnlyDictionary<string, TemplateParameterValue> Parameters,
    IReadOnlyDictionary<string, TemplateTextOutline> Texts,
    IReadOnlyDictionary<string, TemplateVectorRegion> Patterns,
    IReadOnlyDictionary<string, Guid> ItemIds,
    IReadOnlyDictionary<string, string> MemberNames,
    CadVector3 Origin,
    string SuiteName,
    int ResultVersion)
{
    /// <summary>
    /// Not in the positional constructor, so it stays null unless set in an object initializer.
    /// </summary>
    public IReadOnlyDictionary<string, TemplateQrCodeSnapshot> PreviousQr { init; get; }
}

public sealed record DeskPlateBooleanKernel(
    Func<IReadOnlyList<CadMeshData>, CancellationToken, CadMeshData> Union,
    Func<CadMeshData, IReadOnlyList<CadMeshData>, CancellationToken, CadMeshData> Subtract)
{
    /// <summary>
    /// Defaults to DeskPlateGeometryKit.Raised and can be swapped through an initializer.
    /// </summary>
    public Func<IReadOnlyList<Vector2[]>, double, double, CancellationToken,
            IReadOnlyList<CadMeshData>> Sections { init; get; } =
        DeskPlateGeometryKit.Raised;

    public IReadOnlyList<CadMeshData> Raised(
        IReadOnlyList<(string Label, Vector2[][] Polygons)> groups,
        double z0,
        double z1,
        Func<string, InvalidDataException, Exception> failure,
        CancellationToken token)
    {
        Vector2[][] rings = groups.SelectMany(group => group.Polygons).ToArray();
        // With no rings at all, Sections is never called.
        if (rings.Length == 0)
        {
            return Array.Empty<CadMeshData>();
        }

        // Prefer the batch call. Only after a genuine boolean failure do we
        // probe individually, so one bad member keeps its existing friendly
        // message while all-valid content pays no extra CPU cost.
        try { return Sections(rings, z0, z1, token); }
        catch (InvalidDataException batchFailure)
        {
            foreach (var group in groups)
            {
                if (group.Polygons.Length == 0) { continue; }
                // The result is thrown away; this call only tests whether this group fails on its
                // own.
                try { Sections(group.Polygons, z0, z1, token); }
                catch (InvalidDataException groupFailure)
                {
                    throw failure(group.Label, groupFailure);
                }
            }

            // No group failed alone, so the first non-empty group is blamed with the batch
            // exception.
            throw failure(groups.First(group => group.Polygons.Length > 0).Label, batchFailure);
        }
    }
}
