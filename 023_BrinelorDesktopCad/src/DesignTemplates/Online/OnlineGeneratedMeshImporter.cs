/*
 * Downloads one to eight STL meshes from HTTPS hosts in the allowed set, caps each file and the
 * combined total, and turns each mesh into a CAD object normalized to a unit box. ImportAsync runs
 * the loop in URL order: ValidateUri, a streamed ReadBoundedAsync under the tighter of the
 * per-file cap and the remaining aggregate budget, then parsing and CreateNormalizedObject. Every
 * downloaded byte also feeds one running SHA-256. After the loop, that hash seeds StableGuid for
 * each object id and the project id, so the same bytes in the same order always give the same ids.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using PriraFen.Modeling.Contracts;

namespace Brinelor.Desktop.Cad.DesignTemplates.Online;

/// <summary>
/// 下载、哈希校验并导入在线返回的有界 STL 模型。
/// </summary>
public sealed class OnlineGeneratedMeshImporter
{
    /// <summary>
    /// Per-file cap. ReadBoundedAsync also compares its limit against this value to decide which
    /// error message to raise.
    /// </summary>
    private const int MaximumStlBytes = 256 * 1024 * 1024;
    /// <summary>
    /// Ceiling for the aggregate budget; the internal constructor may lower it but never raise it.
    /// </summary>
    private const long MaximumAggregateStlBytes = 512L * 1024 * 1024;
    private const int MaximumTriangles = 1_000_000;

    private readonly HttpClient _httpClient;
    private readonly IReadOnlySet<string> _allowedHosts;
    private readonly long _maximumAggregateStlBytes;

    public OnlineGeneratedMeshImporter(HttpClient httpClient, IReadOnlySet<string> allowedHosts)
        : this(httpClient, allowedHosts, MaximumAggregateStlBytes)
    {
    }

    /// <summary>
    /// Allows a smaller aggregate budget to be set. A value outside 1 byte to 512 MiB throws, so
    /// the budget is always positive.
    /// </summary>
    internal OnlineGeneratedMeshImporter(
        HttpClient httpClient,
        IReadOnlySet<string> allowedHosts,
        long maximumAggregateStlBytes)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _allowedHosts = allowedHosts ?? throw new ArgumentNullException(nameof(allowedHosts));
        if (maximumAggregateStlBytes is < 1 or > MaximumAggregateStlBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumAggregateStlBytes));
        }

        _maximumAggregateStlBytes = maximumAggregateStlBytes;
    }

    public async Task<TemplateGenerationProposal> ImportAsync(
        ParametricTemplateDefinition definition,
        ModelingTaskResultContract result,
        TemplateGenerationContext context,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(result);
        // The unit is matched case-insensitively against "mm". Rejecting zero URLs guarantees
        // objects[0] exists when the document is built below.
        if (!string.Equals(result.Unit, "mm", StringComparison.OrdinalIgnoreCase)
            || result.MeshUrls.Count is < 1 or > 8)
        {
            throw new InvalidDataException("在线结果单位或网格数量不受支持。");
        }

        var objects = new List<CadObject>(result.MeshUrls.Count);
        // One hash covers the concatenated bytes of all files, so reordering the same URLs changes
        // the hash and every derived id.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long aggregateBytes = 0;
        for (var index = 0; index < result.MeshUrls.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var uri = ValidateUri(result.MeshUrls[index]);
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            // ResponseHeadersRead returns once headers arrive, letting ReadBoundedAsync enforce
            // limits while streaming instead of after full buffering.
            using var response = await _httpClient
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // Example with the 512 MiB default: after two 200 MiB files, 112 MiB remain, so the
            // third read is limited to min(256 MiB, 112 MiB) = 112 MiB.
            var remainingBytes = _maximumAggregateStlBytes - aggregateBytes;
            // Reaches zero only when earlier files used the budget exactly, since each read is
            // already capped by the remainder.
            if (remainingBytes <= 0)
            {
                throw new InvalidDataException("在线 STL 聚合下载超过 512 MB 产品配额。");
            }

            var bytes = await ReadBoundedAsync(
                    response.Content,
                    Math.Min(MaximumStlBytes, remainingBytes),
                    cancellationToken)
                .ConfigureAwait(false);
            aggregateBytes += bytes.Length;
            hash.AppendData(bytes);
            var mesh = StlMeshImporter.Import(bytes, MaximumTriangles);
            objects.Add(CreateNormalizedObject(mesh, definition, context, index));
        }

        var sha256 = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        // Ids are rewritten only here because the hash is known only after every file is read. The
        // index suffix keeps each object's id distinct.
        for (var index = 0; index < objects.Count; index++)
        {
            objects[index] = objects[index] with
            {
                Id = StableGuid(sha256, index.ToString(CultureInfo.InvariantCulture)),
            };
        }

        // The id set passed alongside the objects holds only the first object's id.
        var document = new CadDocument(objects, new HashSet<Guid> { objects[0].Id })
        {
            ProjectId = StableGuid(sha256, "project")
        };
        return new TemplateGenerationProposal(
            definition,
            document.CreateDetachedSnapshot(),
            sha256,
            DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Accepts only absolute https URIs whose host is in the allowed set and which carry no user
    /// info. Host matching uses the set's own comparer.
    /// </summary>
    private Uri ValidateUri(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            throw new InvalidDataException("在线结果 URL 格式无效。");
        }

        if (uri.Scheme != Uri.UriSchemeHttps || !_allowedHosts.Contains(uri.Host) || !string.IsNullOrEmpty(uri.UserInfo))
        {
            throw new InvalidDataException($"在线结果 URL 未通过 HTTPS 主机白名单：{uri.Scheme}://{uri.Host}。");
        }

        return uri;
    }

    private static async Task<byte[]> ReadBoundedAsync(HttpContent content, long maximumBytes, CancellationToken cancellationToken)
    {
        // A declared Content-Length lets oversized bodies fail before any bytes are read.
        var declaredLength = content.Headers.ContentLength;
        if (declaredLength is { } length && length > maximumBytes)
        {
            throw new InvalidDataException(
                maximumBytes == MaximumStlBytes
                    ? "在线 STL 超过 256 MB。"
                    : "在线 STL 聚合下载超过 512 MB 产品配额。");
        }

        await using var source = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var target = new MemoryStream();
        var buffer = new byte[81920];
        while (true)
        {
            var read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            // 实际读取始终是权威限制，兼容缺失或不可靠 Content-Length。
            if (target.Length + read > maximumBytes)
            {
                throw new InvalidDataException(
                    maximumBytes == MaximumStlBytes
                        ? "在线 STL 超过 256 MB。"
                        : "在线 STL 聚合下载超过 512 MB 产品配额。");
            }

            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }

        return target.ToArray();
    }

    private static CadObject CreateNormalizedObject(
        CadMeshData mesh,
        ParametricTemplateDefinition definition,
        TemplateGenerationContext context,
        int index)
    {
        // LINQ Min and Max throw on an empty vertex sequence, so a mesh with no vertices fails
        // here.
        var minX = mesh.Vertices.Min(item => item.Position.X);
        var maxX = mesh.Vertices.Max(item => item.Position.X);
        var minY = mesh.Vertices.Min(item => item.Position.Y);
        var maxY = mesh.Vertices.Max(item => item.Position.Y);
        var minZ = mesh.Vertices.Min(item => item.Position.Z);
        var maxZ = mesh.Vertices.Max(item => item.Position.Z);
        var size = new CadVector3(maxX - minX, maxY - minY, maxZ - minZ);
        // A zero extent on any axis means a flat or degenerate box, which would also make the
        // division below impossible.
        if (size.X <= 0 || size.Y <= 0 || size.Z <= 0 || size.X > 1000 || size.Y > 1000 || size.Z > 1000)
        {
            throw new InvalidDataException("在线 STL 包围盒退化或超过 1000 mm。");
        }

        // Example: X spans 10 to 30, so the center is 20 and the size is 20. A vertex at 30 maps
        // to 0.5, keeping every axis within −0.5 to 0.5.
        var center = new CadVector3((minX + maxX) / 2, (minY + maxY) / 2, (minZ + maxZ) / 2);
        var normalized = new CadMeshData(
            mesh.Vertices.Select(vertex => vertex with
            {
                Position = new CadVector3(
                    (vertex.Position.X - center.X) / size.X,
                    (vertex.Position.Y - center.Y) / size.Y,
                    (vertex.Position.Z - center.Z) / size.Z)
            }).ToArray(),
            (int[])mesh.TriangleIndices.Clone());

        // Triangle indices are cloned so the normalized mesh does not share an array with the
        // parsed mesh.
        return CadObject.Create(CadShapeKind.Combined, $"{definition.Id} 结果 {index + 1}") with
        {
            PrimitiveParameters = null,
            MeshData = normalized,
            Transform = new CadTransform(
                new CadVector3(context.WorkspaceWidth / 2, context.WorkspaceDepth / 2, size.Z / 2),
                CadVector3.Zero,
                size)
        };
    }

    /// <summary>
    /// SHA-256 of the UTF-8 text hash + ":" + suffix; the first 16 bytes become the Guid, so equal
    /// inputs always give equal Guids.
    /// </summary>
    private static Guid StableGuid(string hash, string suffix)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(hash + ":" + suffix));
        return new Guid(bytes.AsSpan(0, 16));
    }
}
