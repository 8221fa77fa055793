/*
 * Stores NURBS surface parameter sets as content-addressed assets scoped to one workspace. Create
 * copies eight fixed fields in a fixed order into UTF-8 JSON and names the result by its SHA-256
 * hex digest. Freeze re-verifies a list by rebuilding each asset from its stored JSON, requiring
 * equality with the stored record, then applies count, size and control-point limits. Register and
 * Resolve run Freeze on their input first, so every list they return or search has been
 * re-verified.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TorviNia.Core.Procedural;
namespace Brinelor.Desktop.Cad;
public sealed record DesktopCadBrepSurfaceAsset(int Version,Guid WorkspaceId,string Kind,string Sha256,string ParametersJson,int Bytes,int ControlPoints);
public static class DesktopCadBrepSurfaceAssets
{
    /// <summary>
    /// Per-asset cap is 48 KiB; across one list, at most 16 assets, 256 KiB and 4096 control
    /// points.
    /// </summary>
    public const int MaximumAssetBytes=48*1024,MaximumTotalBytes=256*1024,MaximumAssets=16,MaximumControlPoints=4096;
    private const string NurbsSurfaceKind="nurbs-surface-v1";
    /// <summary>
    /// Only these properties are written, in this order, so inputs differing only in extra
    /// properties or property order give identical bytes and digests.
    /// </summary>
    private static readonly string[] Fields={"poles","weights","uDegree","vDegree","uKnots","vKnots","uMultiplicities","vMultiplicities"};
    public static DesktopCadBrepSurfaceAsset Create(Guid workspaceId,JsonElement parameters)
    {
        if(workspaceId==Guid.Empty)throw new InvalidDataException("BREP_SURFACE_ASSET_SCOPE");
        // The writer is disposed inside the inner block, flushing it before ms.ToArray reads the
        // buffer.
        CadNurbsSurfaceParameters.Validate(parameters);using var ms=new MemoryStream();using(var writer=new Utf8JsonWriter(ms))
        {writer.WriteStartObject();foreach(string field in Fields){writer.WritePropertyName(field);parameters.GetProperty(field).WriteTo(writer);}writer.WriteEndObject();}
        // The limit applies to the canonical bytes, not to the incoming JSON.
        byte[] bytes=ms.ToArray();if(bytes.Length>MaximumAssetBytes)throw new InvalidDataException("BREP_SURFACE_ASSET_BYTES");
        // Rows times the first row's length; for example, 4 rows of 5 poles give 20.
        int controls=parameters.GetProperty("poles").GetArrayLength()*parameters.GetProperty("poles")[0].GetArrayLength();
        // Convert.ToHexString yields uppercase hex; ParametersJson is the canonical text itself.
        return new(1,workspaceId,NurbsSurfaceKind,Convert.ToHexString(SHA256.HashData(bytes)),Encoding.UTF8.GetString(bytes),bytes.Length,controls);
    }
    public static IReadOnlyList<DesktopCadBrepSurfaceAsset> Freeze(Guid workspaceId,IReadOnlyList<DesktopCadBrepSurfaceAsset> assets)
    {
        // A null list, an empty workspace or more than 16 assets fails before any asset is
        // inspected.
        if(workspaceId==Guid.Empty||assets is null||assets.Count>MaximumAssets)throw new InvalidDataException("BREP_SURFACE_ASSET_LIMIT");
        var copy=new List<DesktopCadBrepSurfaceAsset>();var digests=new HashSet<string>(StringComparer.Ordinal);
        foreach(var asset in assets)
        {
            if(asset is null||asset.Version!=1||asset.Kind!=NurbsSurfaceKind||asset.WorkspaceId!=workspaceId)throw new InvalidDataException("BREP_SURFACE_ASSET_SCOPE");
            // Size is checked before parsing, which bounds the work JsonDocument.Parse does.
            if(asset.ParametersJson is null||Encoding.UTF8.GetByteCount(asset.ParametersJson)>MaximumAssetBytes)throw new InvalidDataException("BREP_SURFACE_ASSET_BYTES");
            using JsonDocument document=JsonDocument.Parse(asset.ParametersJson,new JsonDocumentOptions{MaxDepth=16});var semantic=Create(workspaceId,document.RootElement);
            // Record equality means the digest, byte count, control-point count and JSON text must
            // all match the rebuilt values, so any edited field or non-canonical JSON fails. A
            // repeated digest also fails.
            if(asset!=semantic||!digests.Add(asset.Sha256))throw new InvalidDataException("BREP_SURFACE_ASSET_INTEGRITY");copy.Add(semantic);
        }
        // Totals are checked only after every asset has passed individually.
        if(copy.Sum(asset=>asset.Bytes)>MaximumTotalBytes||copy.Sum(asset=>asset.ControlPoints)>MaximumControlPoints)
            throw new InvalidDataException("BREP_SURFACE_ASSET_LIMIT");
        return copy.AsReadOnly();
    }

    /// <summary>
    /// The out asset is always the newly created one, even when its digest is already in the list.
    /// </summary>
    public static IReadOnlyList<DesktopCadBrepSurfaceAsset> Register(
        Guid workspaceId,
        IReadOnlyList<DesktopCadBrepSurfaceAsset> assets,
        JsonElement parameters,
        out DesktopCadBrepSurfaceAsset asset)
    {
        IReadOnlyList<DesktopCadBrepSurfaceAsset> current=Freeze(workspaceId,assets);
        asset=Create(workspaceId,parameters);string digest=asset.Sha256;
        // Equal content gives an equal digest, so the existing entry already holds the same asset.
        if(current.Any(existing=>existing.Sha256==digest))return current;
        // Freezing again enforces the limits, so adding a 17th asset or exceeding a total throws.
        return Freeze(workspaceId,current.Append(asset).ToArray());
    }

    public static JsonElement Resolve(Guid workspaceId,IReadOnlyList<DesktopCadBrepSurfaceAsset> assets,string reference)
    {
        // Either hex case is accepted; the lookup ignores case against the stored uppercase
        // digests.
        if(reference is null||reference.Length!=64||!reference.All(Uri.IsHexDigit))
            throw new InvalidDataException("BREP_SURFACE_ASSET_REFERENCE");
        // Freeze rejects duplicate digests, so at most one asset can match; the root is cloned
        // because the document is disposed on return.
        var asset=Freeze(workspaceId,assets).SingleOrDefault(asset=>string.Equals(asset.Sha256,reference,StringComparison.OrdinalIgnoreCase))
            ??throw new InvalidDataException("BREP_SURFACE_ASSET_NOT_FOUND");
        using JsonDocument document=JsonDocument.Parse(asset.ParametersJson);return document.RootElement.Clone();
    }
}
