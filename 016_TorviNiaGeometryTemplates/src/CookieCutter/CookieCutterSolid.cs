/*
 * Turns cookie cutter layers into one prism each, merges them with the planter solid builder, then
 * checks the merged mesh with STL validation, a read-only watertightness analysis and a volume
 * test, collecting problem codes. Results are cached under a key built from the layers. While a
 * test override is set in the current async flow, the cache is skipped and the built mesh is
 * passed through the override and checked again.
 */
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Geometry.Templates.Planter;

namespace TorviNia.Geometry.Templates.CookieCutter;

/// <summary>The result of composing the body layers into one solid, together with its validation problems. The mesh
/// has been checked for closure and positive volume right before the result is built.</summary>
public sealed record CookieCutterSolidResult(CadMeshData Mesh, bool Valid, int Components, double Volume,
    string Signature, CookieCutterBox Box, IReadOnlyList<string> Problems);

/// <summary>Composes cookie cutter layers into one solid mesh and validates it.</summary>
public static class CookieCutterSolid
{
    /// <summary>
    /// Because this is AsyncLocal, an override is seen only by the async flow that set it and the
    /// flows started from it.
    /// </summary>
    private readonly static System.Threading.AsyncLocal<System.Func<string, CadMeshData, CadMeshData>?> Override = new();

    /// <summary>Test-only seam: while it is set, every composed body bypasses the cache and is passed through it once
    /// before validation. Disposing the returned value restores the previous delegate.</summary>
    public static IDisposable MutateForTests(System.Func<string, CadMeshData, CadMeshData> mutate)
    {
        var before = Override.Value;
        Override.Value = mutate;
        // Restoring the captured earlier value, not null, lets nested overrides unwind in order.
        return new Restore(() => Override.Value = before);
    }

    public static bool HasTestOverride => Override.Value is not null;

    public static CookieCutterSolidResult Build(string role, IReadOnlyList<CookieCutterLayer> layers, System.Threading.CancellationToken token)
    {
        System.ArgumentNullException.ThrowIfNull(role);
        System.ArgumentNullException.ThrowIfNull(layers);
        var mutate = Override.Value;
        if (mutate is not null)
        {
            var result = BuildCore(layers, token);
            // Problems found on the unmutated mesh are carried in as prior ones, which keeps Check
            // from adding its own open or volume code.
            return Check(mutate(role, result.Mesh), result.Problems, token);
        }

        // The token is not part of the key, so a cached result is shared across callers.
        return CookieCutterGeometryCache.Solid("solid|" + CookieCutterLayers.Key(layers), () => BuildCore(layers, token));
    }

    private static CookieCutterSolidResult BuildCore(IReadOnlyList<CookieCutterLayer> layers, System.Threading.CancellationToken token)
    {
        var parts = layers.Select(l => PlanterLayer.Prism(
            CookieCutterLayers.PartKey(l.Kind) + l.Step.ToString(System.Globalization.CultureInfo.InvariantCulture),
            CookieCutterLayers.PartKey(l.Kind), l.Z0, l.Z1, l.Region)).ToList();
        var result = PlanterSolid.Build(parts, true, token);
        var problems = new System.Collections.Generic.List<string>(result.Problems);
        if (!result.Valid && problems.Count == 0)
        {
            // Used only when the builder reports invalid without a reason: open edges win over
            // duplicate edges, otherwise volume.
            problems.Add(result.OpenEdges > 0 ? "mesh.open" : result.DuplicateEdges > 0 ? "mesh.duplicate" : "mesh.volume");
        }

        return Check(result.Mesh, problems, token);
    }

    private static CookieCutterSolidResult Check(CadMeshData mesh, IReadOnlyList<string> prior, System.Threading.CancellationToken token)
    {
        var problems = new System.Collections.Generic.List<string>(prior);
        try { StlMeshValidator.Validate(mesh); }
        catch (System.IO.InvalidDataException ex) { problems.Add(ex.Message); }

        var report = StlMeshAdvancedRepair.AnalyzeReadOnly(mesh, null, token);
        if (!report.IsWatertight && problems.Count == 0)
        {
            problems.Add("mesh.open");
        }

        var volume = PlanterGeometry.Volume(mesh);
        // The negated comparison also flags a NaN volume.
        if (!(volume > 0) && problems.Count == 0)
        {
            problems.Add("mesh.volume");
        }

        // An empty mesh gets a zero box without calling Bounds.
        var (min, max) = mesh.Vertices.Length == 0 ? (CadVector3.Zero, CadVector3.Zero) : PlanterGeometry.Bounds(mesh);
        var box = new CookieCutterBox(min.X, max.X, min.Y, max.Y, min.Z, max.Z);
        // Valid just when no problem was collected, whatever the component count.
        return new CookieCutterSolidResult(mesh, problems.Count == 0, report.ConnectedComponentCount, volume,
            PlanterGeometry.LocalFingerprint(mesh), box, problems.AsReadOnly());
    }

    private sealed class Restore(System.Action restore) : System.IDisposable { public void Dispose() => restore(); }
}
