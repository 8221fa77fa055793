/*
 * Captures a project's design state as a content-hashed checkpoint asset stored inside the
 * document's own design archive. It also restores a snapshot from such an asset and checks
 * dimension goals against object transforms. Capture strips existing checkpoints and checkpoint
 * assets before serializing, so each checkpoint holds one level of design. Restore rejects
 * oversize, mismatched or nested content, then puts the current history, checkpoint list and
 * checkpoint assets back onto the restored document. Restore runs under a ProjectIoCoordinator
 * lease: the plain overload acquires one, while the within-lease variant only validates a lease
 * the caller already holds.
 */
using System.IO.Compression;
using System.Text.Json;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;

namespace TorviNia.Core.Services;

public static class CadDesignCheckpointService
{
    public const string MediaType = "application/vnd.brinelor.checkpoint+json";
    public const string ResourceMediaType = "application/vnd.brinelor.checkpoint+zip";
    /// <summary>
    /// Both the JSON and zip container variants count as checkpoint media; capture uses this to
    /// filter checkpoint assets out, and restore uses it to find them again.
    /// </summary>
    public static bool IsCheckpointMedia(string media)
    {
        return media == MediaType || media == ResourceMediaType;
    }
    /// <summary>
    /// This overload passes mobile as true, so the tighter mobile budgets apply unless the caller
    /// opts out.
    /// </summary>
    public static Task<CadDocument> CaptureAsync(CadProjectSnapshot source, string label, CancellationToken cancellationToken = default) => CaptureAsync(source, label, true, cancellationToken);
    public static async Task<CadDocument> CaptureAsync(CadProjectSnapshot source, string label, bool mobile, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(label);
        // A document without design data is treated as an empty archive, so capture still works.
        var archive = source.Document.DesignData ?? new();
        // The serialized copy carries no checkpoints and no checkpoint assets, which
        // ReadAndValidate later requires.
        var checkpointSource = source with
        {
            Document = source.Document with
            {
                DesignData = CadDesignSemanticsProducer.Retain(archive with
                {
                    Checkpoints = [],
                    Assets = [.. archive.Assets.Where(asset => !IsCheckpointMedia(asset.MediaType))]
                })
            }
        };
        // Task.Run only observes the token before the work starts, so cancellation is checked
        // again before returning.
        var content = await Task.Run(() => CadDesignSourceStorage.Write(checkpointSource, mobile), cancellationToken).ConfigureAwait(false);
        var hash = CadDesignArchiveContract.Hash(content);
        // The asset hash covers the serialized bytes and locates the asset at restore; the design
        // hash covers the original source. HashVersion 2 selects MatchesDesignHash during restore.
        var checkpoint = new CadDesignCheckpoint(Guid.NewGuid().ToString("N"), label, hash, CadDesignArchiveContract.DesignContentHash(source)) { HashVersion = 2 };
        var next = source.Document with
        {
            DesignData = archive with
            {
                Checkpoints = [.. archive.Checkpoints, checkpoint],
                Assets = archive.Assets.Any(x => x.Hash == hash) ? archive.Assets : [.. archive.Assets, new CadDesignAsset(hash, CadDesignSourceStorage.IsResourceContainer(content) ? ResourceMediaType : MediaType, content)]
            }
        };
        // Retention names this checkpoint and every asset hash now in the archive, including
        // assets that are not checkpoints.
        next = next with { DesignData = next.DesignData with { SchemaVersion = 2, HistoryCoverage = "checkpointed", Retention = new(checkpoint.Id, "checkpointed", [], [checkpoint.Id], next.DesignData.Assets.Select(x => x.Hash).ToArray()) } };
        // Validation runs before the cancellation check, so an invalid archive throws even when
        // the token was cancelled.
        CadDesignArchiveContract.Validate(next, mobile);
        cancellationToken.ThrowIfCancellationRequested();
        return next;
    }
    public static Task<CadProjectSnapshot> RestoreAsync(CadProjectSnapshot current, string checkpointId, CancellationToken cancellationToken = default) => RestoreAsync(current, checkpointId, true, cancellationToken);
    public static async Task<CadProjectSnapshot> RestoreAsync(CadProjectSnapshot current, string checkpointId, bool mobile, CancellationToken cancellationToken = default)
    {
        // The lease is released only when the restore has finished.
        using var ioLease = await ProjectIoCoordinator.Shared.AcquireAsync(cancellationToken).ConfigureAwait(false);
        return await RestoreWithinLeaseAsync(current, checkpointId, ioLease, mobile, cancellationToken).ConfigureAwait(false);
    }
    public static Task<CadProjectSnapshot> RestoreWithinLeaseAsync(CadProjectSnapshot current, string checkpointId, ProjectIoCoordinator.Lease lease, CancellationToken cancellationToken = default) => RestoreWithinLeaseAsync(current, checkpointId, lease, true, cancellationToken);
    public static async Task<CadProjectSnapshot> RestoreWithinLeaseAsync(CadProjectSnapshot current, string checkpointId, ProjectIoCoordinator.Lease lease, bool mobile, CancellationToken cancellationToken = default)
    {
        ProjectIoCoordinator.Shared.ValidateLease(lease);
        var data = current.Document.DesignData ?? throw new InvalidDataException("没有检查点。");
        // SingleOrDefault throws when two checkpoints share an id; the asset lookup below likewise
        // throws on duplicate matches.
        var checkpoint = data.Checkpoints.SingleOrDefault(item => item.Id == checkpointId) ?? throw new InvalidDataException("检查点不存在。");
        var asset = data.Assets.SingleOrDefault(item => item.Hash == checkpoint.AssetHash && IsCheckpointMedia(item.MediaType)) ?? throw new InvalidDataException("检查点资源缺失，不能恢复。");
        var restored = await Task.Run(() => ReadAndValidate(checkpoint, asset, mobile), cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        var restoredArchive = restored.Document.DesignData ?? new();
        // Project id and revision come from the current document, so a restore does not roll back
        // the revision. History and the checkpoint list are also taken from current, so the other
        // checkpoints stay restorable afterward.
        var merged = restored.Document with
        {
            ProjectId = current.Document.ProjectId,
            Revision = current.Document.Revision,
            DesignData = restoredArchive with
            {
                History = data.History,
                Checkpoints = data.Checkpoints,
                Assets = [.. restoredArchive.Assets.Concat(data.Assets.Where(item => IsCheckpointMedia(item.MediaType))).DistinctBy(item => item.Hash)]
            }
        };
        return restored with { Document = merged };
    }
    internal static CadProjectSnapshot ReadAndValidate(CadDesignCheckpoint checkpoint, CadDesignAsset asset, bool mobile)
    {
        // 50L << 20 is 52,428,800 bytes (50 MiB) on mobile; 256L << 20 is 256 MiB otherwise.
        var budget = mobile ? 50L << 20 : 256L << 20;
        // The content must rehash to the checkpoint's asset hash. The zip media type must appear
        // exactly when the bytes form a resource container, and the JSON type otherwise.
        if (asset.Content.Length > budget || CadDesignArchiveContract.Hash(asset.Content) != checkpoint.AssetHash || !IsCheckpointMedia(asset.MediaType) || asset.MediaType == ResourceMediaType != CadDesignSourceStorage.IsResourceContainer(asset.Content)) throw new InvalidDataException("检查点资源损坏或超过宿主预算。");
        using var stream = new MemoryStream(asset.Content, false);
        using var archive = CadDesignSourceStorage.IsResourceContainer(asset.Content) ? new ZipArchive(stream, ZipArchiveMode.Read, true) : null;
        var entry = archive?.GetEntry("model.json");
        // A container must hold a model.json entry whose declared length is at most 32 MiB.
        if (archive is not null && (entry is null || entry.Length > 32L << 20)) throw new InvalidDataException("检查点容器元数据缺失或超限。");
        using var entryStream = entry?.Open();
        using var raw = entryStream is null ? JsonDocument.Parse(asset.Content) : JsonDocument.Parse(entryStream);
        var root = raw.RootElement; var version = root.GetProperty("version").GetInt32();
        // Versions 7 to 11 and 14 nest the snapshot under "snapshot"; others keep it at the root.
        // For example, version 9 reads root.snapshot and version 12 reads the root.
        var snapshotElement = version is >= 7 and <= 11 or 14 ? root.GetProperty("snapshot") : root;
        // This raw JSON pre-check rejects a checkpoints field that is not an array or is
        // non-empty; the parsed snapshot is checked again after the full read.
        if (snapshotElement.TryGetProperty("designData", out var designData) && designData.ValueKind == JsonValueKind.Object && designData.TryGetProperty("checkpoints", out var childCheckpoints) && (childCheckpoints.ValueKind != JsonValueKind.Array || childCheckpoints.GetArrayLength() != 0)) throw new InvalidDataException("检查点不能递归包含其他检查点。");
        var snapshot = CadDesignSourceStorage.Read(asset.Content, mobile);
        // HashVersion 2 uses the current design hash match. A null version accepts either the
        // previous or the legacy content hash, and any other version fails.
        if (snapshot.Document.DesignData is { Checkpoints.Length: > 0 }) throw new InvalidDataException("检查点不能递归包含其他检查点。"); var valid = checkpoint.HashVersion switch { 2 => CadDesignArchiveContract.MatchesDesignHash(snapshot, checkpoint.DesignHash), null => checkpoint.DesignHash == CadDesignArchiveContract.PreviousDesignContentHash(snapshot) || checkpoint.DesignHash == CadDesignArchiveContract.LegacyDesignContentHash(snapshot), _ => false }; if (!valid) throw new InvalidDataException("检查点设计摘要版本不支持或内容不一致。"); return snapshot;
    }
}
public static class CadDesignDimensionValidation
{
    public static CadValidationConfiguration CurrentConfiguration => CadDesignRecordService.Configuration("effective-transform", "1", "dimension.v1", null, "{\"numericComparison\":\"absolute-tolerance\"}");

