/*
 * Checks a stored set of BREP object sources against a CAD document and throws
 * InvalidDataException with a short code on the first violation; it never repairs anything.
 * Validate walks each source entry. It matches the entry's ids to the document's objects, then
 * verifies both source JSON texts by SHA-256 fingerprint and by their parsed scope fields. After
 * that it checks the optional edge failure, transform, adoption and binding confirmations. One
 * running byte total is passed through every step, so the size ceiling covers all entries
 * together. CadBrepEdgeFailure checks its own edge and cause lists.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorviNia.Core.Models;

namespace TorviNia.Core.Procedural;

/// <summary>The deliberately subordinate BREP-only document consensus contract. It is not a design or onboarding state.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record CadBrepDocumentState(int Version, IReadOnlyList<CadBrepObjectSource> Sources)
{
    /// <summary>
    /// Web defaults give camelCase names; here they are used only to measure an edge failure's
    /// serialized size toward the total.
    /// </summary>
    internal static readonly JsonSerializerOptions SourceOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Applied to each source text twice: once to its character length and once to its UTF-8 byte
    /// count.
    /// </summary>
    public const int MaximumSourceBytes = 64 * 1024 * 1024;
    public const int MaximumSources = 256;
    /// <summary>
    /// Shared by every source text, edge failure, adoption and confirmation in the whole state, not
    /// per entry.
    /// </summary>
    public const int MaximumTotalSourceBytes = 256 * 1024 * 1024;

    /// <summary>
    /// Produces 64 lowercase hex characters, and the comparison with the stored fingerprint is
    /// ordinal, so an uppercase stored fingerprint fails.
    /// </summary>
    public static string Fingerprint(string source) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(source)));
    public void Validate(CadDocument document)
    {
        // Only version 1 is accepted, with between 1 and 256 sources.
        if (Version != 1 || Sources is null || Sources.Count is < 1 or > MaximumSources || document.Items is null) throw new InvalidDataException("BREP_DOCUMENT_STATE_INVALID");
        // Rejects a repeated ObjectId across entries; ItemId values may repeat.
        var objects = new HashSet<Guid>();
        // A long keeps the running sum from wrapping while sizes are added ahead of each limit
        // check.
        long total = 0;
        foreach (var source in Sources)
        {
            if (source is null || source.ObjectId == Guid.Empty || source.ItemId == Guid.Empty || !objects.Add(source.ObjectId)) throw new InvalidDataException("BREP_OBJECT_IDENTITY");
            // The source text and the built text are both scoped to the same project and item, and
            // both add to the total.
            ValidateSource(source.SourceJson, source.SourceFingerprint, document.ProjectId, source.ItemId, ref total);
            ValidateSource(source.BuiltSourceJson, source.BuiltSourceFingerprint, document.ProjectId, source.ItemId, ref total);
            var obj = document.Objects.SingleOrDefault(x => x.Id == source.ObjectId);
            // When no object matches, obj?.ItemId is null, which never equals a Guid, so a missing
            // object also throws here; the stored mesh hash must match the object's current mesh.
            if (obj?.ItemId != source.ItemId || obj.MeshData is null || obj.ShapeKind != CadShapeKind.Combined || obj.Role != CadObjectRole.Solid || source.MeshHash != CadQuerySource.GeometryHash(obj.MeshData)) throw new InvalidDataException("BREP_PREVIEW_OR_OWNER_MISMATCH");
            // An error code needs 1 to 128 characters with some non-whitespace, and a node name at
            // most 64.
            if (source.Error is { } error && (string.IsNullOrWhiteSpace(error.Code) || error.Code.Length > 128 || error.Node?.Length > 64)) throw new InvalidDataException("BREP_BUILD_ERROR_INVALID");
            if (source.Error?.EdgeFailure is { } failure)
            {
                failure.Validate();
                total += JsonSerializer.SerializeToUtf8Bytes(failure, SourceOptions).Length;
                if (total > MaximumTotalSourceBytes) throw new InvalidDataException("BREP_EDGE_FAILURE_LIMIT");
            }
            source.BuiltTransform?.Validate();
            if (source.LocalAdoption is { } adoption)
            {
                adoption.Validate();
                // Each of the three adoption strings counts toward the shared total.
                total += Encoding.UTF8.GetByteCount(adoption.Requirements) + Encoding.UTF8.GetByteCount(adoption.InspectionJson) + Encoding.UTF8.GetByteCount(adoption.AcceptedUnknownsJson);
                if (total > MaximumTotalSourceBytes) throw new InvalidDataException("BREP_ADOPTION_LIMIT");
            }
            if (source.BindingConfirmations is { } bindings)
            {
                // Null means no confirmations, but an empty list is rejected; at most 256 are
                // allowed.
                if (bindings.Count is < 1 or > MaximumSources) throw new InvalidDataException("BREP_CONFIRMATION_LIMIT");
                // Event ids need only be unique within one source, because the set is rebuilt for
                // each source.
                var ids = new HashSet<Guid>();
                foreach (var binding in bindings)
                {
                    if (binding is null || !ids.Add(binding.EventId)) throw new InvalidDataException("BREP_CONFIRMATION_INVALID");
                    binding.Validate(document.ProjectId, source.ItemId);
                    // Each confirmation carries a fixed 512-byte allowance on top of its two edge
                    // texts.
                    total += Encoding.UTF8.GetByteCount(binding.PreviousEdgesJson) + Encoding.UTF8.GetByteCount(binding.SelectedEdgesJson) + 512;
                    if (total > MaximumTotalSourceBytes) throw new InvalidDataException("BREP_CONFIRMATION_LIMIT");
                }
            }
        }
    }

    private static void ValidateSource(string? raw, string fingerprint, Guid project, Guid item, ref long total)
    {
        // The cheap character-length check runs first; UTF-8 can need up to three bytes per
        // character, so the byte count is checked again below.
        if (raw is null || raw.Length > MaximumSourceBytes) throw new InvalidDataException("BREP_SOURCE_LIMIT");
        int bytes = Encoding.UTF8.GetByteCount(raw);
        total += bytes;
        // Bound cumulative retained JSON before parsing/allocating DOM trees for another document.
        if (bytes > MaximumSourceBytes || total > MaximumTotalSourceBytes || Fingerprint(raw) != fingerprint) throw new InvalidDataException("BREP_SOURCE_DIGEST_OR_LIMIT");
        try
        {
            using var document = JsonDocument.Parse(raw);
            // Duplicates are rejected before any property is read, so each GetProperty below sees
            // a single unambiguous value.
            CheckUniqueProperties(document.RootElement);
            var root = document.RootElement;
            // A non-object root or a wrongly typed value throws InvalidOperationException or
            // FormatException, and the catch below turns either into BREP_SOURCE_INVALID.
            if (root.GetProperty("version").GetInt32() < 1 || root.GetProperty("project").GetGuid() != project || root.GetProperty("item").GetGuid() != item || root.GetProperty("revision").GetInt64() < 0) throw new InvalidDataException("BREP_SOURCE_SCOPE");
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException) { throw new InvalidDataException("BREP_SOURCE_INVALID", ex); }
    }

    // System.Text.Json deliberately uses the last duplicate property value. Reject duplicate names
    // before narrowing a source object, because scope checks are otherwise ambiguous to auditors.
    private static void CheckUniqueProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            // Ordinal comparison treats names that differ only in case as distinct.
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new InvalidDataException("BREP_SOURCE_DUPLICATE_FIELD");
                CheckUniqueProperties(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array) foreach (var child in element.EnumerateArray()) CheckUniqueProperties(child);
    }
}

/// <summary>A bounded query-scope-only diagnostic. It never becomes coordinates/solver edit input.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record CadBrepEdgeFailure(IReadOnlyList<string> Edges, IReadOnlyList<string> Causes, bool Complete)
{
    public void Validate()
    {
        // Allows up to 64 distinct edges and up to 64 causes; each cause has 1 to 64 ASCII
        // letters, digits or underscores, and Complete requires both lists to be non-empty.
        if (Edges is null || Causes is null || Edges.Count > 64 || Causes.Count > 64 || Edges.Distinct(StringComparer.Ordinal).Count() != Edges.Count || Causes.Any(x => string.IsNullOrWhiteSpace(x) || x.Length > 64 || x.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '_')) || (Complete && (Edges.Count == 0 || Causes.Count == 0))) throw new InvalidDataException("BREP_EDGE_FAILURE_INVALID");
        foreach (var edge in Edges)
        {
            if (edge is null || edge.Length > 600) throw new InvalidDataException("BREP_EDGE_FAILURE_INVALID");
            var ends = edge.Split('|');
            // An edge must be exactly "end|end" with two different ends, so a second pipe yields
            // three parts and fails.
            if (ends.Length != 2 || ends[0] == ends[1]) throw new InvalidDataException("BREP_EDGE_FAILURE_INVALID");
            foreach (var end in ends)
            {
                int slash = end.IndexOf('/');
                // Each end is a hyphenated 36-character non-empty GUID, a slash at index 36, then
                // 1 to 256 non-control characters; for example "guid/face3" is 42 characters long.
                if (slash != 36 || !Guid.TryParseExact(end[..slash], "D", out var item) || item == Guid.Empty || end.Length <= slash + 1 || end.Length > slash + 257 || end[(slash + 1)..].Any(char.IsControl)) throw new InvalidDataException("BREP_EDGE_FAILURE_INVALID");
            }
        }
    }
}
