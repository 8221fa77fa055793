/*
 * Pairs a G-code summary with its issues, optionally carrying source identity and a firmware
 * metadata probe.
 */
namespace Brinelor.Desktop.Slicing;

public sealed record GCodeInspection(GCodeSummary Summary, IReadOnlyList<SliceIssue> Issues)
{
    public GCodePreviewSourceIdentity? SourceIdentity { get; init; }

    internal FirmwareMetadataProbe? FirmwareMetadataProbe { get; init; }
}