    public static CadDesignValidation Evaluate(CadProjectSnapshot snapshot, TorviNia.AiServer.Contracts.CadGoalSet goals, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(goals);
        var measurements = new List<CadValidationMeasurement>();
        var failed = false;
        // An empty goal set gives "unknown" rather than "pass".
        var uncertain = goals.Goals.Length == 0;
        foreach (var goal in goals.Goals)
        {
            cancellationToken.ThrowIfCancellationRequested();
            double? actual = null;
            // A value is measured only when the policy is dimension.v1, the target is
            // "object:<guid>/<property>" with a known transform path, and one object has that id.
            // The unit must also be "deg" for rotation properties and "mm" otherwise.
            if (goal.VerificationPolicyId == "dimension.v1" && goal.TargetRef?.StartsWith("object:", StringComparison.Ordinal) == true && goal.TargetRef[7..].Split('/') is [var idText, var property] && Guid.TryParse(idText, out var id) && CadTransformProperty.Paths.Contains(property, StringComparer.Ordinal) && snapshot.Document.Objects.SingleOrDefault(x => x.Id == id) is { } target && goal.Unit == (property.StartsWith("transform.rotation.", StringComparison.Ordinal) ? "deg" : "mm"))
                actual = CadTransformProperty.Read(target, property);
            // A goal is complete only with a measured value, a finite expected value and a finite,
            // non-negative tolerance.
            var complete = actual is not null && goal.Expected is { } expected && double.IsFinite(expected) && goal.Tolerance is { } tolerance && double.IsFinite(tolerance) && tolerance >= 0;
            uncertain |= !complete;
            // For example, actual 10.3, expected 10 and tolerance 0.2 give a difference of 0.3 >
            // 0.2, which fails. A difference equal to the tolerance passes.
            if (complete && Math.Abs(actual!.Value - goal.Expected!.Value) > goal.Tolerance!.Value) failed = true;
            measurements.Add(new(goal.TargetRef ?? goal.Id, actual, goal.Unit ?? "unspecified", goal.Expected, goal.Tolerance, complete ? "complete" : "unverified", actual is null ? "not_performed" : "program_measurement"));
        }
        var configuration = CurrentConfiguration;
        // "fail" outranks "unknown", which outranks "pass", so one failing goal fails the record
        // even when others are unverified. Requirement ids are deduplicated with ordinal
        // comparison.
        return CadDesignRecordService.BindValidation(snapshot, Guid.NewGuid().ToString("N"), "dimensions", "1", failed ? "fail" : uncertain ? "unknown" : "pass", "program", goals, configuration, measurements.ToArray(), [], goals.Goals.Select(x => x.RequirementId).Distinct(StringComparer.Ordinal).ToArray());
    }
}
