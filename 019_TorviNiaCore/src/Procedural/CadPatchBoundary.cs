/*
 * Parses and checks a boundary-driven patch description from JSON. The description has four named
 * edges, each with control points and optional First and Second rows, plus interior control
 * overrides. Read deserializes the JSON and passes the result to Validate. Validate enforces
 * sizes, matching counts on opposite edges, coordinate ranges, and that interior overrides avoid
 * the grid cells covered by edge rows; it then returns a total point count. IsLocked and Depth
 * share one rule: an edge with k rows fixes k grid rows next to it. A separate inspection record
 * checks its version, hashes and findings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorviNia.Core.Procedural;

/// <summary>
/// Unknown JSON properties make deserialization throw a JsonException, which Read turns into
/// PATCH_BOUNDARY_SCHEMA.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record CadBoundaryPatchDefinition(IReadOnlyDictionary<string, CadBoundaryPatchEdge> Boundaries,
    IReadOnlyList<CadBoundaryPatchInterior> Interior);

public static class CadBoundaryPatchParameters
{
    /// <summary>
    /// Web defaults match property names case-insensitively. Requiring constructor parameters makes
    /// a missing Boundaries or Interior throw instead of silently becoming null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
        { RespectRequiredConstructorParameters = true };
    /// <summary>
    /// The first letter of each side picks the grid dimension for the depth check: u sides compare
    /// against du, v sides against dv.
    /// </summary>
    private static readonly string[] Sides = ["u0", "u1", "v0", "v1"];

    public static CadBoundaryPatchDefinition Read(JsonElement parameters)
    {
        try
        {
            // A JSON null literal deserializes to null, which is reported with the same schema
            // error.
            var value = JsonSerializer.Deserialize<CadBoundaryPatchDefinition>(parameters, Json)
                ?? throw new InvalidDataException("PATCH_BOUNDARY_SCHEMA");
            Validate(value);
            return value;
        }
        catch (JsonException ex) { throw new InvalidDataException("PATCH_BOUNDARY_SCHEMA", ex); }
    }

    public static int Validate(JsonElement parameters) => Validate(Read(parameters));

    public static int Validate(CadBoundaryPatchDefinition value)
    {
        if (value.Boundaries is null || value.Boundaries.Count != 4 || Sides.Any(side => !value.Boundaries.ContainsKey(side)) ||
            value.Interior is null)
            throw new InvalidDataException("PATCH_BOUNDARY_SCHEMA");

        var explicitPoints = 0;
        foreach (var edge in value.Boundaries.Values)
        {
            if (edge is null || edge.Points is null || edge.Points.Count is < 2 or > 16)
                throw new InvalidDataException("PATCH_CONTROL_LIMIT");
            if (edge.Second is not null && edge.First is null)
                throw new InvalidDataException("PATCH_SECOND_REQUIRES_FIRST");
            // Every row that is present counts, so a 4-point edge that also has First adds 8.
            foreach (var jets in new[] { edge.Points, edge.First, edge.Second })
            {
                if (jets is null) continue;
                if (jets.Count != edge.Points.Count) throw new InvalidDataException("PATCH_JET_COUNT");
                foreach (var vector in jets) ValidateVector(vector);
                // The checked arithmetic turns an overflow into an OverflowException rather than a
                // wrapped total.
                explicitPoints = checked(explicitPoints + jets.Count);
            }
        }

        // The grid is du by dv. du comes from the point count of v0 and v1, and dv from the point
        // count of u0 and u1.
        var du = value.Boundaries["v0"].Points.Count;
        var dv = value.Boundaries["u0"].Points.Count;
        if (value.Boundaries["v1"].Points.Count != du || value.Boundaries["u1"].Points.Count != dv)
            throw new InvalidDataException("PATCH_OPPOSITE_DEGREE");
        // An edge may not fix more rows than the grid has in the direction it is compared against.
        foreach (var side in Sides)
            if (Depth(value.Boundaries[side]) > (side[0] == 'u' ? du : dv))
                throw new InvalidDataException("PATCH_DEGREE_TOO_LOW");
        if (value.Interior.Count > du * dv) throw new InvalidDataException("PATCH_CONTROL_LIMIT");
        var seen = new HashSet<(int U, int V)>();
        foreach (var control in value.Interior)
        {
            if (control is null || control.U < 0 || control.U >= du || control.V < 0 || control.V >= dv)
                throw new InvalidDataException("PATCH_CONTROL_INDEX");
            // Duplicate indices and cells covered by edge rows raise the same error code.
            if (!seen.Add((control.U, control.V)) || IsLocked(value, control.U, control.V))
                throw new InvalidDataException("PATCH_LOCKED_CONTROL");
            ValidateVector(control.Position);
        }
        // Example: four 4-point edges with no extra rows and no interior give 16 + 16 + 0 = 32.
        return checked(explicitPoints + du * dv + value.Interior.Count);
    }

    /// <summary>
    /// Example: du = dv = 4 and u0 has First, so Depth(u0) = 2. Then u = 0, 1 and 3 are locked, v =
    /// 0 and 3 are locked, and only (2,1) and (2,2) remain free.
    /// </summary>
    public static bool IsLocked(CadBoundaryPatchDefinition value, int u, int v) =>
        u < Depth(value.Boundaries["u0"]) || u >= value.Boundaries["v0"].Points.Count - Depth(value.Boundaries["u1"]) ||
        v < Depth(value.Boundaries["v0"]) || v >= value.Boundaries["u0"].Points.Count - Depth(value.Boundaries["v1"]);

    /// <summary>
    /// An edge fixes 1 row with points only, 2 rows with First, and 3 rows with Second.
    /// </summary>
    private static int Depth(CadBoundaryPatchEdge edge) => edge.Second is not null ? 3 : edge.First is not null ? 2 : 1;
    private static void ValidateVector(IReadOnlyList<double> vector)
    {
        // Each vector must hold exactly three finite values, each with magnitude at most 10000.
        if (vector is null || vector.Count != 3 || vector.Any(v => !double.IsFinite(v) || Math.Abs(v) > 10000))
            throw new InvalidDataException("PATCH_COORDINATE_RANGE");
    }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record CadBrepInspectionFinding(string Id, string Description, string Verdict, string Evidence);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record CadBrepInspection(int Version, string SourceFingerprint, string MeshHash,
    IReadOnlyList<CadBrepInspectionFinding> Findings)
{
    public void Validate()
    {
        // The method returns nothing and reports failure only by throwing.
        if (Version != 1 || !CadBrepAdoption.IsHash(SourceFingerprint) || !CadBrepAdoption.IsHash(MeshHash) ||
            Findings is null || Findings.Count is < 1 or > 128)
            throw new InvalidDataException("BREP_INSPECTION_INVALID");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var finding in Findings)
        {
            // Ids are compared ordinally. Evidence may be empty but not null. Verdict must match
            // one of the three words exactly, including case.
            if (finding is null || string.IsNullOrWhiteSpace(finding.Id) || finding.Id.Length > 128 ||
                !ids.Add(finding.Id) || string.IsNullOrWhiteSpace(finding.Description) || finding.Description.Length > 2000 ||
                finding.Evidence is null || finding.Evidence.Length > 8000 || finding.Verdict is not ("Pass" or "Fail" or "Unknown"))
                throw new InvalidDataException("BREP_INSPECTION_FINDING_INVALID");
        }
    }
}
