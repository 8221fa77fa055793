/*
 * Converts CAD meshes to and from a compact JSON form used to exchange meshes with a worker. A
 * JSON object with MeshWireVersion 1 holds the counts, the vertex stride and one Base64 block of
 * little-endian binary. Each vertex is six doubles (position and normal), or eight when texture
 * coordinates are present, and these are followed by the int32 triangle indices. Read and Write
 * use the same size check, which limits counts, stride and total payload bytes. Both methods check
 * for cancellation at intervals and validate the mesh.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Cad;

internal sealed class DesktopWorkerMeshConverter : JsonConverter<CadMeshData>
{
    private readonly CancellationToken cancellationToken;
    /// <summary>
    /// Byte limit for the binary payload. The default is 52,428,800, which is 50 MiB.
    /// </summary>
    private readonly long maximumPayloadBytes;

    public DesktopWorkerMeshConverter(
        CancellationToken cancellationToken = default,
        long maximumPayloadBytes = 52_428_800L) =>
        (this.cancellationToken, this.maximumPayloadBytes) = (
            cancellationToken,
            maximumPayloadBytes);

    public override CadMeshData Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        // An object without MeshWireVersion is read as plain JSON using default options instead of
        // the caller's options.
        if (!root.TryGetProperty("MeshWireVersion", out var version))
            return JsonSerializer.Deserialize<CadMeshData>(root.GetRawText()) ??
                   throw new JsonException("CAD_WORKER_INVALID_MESH");

        // JsonDocument accepts duplicate property names, so the object must have exactly five
        // properties and five distinct names. This blocks an extra key and also a repeated key.
        if (version.GetInt32() != 1 ||
            root.EnumerateObject().Count() != 5 ||
            root.EnumerateObject().Select(property => property.Name).Distinct(StringComparer.Ordinal).Count() != 5)
            throw new JsonException("CAD_WORKER_INVALID_MESH_VERSION");

        var vertexCount = root.GetProperty("VertexCount").GetInt32();
        var indexCount = root.GetProperty("IndexCount").GetInt32();
        var stride = root.GetProperty("VertexStride").GetInt32();
        var expected = ValidateLayout(vertexCount, indexCount, stride);
        var payload = root.GetProperty("Data").GetBytesFromBase64();
        // The decoded payload must match the layout exactly. For example, 100 vertices at stride
        // 48 with 300 indices need 100×48 + 300×4 = 6000 bytes.
        if (payload.Length != expected)
            throw new JsonException("CAD_WORKER_INVALID_MESH_LENGTH");

        var vertices = new CadMeshVertex[vertexCount];
        var indices = new int[indexCount];
        var offset = 0;
        double ReadDouble()
        {
            var value = BinaryPrimitives.ReadDoubleLittleEndian(payload.AsSpan(offset, 8));
            offset += 8;
            return value;
        }
        for (var index = 0; index < vertexCount; index++)
        {
            // Cancellation is checked once every 1024 vertices, and once every 4096 indices below,
            // which keeps the cost of checking low.
            if ((index & 0x3FF) == 0) cancellationToken.ThrowIfCancellationRequested();
            var position = new CadVector3(ReadDouble(), ReadDouble(), ReadDouble());
            var normal = new CadVector3(ReadDouble(), ReadDouble(), ReadDouble());
            // With stride 48 there are no texture bytes, so the texture coordinate stays at its
            // default value.
            var texture = stride == 64
                ? new CadVector2(ReadDouble(), ReadDouble())
                : default;
            vertices[index] = new CadMeshVertex(position, normal, texture);
        }
        for (var index = 0; index < indexCount; index++)
        {
            if ((index & 0xFFF) == 0) cancellationToken.ThrowIfCancellationRequested();
            indices[index] = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(offset, 4));
            offset += 4;
        }
        var mesh = new CadMeshData(vertices, indices);
        // The layout check covers only sizes and counts, so the finished mesh is still validated,
        // for example to check its index values.
        mesh.Validate(cancellationToken);
        return mesh;
    }

    public override void Write(Utf8JsonWriter writer, CadMeshData value, JsonSerializerOptions options)
    {
        value.Validate(cancellationToken);
        // Texture is written only when some coordinate has non-zero bits. Comparing bits means
        // -0.0 also counts as present, which keeps it through a round trip.
        var hasTexture = value.Vertices.Any(vertex =>
            BitConverter.DoubleToInt64Bits(vertex.TextureCoordinate.X) != 0 ||
            BitConverter.DoubleToInt64Bits(vertex.TextureCoordinate.Y) != 0);
        var stride = hasTexture ? 64 : 48;
        var expected = ValidateLayout(value.Vertices.Length, value.TriangleIndices.Length, stride);
        // The whole payload is built before anything is written, so a validation, size or
        // cancellation error leaves the writer untouched.
        var payload = new byte[expected];
        var offset = 0;
        void WriteDouble(double number)
        {
            BinaryPrimitives.WriteDoubleLittleEndian(payload.AsSpan(offset, 8), number);
            offset += 8;
        }
        for (var index = 0; index < value.Vertices.Length; index++)
        {
            if ((index & 0x3FF) == 0) cancellationToken.ThrowIfCancellationRequested();
            var vertex = value.Vertices[index];
            WriteDouble(vertex.Position.X); WriteDouble(vertex.Position.Y); WriteDouble(vertex.Position.Z);
            WriteDouble(vertex.Normal.X); WriteDouble(vertex.Normal.Y); WriteDouble(vertex.Normal.Z);
            if (hasTexture)
            {
                WriteDouble(vertex.TextureCoordinate.X);
                WriteDouble(vertex.TextureCoordinate.Y);
            }
        }
        for (var index = 0; index < value.TriangleIndices.Length; index++)
        {
            if ((index & 0xFFF) == 0) cancellationToken.ThrowIfCancellationRequested();
            BinaryPrimitives.WriteInt32LittleEndian(
                payload.AsSpan(offset, 4),
                value.TriangleIndices[index]);
            offset += 4;
        }
        writer.WriteStartObject();
        writer.WriteNumber("MeshWireVersion", 1);
        writer.WriteNumber("VertexCount", value.Vertices.Length);
        writer.WriteNumber("IndexCount", value.TriangleIndices.Length);
        writer.WriteNumber("VertexStride", stride);
        writer.WriteBase64String("Data", payload);
        writer.WriteEndObject();
    }

    private long ValidateLayout(int vertices, int indices, int stride)
    {
        // A mesh needs at least three vertices and a positive index count that is a multiple of
        // three, within the default mesh limits. The stride can only be 48 or 64.
        if (vertices < 3 || vertices > CadMeshLimits.Default.MaximumVertices ||
            indices < 3 || indices % 3 != 0 || indices > CadMeshLimits.Default.MaximumIndices ||
            stride is not (48 or 64))
            throw new JsonException("CAD_WORKER_INVALID_MESH_LAYOUT");
        // The size is computed in long with checked arithmetic, so large counts cannot wrap
        // around. Going over the byte limit throws InvalidDataException rather than JsonException.
        var expected = checked((long)vertices * stride + (long)indices * sizeof(int));
        if (expected > maximumPayloadBytes)
            throw new InvalidDataException("CAD_WORKER_MESSAGE_LIMIT");
        return expected;
    }
}
