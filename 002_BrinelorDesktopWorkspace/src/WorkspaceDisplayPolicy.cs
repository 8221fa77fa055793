using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Brinelor.Desktop.Resources;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Workspace;

/// <summary>
/// What a viewport draws for a model: the source mesh when it fits its triangle target, otherwise
/// a display mesh derived by the model worker. TierFallbackReason names why a source larger than
/// the admitted target is drawn anyway.
/// </summary>
public sealed record WorkspaceDisplayMesh(CadMeshData Mesh, bool IsDerived, string? TierFallbackReason);

/// <summary>
/// Shares a scene's triangle budget among its models and finds each model's display mesh,
/// reusing the display the import already derived for that source mesh.
/// </summary>
public static class WorkspaceDisplayPolicy
{
    private sealed record Registration(string Digest, ProcessedWorkspaceModel Model, int Target);

    private static readonly ConditionalWeakTable<CadMeshData, Registration> Imported = new();

    internal static void RegisterImported(string digest, ProcessedWorkspaceModel processed, int target) =>
        Imported.AddOrUpdate(processed.Source, new Registration(digest, processed, target));

    /// <summary>
    /// Per-model triangle targets: every model keeps its own count when the scene fits the
    /// budget; otherwise each gets a share in proportion to its triangles, at least 4. For example
    /// 900,000 and 100,000 triangles under a budget of 500,000 get 450,000 and 50,000.
    /// </summary>
    public static int[] AllocateScene(IReadOnlyList<WorkspaceRenderMesh> meshes, int budget)
    {
        ArgumentNullException.ThrowIfNull(meshes);
        long total = meshes.Sum(mesh => (long)(mesh.Mesh.TriangleIndices.Length / 3));
        return meshes.Select(mesh =>
        {
            int triangles = mesh.Mesh.TriangleIndices.Length / 3;
            return total <= budget
                ? triangles
                : (int)Math.Clamp(budget * (long)triangles / total, Math.Min(4, triangles), triangles);
        }).ToArray();
    }

    public static async Task<WorkspaceDisplayMesh> GetAsync(
        CadMeshData mesh,
        int target,
        int admittedTarget,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        int triangles = mesh.TriangleIndices.Length / 3;
        if (triangles <= target)
        {
            return new WorkspaceDisplayMesh(mesh, false, null);
        }
        Imported.TryGetValue(mesh, out Registration? registration);
        if (registration?.Model.Display is { } imported && imported.TriangleIndices.Length / 3 <= target)
        {
            return new WorkspaceDisplayMesh(imported, true, null);
        }
        if (!WorkspaceModelProcessor.IsEnabled)
        {
            return new WorkspaceDisplayMesh(mesh, false, triangles <= admittedTarget ? null : "ProcessorUnavailable");
        }
        try
        {
            string fingerprint = registration?.Digest ?? Fingerprint(mesh);
            ProcessedWorkspaceModel processed = await WorkspaceModelProcessor.DisplayAsync(
                mesh, fingerprint, target, cancellationToken).ConfigureAwait(false);
            return processed.Display is { } display
                ? new WorkspaceDisplayMesh(display, true, null)
                : new WorkspaceDisplayMesh(mesh, false, "NoDisplay");
        }
        catch (ResourceBudgetException exception)
        {
            return new WorkspaceDisplayMesh(mesh, false, exception.Reason.ToString());
        }
    }

    /// <summary>SHA-256 (hexadecimal) of the raw vertex and index bytes.</summary>
    private static string Fingerprint(CadMeshData mesh)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(MemoryMarshal.AsBytes(mesh.Vertices.AsSpan()));
        hash.AppendData(MemoryMarshal.AsBytes(mesh.TriangleIndices.AsSpan()));
        return Convert.ToHexString(hash.GetHashAndReset());
    }
}
