/*
 * Declares private records inside the workspace, each wrapping one input: raw JSON, NURBS surface
 * parameters, or a SHA-256 string, either alone or paired with a node name.
 */
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Procedural;
using TorviNia.Core.Models;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;

namespace Brinelor.Desktop.Cad;

public sealed partial class DesktopCadBrepToolWorkspace
{
    private sealed partial record LocalRegionRationalDefinition(JsonElement Definition);
    private sealed record LocalTrimParameters(JsonElement Parameters);
    private sealed record SurfaceAssetDefinition(DesktopCadBrepAuthorParameters.NurbsSurface Parameters);
    /// <summary>
    /// Record equality compares this string ordinally, so hex digests that differ only in letter
    /// case count as distinct references.
    /// </summary>
    private sealed record SurfaceAssetReference(string Sha256);
    /// <summary>
    /// Two applications are equal only when both the node and the digest strings match.
    /// </summary>
    private sealed record SurfaceAssetApplication(string Node, string Sha256);
}
