using System.Security.Cryptography;
using System.Text;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Frozen identity of every input that can change a slice result. A background task carries
/// this stamp; publication re-checks an equal stamp, the workspace revision, the generation, and
/// the output path. The stamp normalizes paths and hashes the semantic overrides.
/// </summary>
internal sealed record SlicingInputStamp(
    long WorkspaceRevision,
    Guid ActivePlateId,
    string ModelPath,
    string EnvironmentIdentity,
    string PrinterIdentity,
    string MaterialId,
    string QualityId,
    string OverridesSha256)
{
    /// <summary>Captures the stamp of the given inputs, normalizing paths and overrides.</summary>
    internal static SlicingInputStamp Capture(
        long workspaceRevision,
        Guid activePlateId,
        string modelPath,
        LocalSlicerInstallation installation,
        PrinterProfileOption printer,
        SlicerPresetOption material,
        SlicerPresetOption quality,
        IReadOnlyDictionary<string, string> overrides,
        IReadOnlyDictionary<string, string> printerOverrides,
        IReadOnlyDictionary<string, string> filamentOverrides,
        IReadOnlyList<string>? filamentProfiles = null,
        IReadOnlyList<string>? filamentColors = null)
    {
        // The settings dictionaries are not null-checked here; a null one throws later, while the
        // overrides are being hashed.
        ArgumentNullException.ThrowIfNull(installation);
        ArgumentNullException.ThrowIfNull(printer);
        ArgumentNullException.ThrowIfNull(material);
        ArgumentNullException.ThrowIfNull(quality);

        // Full paths make relative and absolute spellings of one installation compare equal. The
        // executable hash and version make a swapped runtime at the same path a different
        // environment.
        var environment = string.Join(
            "|",
            installation.ProfilePack.ProfilePackId,
            Path.GetFullPath(installation.BundleRootDirectory),
            installation.OrcaRuntime.RuntimeId,
            installation.OrcaRuntime.Version,
            installation.OrcaRuntime.ExecutableSha256,
            Path.GetFullPath(installation.OrcaRuntime.RootDirectory));
        // Null mode or printer becomes an empty field so the join keeps its field count. The
        // extruder count takes part because it changes the result.
        var printerIdentity = string.Join(
            "|",
            printer.DisplayName,
            printer.Engine,
            printer.ProfileDirectoryName,
            printer.Mode ?? string.Empty,
            printer.Printer ?? string.Empty,
            printer.ExtruderCount);

        return new SlicingInputStamp(
            workspaceRevision,
            activePlateId,
            Path.GetFullPath(modelPath),
            environment,
            printerIdentity,
            material.Id,
            quality.Id,
            ComputeOverridesSha256(
                overrides,
                printerOverrides,
                filamentOverrides,
                filamentProfiles,
                filamentColors));
    }

    /// <summary>Whether two stamps describe the same slice input, ignoring the workspace revision.</summary>
    /// <remarks>
    /// Batch slicing prepares every plate from one settings snapshot. Normal workspace changes
    /// ordinarily advance <see cref="WorkspaceRevision"/>, but that metadata must not by itself
    /// make the next plate's otherwise identical inputs unsliceable. A mismatch here is a genuine
    /// input divergence in environment, printer, material, quality, or overrides and fails closed.
    /// <c>ModelPath</c> is deliberately retained because <c>OutputPath</c> is derived from the
    /// source-model stem; two different model inputs must never share one batch stamp.
    /// </remarks>
    internal bool MatchesBatchInputs(SlicingInputStamp other)
    {
        // Model paths compare case-insensitively and the hash compares case-insensitively as hex
        // text. Every other identity compares ordinally, so a renamed preset or a changed runtime
        // hash counts as a different input.
        return string.Equals(ModelPath, other.ModelPath, StringComparison.OrdinalIgnoreCase)
               && string.Equals(EnvironmentIdentity, other.EnvironmentIdentity, StringComparison.Ordinal)
               && string.Equals(PrinterIdentity, other.PrinterIdentity, StringComparison.Ordinal)
               && string.Equals(MaterialId, other.MaterialId, StringComparison.Ordinal)
               && string.Equals(QualityId, other.QualityId, StringComparison.Ordinal)
               && string.Equals(OverridesSha256, other.OverridesSha256, StringComparison.OrdinalIgnoreCase);
    }

    private static string ComputeOverridesSha256(
        IReadOnlyDictionary<string, string> overrides,
        IReadOnlyDictionary<string, string> printerOverrides,
        IReadOnlyDictionary<string, string> filamentOverrides,
        IReadOnlyList<string>? filamentProfiles,
        IReadOnlyList<string>? filamentColors)
    {
        var builder = new StringBuilder();
        Append(builder, "job", overrides);
        Append(builder, "printer", printerOverrides);
        Append(builder, "filament", filamentOverrides);
        Append(builder, "filament-profile", filamentProfiles);
        Append(builder, "filament-color", filamentColors);
        // The five scopes are appended in a fixed order and the text is UTF-8 encoded, so equal
        // inputs always produce the same uppercase hex digest.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString())));
    }

    private static void Append(StringBuilder builder, string scope, IReadOnlyList<string>? values)
    {
        // A null list adds nothing, so it hashes the same as an empty list.
        if (values is null)
        {
            return;
        }

        for (var i = 0; i < values.Count; i++)
        {
            // Lists keep their order and each entry carries its index, because the slot position
            // of a filament profile or colour is part of the input.
            builder.Append(scope).Append('\0').Append(i).Append('\0').Append(values[i]).Append('\n');
        }
    }

    private static void Append(StringBuilder builder, string scope, IReadOnlyDictionary<string, string> values)
    {
        // Dictionary enumeration order is not part of the input, so keys are sorted ordinally
        // first. This lets equal override sets built in any order hash the same.
        foreach (var (key, value) in values.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            // The NUL separators and the scope prefix keep a key or value from running into its
            // neighbour. That way "a"+"bc" and "ab"+"c", or the same key under two scopes, give
            // different text.
            builder.Append(scope).Append('\0').Append(key).Append('\0').Append(value).Append('\n');
        }
    }
}
