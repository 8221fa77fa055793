namespace Brinelor.Desktop.Slicing;

/// <summary>Manual G-code edits: candidates are written as G-code plus manifest.</summary>
public sealed class GCodeEditingService
{
    private readonly SliceArtifactManifestService _manifests = new();
    private readonly GCodeInspector _inspector = new();
    private readonly GCodePreviewParser _parser = new();

    /// <summary>
    /// Checks that the slice result's G-code still matches its ready manifest; a missing, stale or
    /// invalid artifact cannot be edited, restored or saved.
    /// </summary>
    public async Task<SliceArtifactManifest> VerifySourceAsync(SliceResult source, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (string.IsNullOrWhiteSpace(source.OutputPath) || string.IsNullOrWhiteSpace(source.ArtifactManifestPath))
        {
            throw new InvalidOperationException("切片结果没有可编辑的 G-code 产物。");
        }
        var verification = await _manifests.VerifyGCodeAsync(source.ArtifactManifestPath, source.OutputPath, cancellationToken)
            .ConfigureAwait(false);
        return verification.CanSend ? verification.Manifest! : throw new InvalidDataException(verification.Message);
    }

    /// <summary>Reads the verified G-code of a slice result as text for the editor.</summary>
    public async Task<string> LoadAsync(SliceResult source, CancellationToken cancellationToken = default)
    {
        await VerifySourceAsync(source, cancellationToken).ConfigureAwait(false);
        return await File.ReadAllTextAsync(source.OutputPath!, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes the edited text beside the source as a new candidate with its own manifest (marked as
    /// manually edited, naming the source as parent) and loads its preview. The candidate is removed
    /// again when any step fails or when it is disposed uncommitted.
    /// </summary>
    public async Task<GCodeEditedCandidate> PrepareAsync(
        SliceResult source,
        string text,
        GCodePreviewParserOptions? options,
        bool? hasHeatedBed,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(text);
        var parent = await VerifySourceAsync(source, cancellationToken).ConfigureAwait(false);
        var sourcePath = Path.GetFullPath(source.OutputPath!);
        var path = Path.Combine(
            Path.GetDirectoryName(sourcePath)!,
            $"{Path.GetFileNameWithoutExtension(sourcePath)}.edit-{Guid.NewGuid().ToString("N")[..8]}.gcode");
        GCodePreviewLoadCandidate? preview = null;
        try
        {
            await File.WriteAllTextAsync(path, text, cancellationToken).ConfigureAwait(false);
            var inspection = Inspect(path, source.RequiredMotionBlock, hasHeatedBed, cancellationToken);
            var manifest = parent with
            {
                ArtifactId = Guid.NewGuid().ToString("N"),
                CreatedAtUtc = DateTimeOffset.UtcNow,
                GCodeFileName = Path.GetFileName(path),
                GCodeSha256 = await ComputeSha256Async(path, cancellationToken).ConfigureAwait(false),
                Summary = inspection.Summary,
                Issues = inspection.Issues,
                ParentArtifactId = parent.ArtifactId,
                ParentGCodeSha256 = parent.GCodeSha256,
                IsManuallyEdited = true
            };
            var manifestPath = await _manifests.WriteAsync(manifest, path, cancellationToken).ConfigureAwait(false);
            var result = source with
            {
                Success = true,
                OutputPath = path,
                Summary = inspection.Summary,
                Issues = inspection.Issues,
                ArtifactManifest = manifest,
                ArtifactManifestPath = manifestPath
            };
            preview = await GCodePreviewLoadCandidate.CreateAsync(_parser, path, options, null, cancellationToken)
                .ConfigureAwait(false);
            return new GCodeEditedCandidate(result, preview);
        }
        catch
        {
            preview?.Dispose();
            DeleteCandidate(path);
            throw;
        }
    }

    /// <summary>
    /// Saves the edited text to a file of the user's choice after the same checks an applied edit
    /// passes; the target is replaced only once the checks pass.
    /// </summary>
    public async Task SaveAsAsync(
        SliceResult source,
        string text,
        string destinationPath,
        bool? hasHeatedBed,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        await VerifySourceAsync(source, cancellationToken).ConfigureAwait(false);
        var target = Path.GetFullPath(destinationPath);
        var temporaryPath = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllTextAsync(temporaryPath, text, cancellationToken).ConfigureAwait(false);
            Inspect(temporaryPath, source.RequiredMotionBlock, hasHeatedBed, cancellationToken);
            File.Move(temporaryPath, target, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// Runs the slicer's output checks on edited G-code: the inspector, the required motion block,
    /// and no bed heating on a printer without a heated bed. Any Error-severity finding throws.
    /// </summary>
    private GCodeInspection Inspect(string path, string? requiredMotionBlock, bool? hasHeatedBed, CancellationToken cancellationToken)
    {
        var inspection = _inspector.Inspect(path, cancellationToken);
        var issues = inspection.Issues.ToList();
        if (requiredMotionBlock is not null
            && Brinelor.Desktop.Shared.PlusV4MotionGCode.Validate(File.ReadLines(path), requiredMotionBlock) is { } motionError)
        {
            issues.Add(new SliceIssue("plusv4_motion_invalid", SliceIssueSeverity.Error, motionError) { UserTitle = "打印模式校验失败" });
        }
        if (hasHeatedBed == false && inspection.FirmwareMetadataProbe?.FallbackBedTemperature > 0)
        {
            issues.Add(new SliceIssue("heated_bed_unsupported", SliceIssueSeverity.Error, "当前打印机没有热床，G-code 不能加热打印板。"));
        }
        if (issues.FirstOrDefault(issue => issue.Severity == SliceIssueSeverity.Error) is { } error)
        {
            throw new InvalidDataException(error.Message);
        }
        return inspection with { Issues = issues };
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        var hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Removes an uncommitted candidate's G-code and manifest; a file already gone, or one that
    /// cannot be removed now, is left to storage retention.
    /// </summary>
    internal static void DeleteCandidate(string? gcodePath)
    {
        if (string.IsNullOrWhiteSpace(gcodePath))
        {
            return;
        }
        foreach (var path in new[] { Path.GetFullPath(gcodePath), SliceArtifactManifestService.GetManifestPath(gcodePath) })
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
