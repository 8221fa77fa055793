/*
 * Parses a G-code file for preview and, when an inspector is given, inspects it at the same time.
 * Both results are returned only if the document has layers and both sides report the same SHA-256
 * and byte length. The two tasks share a linked cancellation source that either one cancels when
 * it fails, and any failure after a successful parse disposes the parsed document. The candidate
 * owns the document until Commit hands it to the caller, after which Dispose no longer touches it.
 */
namespace Brinelor.Desktop.Slicing;

/// <summary>
/// One matching preview and inspection pair that becomes current only through explicit owner commit.
/// </summary>
public sealed class GCodePreviewLoadCandidate : IDisposable
{
    private GCodePreviewDocument? _ownedDocument;

    public GCodePreviewDocument Document => _ownedDocument ?? throw new ObjectDisposedException(nameof(GCodePreviewLoadCandidate));
    public GCodeInspection? Inspection { get; }

    private GCodePreviewLoadCandidate(GCodePreviewDocument document, GCodeInspection? inspection)
    {
        _ownedDocument = document;
        Inspection = inspection;
    }

    public static async Task<GCodePreviewLoadCandidate> CreateAsync(
        GCodePreviewParser parser,
        string path,
        GCodePreviewParserOptions? options = null,
        GCodeInspector? inspector = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Task<GCodePreviewDocument> previewTask;
        Task<GCodeInspection?> inspectionTask;
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        previewTask = CancelPeerOnFailureAsync(
            parser.ParseAsync(path, options ?? new GCodePreviewParserOptions(), cancellationToken: cancellation.Token),
            cancellation);
        inspectionTask = inspector is null
            ? Task.FromResult<GCodeInspection?>(null)
            : CancelPeerOnFailureAsync(Task.Run(() => inspector.Inspect(path, cancellation.Token), cancellation.Token), cancellation);
        try
        {
            await Task.WhenAll(previewTask, inspectionTask).ConfigureAwait(false);
            // Throws if the caller cancelled even though both tasks finished, so the catch still
            // disposes the document.
            cancellation.Token.ThrowIfCancellationRequested();
            var document = await previewTask.ConfigureAwait(false);
            var inspection = await inspectionTask.ConfigureAwait(false);
            if (document.Layers.Count == 0)
            {
                throw new InvalidDataException("G-code 没有可显示的轨迹层。");
            }

            // When an inspection exists, a missing identity on either side counts as a mismatch;
            // without an inspector no check is made.
            if (inspection is not null
                && (document.SourceIdentity is null
                    || inspection.SourceIdentity is null
                    || document.SourceIdentity.Sha256 != inspection.SourceIdentity.Sha256
                    || document.SourceIdentity.LengthBytes != inspection.SourceIdentity.LengthBytes))
            {
                throw new IOException("G-code 的预览与检查源不一致，请重新打开。");
            }
            return new GCodePreviewLoadCandidate(document, inspection);
        }
        catch
        {
            cancellation.Cancel();
            if (previewTask.IsCompletedSuccessfully)
            {
                // Keeps the parsed document from leaking when the inspection failed or a check
                // above threw.
                previewTask.Result.Dispose();
            }
            throw;
        }
    }

    private static async Task<T> CancelPeerOnFailureAsync<T>(
        Task<T> reader,
        CancellationTokenSource cancellation)
    {
        try
        {
            return await reader.ConfigureAwait(false);
        }
        catch
        {
            cancellation.Cancel();
            throw;
        }
    }

    /// <summary>
    /// Transfers ownership of the already-awaited document.
    /// </summary>
    public GCodePreviewDocument Commit()
    {
        var document = Document;
        // After this, Document throws ObjectDisposedException and Dispose leaves the handed-over
        // document alone.
        _ownedDocument = null;
        return document;
    }

    public void Dispose()
    {
        // The exchange lets only one of several Dispose calls get the document and dispose it.
        Interlocked.Exchange(ref _ownedDocument, null)?.Dispose();
    }
}
