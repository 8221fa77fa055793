/*
 * Immutable state of one file within an upload.
 */
namespace PriraFen.Core.Transfers;

/// <summary>
/// Defaults to Required and the Preparing phase.
/// </summary>
public sealed record UploadItem(Guid Id, UploadFileIdentity File, bool Required = true,
                                UploadPhase Phase = UploadPhase.Preparing,
                                string? BusinessFileId = null, string? Receipt = null, string? Error = null);
