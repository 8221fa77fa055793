using System.Globalization;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// The G-code the send dialog would send: the queued job's in the queue flow, the external file
    /// in the external flow, else the current slice while it is ready and not stale. The machine
    /// type of a slice is the selected printer profile's (the key quick print matches devices by).
    /// </summary>
    private PrintArtifactReference? CreateArtifactReference()
    {
        if (IsQueueJobSendFlow)
        {
            return _queuedArtifactReference;
        }

        if (IsExternalArtifactSendFlow)
        {
            return _externalArtifactReference;
        }

        if (!IsArtifactReady || IsArtifactStale
            || _lastSliceResult is not { OutputPath: { } gcodePath, ArtifactManifest: { } manifest } result)
        {
            return null;
        }

        return new PrintArtifactReference(
            manifest.ArtifactId,
            gcodePath,
            manifest.GCodeSha256,
            result.CanSendToPrinter,
            SelectedPrinter?.ProfileDirectoryName)
        {
            ModelDisplayName = manifest.ModelDisplayName,
            RequiredMotionBlock = manifest.RequiredMotionBlock
        };
    }

    /// <summary>
    /// The ledger entry for the artifact being sent: the queued job's own files, the external
    /// draft, or the current slice with its manifest; null when there is nothing complete to record.
    /// </summary>
    private PrintJobDraft? CreatePrintJobDraft()
    {
        if (IsQueueJobSendFlow)
        {
            return SelectedQueueJob is { } job
                ? new PrintJobDraft(job.ArtifactId, job.GCodePath, job.ManifestPath, job.GCodeSha256, job.ModelName, job.MachineType)
                : null;
        }

        if (IsExternalArtifactSendFlow)
        {
            return _externalArtifactDraft;
        }

        if (CreateArtifactReference() is not { ArtifactId: { } artifactId, GCodePath: { } gcodePath, GCodeSha256: { } sha256 } artifact
            || _lastSliceResult?.ArtifactManifestPath is not { } manifestPath)
        {
            return null;
        }

        return new PrintJobDraft(
            artifactId,
            gcodePath,
            manifestPath,
            sha256,
            artifact.ModelDisplayName ?? ModelName,
            artifact.MachineType ?? string.Empty);
    }

    /// <summary>The managed device a job sent to the target belongs to (its stable id), or empty.</summary>
    private string ResolveLedgerTargetStableId(PrintDispatchTarget? target) =>
        target is not null && SelectedManagedPrinter is { } device ? device.StableId : string.Empty;

    /// <summary>The artifact card of the send dialog: size, short hash and id, and the file behind it.</summary>
    private void SetSendArtifactPresentation(PrintArtifactReference artifact)
    {
        var sha256 = artifact.GCodeSha256 ?? string.Empty;
        var sizeBytes = artifact.GCodePath is { } path && File.Exists(path) ? new FileInfo(path).Length : 0;
        SetSendArtifactMetadataSummaryText(
            "Send.Runtime.Artifact.Metadata",
            (sizeBytes / 1024d / 1024d).ToString("0.0", CultureInfo.InvariantCulture) + " MB",
            sha256.Length > 8 ? sha256[..8] + "…" : sha256,
            artifact.ArtifactId ?? string.Empty);
        SetSendArtifactTechnicalDetailsText(
            "Send.Runtime.Artifact.Technical",
            Path.GetFileName(artifact.GCodePath ?? string.Empty),
            sha256.Length > 12 ? sha256[..12] + "…" : sha256,
            artifact.ArtifactId ?? string.Empty);
    }

    /// <summary>
    /// Sorts the preflight checks into passed, blocking and warning lists, each worded for the
    /// artifact machine, target machine and protocol the send texts were built for.
    /// </summary>
    private void RebuildSendPreflightPresentation()
    {
        SendPassedChecks.Clear();
        SendBlockingChecks.Clear();
        SendWarningChecks.Clear();
        foreach (var check in SendPreflightChecks)
        {
            var presentation = SendRuntimePresentation.FormatCheck(
                check,
                Texts,
                _sendPresentationArtifactMachine,
                _sendPresentationTargetMachine,
                _sendPresentationProtocol);
            (check.Passed
                ? SendPassedChecks
                : check.Severity == PrintPreflightSeverity.Blocking
                    ? SendBlockingChecks
                    : SendWarningChecks).Add(presentation);
        }

        HasSendBlockingChecks = SendBlockingChecks.Count > 0;
        HasSendWarningChecks = SendWarningChecks.Count > 0;
    }
}
