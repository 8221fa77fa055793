using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Brinelor.Desktop.Devices;

/// <summary>A G-code file chosen from disk, ready to send, with the machine type its header names.</summary>
public sealed record ExternalGCodeArtifact(PrintArtifactReference Artifact, string MachineType);

/// <summary>
/// Prepares a G-code file that did not come from this app's slicer for sending: it has no
/// manifest, so the artifact is identified by the file's SHA-256, and the machine type is read
/// from the ";machine_type=" line of the firmware metadata header. A file whose header names no
/// machine type is refused: the job ledger keeps every job under its machine type.
/// </summary>
public sealed partial class ExternalGCodeArtifactService
{
    private const int MaximumHeaderLines = 4096;

    public async Task<ExternalGCodeArtifact> PrepareAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var fullPath = Path.GetFullPath(path);
        var file = new FileInfo(fullPath);
        if (!file.Exists)
        {
            throw new FileNotFoundException("找不到要发送的 G-code 文件。", fullPath);
        }
        if (!string.Equals(file.Extension, ".gcode", StringComparison.OrdinalIgnoreCase) || file.Length == 0)
        {
            throw new InvalidDataException("只能发送非空的 .gcode 文件。");
        }

        string sha256;
        await using (var stream = File.OpenRead(fullPath))
        {
            sha256 = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
        }

        var machineType = string.Empty;
        var lineCount = 0;
        await foreach (var line in File.ReadLinesAsync(fullPath, cancellationToken).ConfigureAwait(false))
        {
            if (++lineCount > MaximumHeaderLines) break;
            var match = MachineTypeRegex().Match(line);
            if (match.Success)
            {
                machineType = match.Groups[1].Value.Trim();
                break;
            }
        }

        if (machineType.Length == 0)
        {
            throw new InvalidDataException("G-code 文件头未注明机型（;machine_type=）。");
        }

        var artifact = new PrintArtifactReference(
            "external-" + sha256[..16].ToLowerInvariant(),
            fullPath,
            sha256,
            true,
            machineType)
        {
            ModelDisplayName = Path.GetFileNameWithoutExtension(fullPath)
        };
        return new ExternalGCodeArtifact(artifact, machineType);
    }

    [GeneratedRegex(@"^;\s*machine_type\s*=\s*(\S.*)$", RegexOptions.CultureInvariant)]
    private static partial Regex MachineTypeRegex();
}
