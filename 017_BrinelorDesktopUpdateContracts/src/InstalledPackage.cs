/*
 * Immutable record of one installed component's version, release sequence, directory, manifest
 * SHA-256 and health flag.
 */
using System.Text.Json;

namespace Brinelor.Desktop.Update.Contracts;

public sealed record InstalledPackage(
    string ComponentId,
    string Version,
    long ReleaseSequence,
    string Directory,
    string ManifestSha256,
    bool Healthy);
