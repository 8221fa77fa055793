/*
 * Stores large project values as content-addressed resources keyed by lowercase SHA-256 hex: the
 * JSON converters swap meshes, images, signal fields and vector regions for their hash strings.
 * Store runs each write callback once through a hashing stream, deduplicates by hash and records
 * the callback with its descriptor in Writes. Reading needs an archive given to the constructor
 * and Index filled with descriptors first. Read opens "resources/<hash>" from the archive, decodes
 * it through a hashing stream, checks the digest and that no bytes are left over, then caches the
 * value in Reads. Every decode and store charges a running byte budget, which is never released.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Core.Services;

/// <summary>
/// Store always sets Path to "resources/" plus the hash and Version to 1. The counts are filled
/// only for meshes, and the image fields only when an image description is passed. Record equality
/// over all fields is how Store spots conflicting duplicates.
/// </summary>
internal sealed record SelritiaxResourceDescriptor(
	string Hash,
	string Path,
	long Length,
	string Type,
	string Encoding,
	int Version,
	int? VertexCount = null,
	int? IndexCount = null,
	int? Width = null,
	int? Height = null,
	string? MediaType = null);

/// <summary>
/// Store has already run Write once to compute the hash, so Write must emit the same bytes on every
/// call.
/// </summary>
internal sealed record SelritiaxResourceWrite(
	SelritiaxResourceDescriptor Descriptor,
	Action<Stream> Write);

internal static class SelritiaxJson
{
	/// <summary>
	/// Accepts exactly 64 lowercase hex characters, so uppercase or null gives false.
	/// </summary>
	internal static bool IsHash(string? hash) =>
		hash is { Length: 64 } && hash.All(static c =>
			c is >= '0' and <= '9' or >= 'a' and <= 'f');

	/// <summary>
	/// Names are compared ordinally within each object, so "a" and "A" are distinct, and a name
	/// repeated in sibling objects is allowed.
	/// </summary>
	internal static void RejectDuplicateKeys(JsonElement element)
	{
		if (element.ValueKind == JsonValueKind.Object)
		{
			var names = new HashSet<string>(StringComparer.Ordinal);
			foreach (var property in element.EnumerateObject())
			{
				if (!names.Add(property.Name))
					throw new InvalidDataException("模板工程元数据包含重复键。");
				RejectDuplicateKeys(property.Value);
			}
		}
		else if (element.ValueKind == JsonValueKind.Array)
			foreach (var item in element.EnumerateArray()) RejectDuplicateKeys(item);
	}
}

internal sealed class SelritiaxResourceContext
{
	private readonly CadProjectResourceBudget policy;
	private readonly CadTemplateProjectHostServices host;
	private readonly CancellationToken token;
	private readonly ZipArchive? archive;
	/// <summary>
	/// Starts at HostReservedBytes and only grows.
	/// </summary>
	private long _allocated;

	public SelritiaxResourceContext(
		CadProjectResourceBudget policy,
		CadTemplateProjectHostServices host,
		CancellationToken token,
		ZipArchive? archive = null)
	{
		this.policy = policy;
		this.host = host;
		this.token = token;
		this.archive = archive;
		Writes = new Dictionary<string, SelritiaxResourceWrite>(StringComparer.Ordinal);
		Index = new Dictionary<string, SelritiaxResourceDescriptor>(StringComparer.Ordinal);
		Reads = new Dictionary<string, object>(StringComparer.Ordinal);
		_allocated = policy.HostReservedBytes;
	}

	internal Dictionary<string, SelritiaxResourceWrite> Writes { get; }
	internal Dictionary<string, SelritiaxResourceDescriptor> Index { get; }
	internal Dictionary<string, object> Reads { get; }

	internal bool TryReservePreview()
	{
		// Subtracting from the maximum avoids overflow; with a 1 GiB maximum and 900 MiB
		// allocated, 124 MiB remain, so this returns false without reserving anything.
		if (128L * 1024 * 1024 > policy.MaximumAllocationBytes - _allocated)
			return false;
		Reserve(128L * 1024 * 1024);
		return true;
	}

	internal void Reserve(long length)
	{
		token.ThrowIfCancellationRequested();
		if (length < 0) throw new InvalidDataException("模板工程分配长度无效。");
		// Unlike TryReservePreview, running over the budget throws here.
		if (length > policy.MaximumAllocationBytes - _allocated)
			throw new CadProjectBudgetExceededException("模板工程累计分配超限。");
		_allocated += length;
	}

	internal string Store(
		long length,
		string type,
		string encoding,
		Action<Stream> write,
		int? vertexCount = null,
		int? indexCount = null,
		CadImageDescription? image = null)
	{
		token.ThrowIfCancellationRequested();
		// The declared length is checked against the limit but not against the bytes write
		// actually produces.
		if (length > policy.MaximumResourceBytes) throw new InvalidDataException("模板工程单资源超限。");
		using var sha256 = SHA256.Create();
		// Hashing into Stream.Null means the content is never buffered in memory.
		using var output = new CryptoStream(Stream.Null, sha256, CryptoStreamMode.Write);
		write(output);
		output.FlushFinalBlock();
		var hash = Convert.ToHexString(sha256.Hash!).ToLowerInvariant();
		var descriptor = new SelritiaxResourceDescriptor(
			hash, "resources/" + hash, length, type, encoding, 1,
			vertexCount, indexCount, image?.Width, image?.Height, image?.MediaType);
		// An identical repeat returns the same hash without charging the budget again; the same
		// hash with different metadata throws.
		if (Writes.TryGetValue(hash, out var existing))
		{
			if (existing.Descriptor != descriptor)
				throw new InvalidDataException("模板工程资源类型或摘要冲突。");
		}
		else
		{
			// Only distinct hashes count toward MaximumEntries.
			if (Writes.Count >= policy.MaximumEntries)
				throw new InvalidDataException("模板工程资源数量超限。");
			checked
			{
				// A mesh is charged by its counts, not its length: 1000 vertices and 3000 indices
				// cost 256 + 64000 + 12000 = 76256 bytes. Checked arithmetic turns overflow into
				// an exception.
				Reserve(type == "mesh"
					? 256L + 64L * vertexCount!.Value + 4L * indexCount!.Value
					: length + 128L);
			}
			Writes.Add(hash, new SelritiaxResourceWrite(descriptor, write));
		}
		return hash;
	}

	internal T Read<T>(string hash, string type, Func<Stream, long, T> decode)
		where T : class
	{
		token.ThrowIfCancellationRequested();
		if (!Index.TryGetValue(hash, out var descriptor) || descriptor.Type != type)
			throw new InvalidDataException("模板工程资源引用类型无效。");
		// A cached hash is returned without decoding or reserving again; a cached value of another
		// type throws.
		if (Reads.TryGetValue(hash, out var cached))
			return cached as T ?? throw new InvalidDataException("模板工程资源类型冲突。");
		using var raw = archive!.GetEntry(descriptor.Path)!.Open();
		using var sha256 = SHA256.Create();
		using var input = new CryptoStream(raw, sha256, CryptoStreamMode.Read);
		var value = decode(input, descriptor.Length);
		// Reading to end of stream proves nothing trails the decoded data and completes the hash.
		// The value is cached only after the digest matches.
		if (input.ReadByte() != -1 || !string.Equals(
			Convert.ToHexString(sha256.Hash!), hash, StringComparison.OrdinalIgnoreCase))
			throw new InvalidDataException("模板工程资源内容校验失败。");
		Reads.Add(hash, value);
		return value;
	}

	internal CadMeshData Mesh(string hash) =>
		Read(hash, "mesh", (stream, length) => CadProjectPersistencePrimitives.ReadMesh(
			stream, length,
			(vertices, indices) =>
			{
				// The decoded mesh header must match the manifest counts before the same charge
				// Store uses is reserved.
				if (Index[hash].VertexCount != vertices || Index[hash].IndexCount != indices)
					throw new InvalidDataException("模板工程网格头与资源清单计数不一致。");
				checked
				{
					Reserve(256L + 64L * vertices + 4L * indices);
				}
			}, token));

	internal byte[] Bytes(string hash) =>
		Read(hash, "image", (stream, length) =>
		{
			// The encoded bytes are charged before the buffer is allocated; the decoded size is
			// charged later, once dimensions are known.
			checked
			{
				Reserve(length + 128);
			}
			var bytes = new byte[checked((int)length)];
			for (var offset = 0; offset < bytes.Length; offset += 65536)
			{
				token.ThrowIfCancellationRequested();
				stream.ReadExactly(bytes.AsSpan(offset, Math.Min(65536, bytes.Length - offset)));
			}
			var image = DescribeImage(bytes);
			// Dimensions and media type from the host decoder must match the manifest exactly.
			if (Index[hash].Width != image.Width || Index[hash].Height != image.Height ||
				Index[hash].MediaType != image.MediaType)
				throw new InvalidDataException("贴图编码头与资源清单不一致。");
			checked
			{
				// Eight bytes per pixel, so a 1000 by 1000 image reserves 8,000,000 bytes.
				Reserve(8L * image.Width * image.Height);
			}
			return bytes;
		});

	internal byte[] CheckpointBytes(string hash) =>
		Read(hash, "checkpoint", (stream, length) =>
		{
			// Checkpoints above 256 MiB are rejected before any budget is used.
			if (length > 256L * 1024 * 1024)
				throw new InvalidDataException("检查点超过源工程预算。");
			checked
			{
				Reserve(length + 128);
			}
			var bytes = new byte[checked((int)length)];
			stream.ReadExactly(bytes);
			return bytes;
		});

	internal PhotoPlaqueStoredField SignalField(string hash) =>
		Read(hash, "template-field", (stream, length) =>
		{
			if (length > 2032064) throw new InvalidDataException("有效信号场资源超过预算。");
			checked
			{
				// Charges twice the encoded length plus 256 to cover the raw bytes and the decoded
				// field.
				Reserve(length * 2 + 256);
			}
			var bytes = new byte[checked((int)length)];
			stream.ReadExactly(bytes);
			return SelritiaxSignalFieldCodec.Decode(bytes);
		});

	internal TemplateVectorRegion Region(string hash) =>
		Read(hash, "template-region", (stream, length) =>
		{
			if (length > 8L * 1024 * 1024) throw new InvalidDataException("图案资源超过预算。");
			checked
			{
				// A 1 MiB region reserves 12 × 1048576 + 256 = 12,583,168 bytes before parsing.
				Reserve(length * 12 + 256);
			}
			using var document = JsonDocument.Parse(stream);
			SelritiaxJson.RejectDuplicateKeys(document.RootElement);
			// Duplicate keys, unknown members and a JSON null root are all rejected, and Validate
			// runs before the value is cached.
			var region = JsonSerializer.Deserialize<TemplateVectorRegion>(
				document.RootElement, StrictRegionOptions)
				?? throw new InvalidDataException("缺少图案资源。");
			region.Validate();
			return region;
		});

	internal void WriteBytes(Stream stream, byte[] value)
	{
		// Writes in 64 KiB slices so cancellation is checked between them.
		for (var offset = 0; offset < value.Length; offset += 65536)
		{
			token.ThrowIfCancellationRequested();
			stream.Write(value.AsSpan(offset, Math.Min(65536, value.Length - offset)));
		}
	}

	internal void WriteMesh(Stream stream, CadMeshData mesh) =>
		CadProjectPersistencePrimitives.WriteMesh(mesh, stream, token);

	internal CadImageDescription DescribeImage(byte[] bytes)
	{
		// Without a host DescribeImage delegate, any project containing images fails in both
		// directions.
		var image = (host.DescribeImage ?? throw new InvalidDataException(
			"当前宿主未提供贴图解码能力，不能读写含贴图资源的模板工程。"))(bytes);
		// Multiplying as long avoids overflow; the limit is 64 Mi pixels.
		if (image is null || image.Width <= 0 || image.Height <= 0 ||
			string.IsNullOrWhiteSpace(image.MediaType) ||
			(long)image.Width * image.Height > 64L * 1024 * 1024)
			throw new InvalidDataException("贴图编码无效或像素数量超限。");
		return image;
	}

	private static readonly JsonSerializerOptions StrictRegionOptions = new()
	{
		UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
	};
}

internal sealed class SelritiaxRegionConverter(
	SelritiaxResourceContext context) : JsonConverter<TemplateVectorRegion>
{
	/// <summary>
	/// Each converter reads a JSON string as a resource hash; a null token throws JsonException.
	/// </summary>
	public override TemplateVectorRegion Read(
		ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
		context.Region(reader.GetString() ?? throw new JsonException("缺少图案资源引用。"));

	public override void Write(
		Utf8JsonWriter writer, TemplateVectorRegion value, JsonSerializerOptions options)
	{
		value.Validate();
		// Serialized with default options; StrictRegionOptions applies only when reading.
		var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
		writer.WriteStringValue(context.Store(bytes.Length, "template-region", "normalized-region-json-v1",
			stream => context.WriteBytes(stream, bytes)));
	}
}

internal sealed class SelritiaxSignalFieldConverter(
	SelritiaxResourceContext context) : JsonConverter<PhotoPlaqueStoredField>
{
	public override PhotoPlaqueStoredField Read(
		ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
		context.SignalField(reader.GetString() ?? throw new JsonException(
			"缺少有效信号场引用。"));

	public override void Write(
		Utf8JsonWriter writer, PhotoPlaqueStoredField value, JsonSerializerOptions options)
	{
		var bytes = SelritiaxSignalFieldCodec.Encode(value);
		writer.WriteStringValue(context.Store(
			bytes.Length, "template-field", "f32-grid-le-v1",
			stream => context.WriteBytes(stream, bytes)));
	}
}

internal sealed class SelritiaxMeshConverter(
	SelritiaxResourceContext context) : JsonConverter<CadMeshData>
{
	public override CadMeshData? Read(
		ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
		context.Mesh(reader.GetString() ?? throw new JsonException("缺少网格引用。"));

	public override void Write(
		Utf8JsonWriter writer, CadMeshData value, JsonSerializerOptions options)
	{
		// The vertex and index counts go into the descriptor, where they drive Store's charge and
		// are later checked against the mesh header.
		writer.WriteStringValue(context.Store(
			CadProjectPersistencePrimitives.MeshLength(value),
			"mesh", "pcm-le-f64",
			stream => context.WriteMesh(stream, value),
			value.Vertices.Length, value.TriangleIndices.Length));
	}
}

internal sealed class SelritiaxBytesConverter(
	SelritiaxResourceContext context) : JsonConverter<byte[]>
{
	public override byte[]? Read(
		ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
		context.Bytes(reader.GetString() ?? throw new JsonException("缺少贴图引用。"));

	public override void Write(
		Utf8JsonWriter writer, byte[] value, JsonSerializerOptions options)
	{
		// Calling DescribeImage here rejects an image the host cannot decode before it is stored,
		// and records its dimensions for the read-time check.
		writer.WriteStringValue(context.Store(value.Length, "image", "original",
			stream => context.WriteBytes(stream, value),
			image: context.DescribeImage(value)));
	}
}
