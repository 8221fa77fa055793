/*
 * Wraps a CAD project snapshot in a JSON envelope and unwraps it again. The envelope carries the
 * operations source next to a nested snapshot from which that source has been removed. Write picks
 * the envelope version from whether the source has a feature plan or a draft graph. Read checks
 * that the envelope's fields agree with one another, passes the nested snapshot to the version-6
 * reader, then reattaches the source and revision and validates them again.
 */
using System.IO;
using System.Text.Json;
using System.Threading;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;

namespace TorviNia.Core.Services;

/// <summary>Explicit reader and writer for version-eight through version-ten operation-backed projects.</summary>
internal static class CadOperationsProjectContract
{
    internal static object Write(CadProjectSnapshot snapshot)
    {
        CadOperationsSource source = snapshot.Document.OperationsSource;
        source.Validate(snapshot.Document);
        // Clearing the operations source keeps the nested snapshot ordinary, so the source is
        // stored only in the envelope.
        CadProjectSnapshot normalized = snapshot with { Document = snapshot.Document with { OperationsSource = null }, SourceVersion = 6 };
        // A feature plan takes precedence, so a draft graph that has a feature plan is still
        // written with the feature-plan version.
        int version = source.FeaturePlan is not null ? CadProjectCodec.FeaturePlanProjectVersion : CadDraftPolicy.IsDraft(source.Graph) ? CadProjectCodec.DraftProjectVersion : CadProjectCodec.OperationsProjectVersion;
        // The version is written as both the version and the minimum reader version, because Read
        // rejects an envelope where the two differ.
        return new Envelope(version, version, "operations_v1", source, source.InputHash, snapshot.Document.Revision, JsonSerializer.SerializeToElement(CadProjectSerializer.CreateEnvelope(normalized), CadProjectSerializer.CreateContainerOptions()));
    }

    internal static CadProjectSnapshot Read(byte[] bytes, CadProjectResourceBudget budget, CancellationToken token)
    {
        Envelope envelope = JsonSerializer.Deserialize<Envelope>(bytes, CadProjectSerializer.CreateContainerOptions()) ?? throw new InvalidDataException("OPERATIONS_SOURCE_INVALID");
        if (envelope.Version is not (CadProjectCodec.OperationsProjectVersion or CadProjectCodec.DraftProjectVersion or CadProjectCodec.FeaturePlanProjectVersion) || envelope.MinimumReaderVersion != envelope.Version || envelope.SourceKind != "operations_v1" || envelope.Source is null || envelope.Snapshot.GetProperty("version").GetInt32() != 6 || envelope.Revision < 0)
        {
            throw new InvalidDataException("OPERATIONS_VERSION_UNSUPPORTED");
        }
        // This fails in both directions: a feature plan without the feature-plan version, or that
        // version without a plan.
        if (envelope.Source.FeaturePlan is null == (envelope.Version == CadProjectCodec.FeaturePlanProjectVersion)) throw new InvalidDataException("FEATURE_PLAN_READER_VERSION_REQUIRED");
        // Projects with a feature plan skip the draft check, matching how Write chose their
        // version.
        if (envelope.Version != CadProjectCodec.FeaturePlanProjectVersion && CadDraftPolicy.IsDraft(envelope.Source.Graph) != (envelope.Version == CadProjectCodec.DraftProjectVersion)) throw new InvalidDataException("DRAFT_READER_VERSION_REQUIRED");
        CadProjectSnapshot payload = CadProjectV6Contract.Read(JsonSerializer.SerializeToUtf8Bytes(envelope.Snapshot), budget.MobileDesignAssets, budget.ReaderCapabilities, budget.LegacyCacheExecutors, token);
        // The envelope's revision replaces any revision in the nested payload.
        CadDocument document = payload.Document with { OperationsSource = envelope.Source, Revision = envelope.Revision };
        envelope.Source.Validate(document);
        if (envelope.InputHash != envelope.Source.InputHash) throw new InvalidDataException("OPERATIONS_SOURCE_MISMATCH");
        return payload with { Document = document, SourceVersion = envelope.Version };
    }

    /// <summary>
    /// Keeping Snapshot as a raw JsonElement leaves its parsing to the version-6 reader.
    /// </summary>
    private sealed record Envelope(int Version, int MinimumReaderVersion, string SourceKind, CadOperationsSource Source, string InputHash, long Revision, JsonElement Snapshot);
}
