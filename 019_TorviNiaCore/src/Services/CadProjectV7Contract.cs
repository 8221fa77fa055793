/*
 * Serializes a CadQuery-backed project as an envelope around a version-6 snapshot, and reads it
 * back under strict field checking. Write removes the CadQuery source from the document, converts
 * the rest through the v6 contract, and stores the source, its input hash and the revision beside
 * it. Read reverses this: it rejects mismatched versions, engines, revisions or hashes, then
 * reattaches the source to the restored document. A native source gives file version 11 with
 * engine "cadquery_python_v1"; any other source gives 7 with "cadquery".
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;

namespace TorviNia.Core.Services;

/// <summary>
/// Shape of the embedded version-6 snapshot; the trailing optional members are omitted from written
/// JSON when null, so a snapshot without assemblies or items carries no such keys.
/// </summary>
internal sealed record CadProjectV6Envelope(string Format, int Version, Guid ProjectId, long Revision,
    CadProjectV3Document Document, CadProjectV4AuthoringContext AuthoringContext, CadProceduralState Procedural,
    CadDesignArchiveData DesignData, CadProjectBusinessMetadata Metadata, string[] PreservationCapabilities,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string[]? RequiredCapabilities = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] CadAssembly? Assembly = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] CadDesignItem[]? Items = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Dictionary<Guid, Guid>? ObjectOwners = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? ActiveItemId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Dictionary<Guid, Guid>? BaseObjectOwners = null);

/// <summary>CadQuery project。Snapshot 为 v6 结构，文件支持 v7/v11 两个版本。</summary>
internal static class CadQueryProjectContract
{
    /// <summary>
    /// Unknown JSON members make deserialization fail instead of being skipped; Read requires the
    /// same setting from any options passed in by the caller.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new(
        CadProjectSerializer.CreateContainerOptions())
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    internal static object Write(CadProjectSnapshot snapshot)
    {
        var source = snapshot.Document.CadQuery!;
        source.Validate(snapshot.Document);
        // The source is cleared from the embedded document so it appears only in the envelope's
        // own field, and the inner snapshot is stamped as version 6.
        var core = snapshot with { Document = snapshot.Document with { CadQuery = null }, SourceVersion = 6 };
        return new Envelope(source.IsNative
            ? 11
            : 7,
            source.IsNative
                ? "cadquery_python_v1"
                : "cadquery",
            source, source.InputHash, snapshot.Document.Revision, CadProjectV6Contract.FromDomain(core));
    }

    internal static CadProjectSnapshot Read(byte[] bytes, CadProjectResourceBudget budget, CancellationToken token,
        JsonSerializerOptions? resourceOptions = null)
    {
        // Caller-supplied options replace the defaults entirely, so they must keep strict member
        // handling themselves or the read is refused.
        var options = resourceOptions ?? ReadOptions;
        if (options.UnmappedMemberHandling != JsonUnmappedMemberHandling.Disallow)
            throw new InvalidOperationException("源工程必须使用严格字段读取。");
        Envelope envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<Envelope>(bytes, options)
                ?? throw new InvalidDataException("CadQuery 工程为空。");
        }
        catch (JsonException exception) { throw new InvalidDataException("CadQuery 工程字段或结构无效。", exception); }
        // Version 7 must pair with engine "cadquery" and version 11 with "cadquery_python_v1"; a
        // null source or snapshot, an inner version other than 6, or a negative revision is also
        // rejected.
        if (envelope.Version is not (7 or 11) ||
            envelope.Engine !=
            (envelope.Version == 11
                ? "cadquery_python_v1"
                : "cadquery") ||
            envelope.Source is null || envelope.Snapshot is null ||
            envelope.Snapshot.Version != 6 || envelope.Revision < 0)
        {
            throw new InvalidDataException("CadQuery 工程版本无效。");
        }
        if (envelope.Source.IsNative != (envelope.Version == 11))
            throw new InvalidDataException("CadQuery 来源与文件版本不一致。");
        var snapshot = CadProjectV6Contract.ToDomain(envelope.Snapshot, budget.MobileDesignAssets, budget.ReaderCapabilities,
            budget.LegacyCacheExecutors, token);
        // The envelope's revision overrides the one restored from the inner snapshot, and the
        // source is validated against this rebuilt document.
        var document = snapshot.Document with { CadQuery = envelope.Source, Revision = envelope.Revision };
        envelope.Source.Validate(document);
        // The stored hash must equal the hash the source itself reports, so an edited source or
        // edited hash fails the read.
        if (envelope.InputHash != envelope.Source.InputHash)
            throw new InvalidDataException("CadQuery 源参数摘要不匹配。");
        return snapshot with { Document = document, SourceVersion = envelope.Version };
    }

    private sealed record Envelope(int Version, string Engine, CadQuerySource Source, string InputHash, long Revision,
        CadProjectV6Envelope Snapshot);
}
