/*
 * Immutable records for persisted update data: a package manifest listing each file's size and
 * SHA-256 string, activation state mapping keys to an activated version and release sequence, and
 * an installed-package index with its reconcile time.
 */
using System;
using System.Collections.Generic;

namespace Brinelor.Desktop.Update.Contracts;

/// <summary>
/// Either bound may be omitted; each defaults to null.
/// </summary>
public sealed record IntegerRange(int? Minimum = null, int? Maximum = null);

public sealed record PackageManifest(
    int SchemaVersion,
    string ComponentId,
    string Version,
    long ReleaseSequence,
    string Platform,
    string Architecture,
    long ExtractedSize,
    int FileCount,
    IReadOnlyList<PackageFile> Files,
    ComponentCompatibility Compatibility,
    string? EntryPoint = null,
    IReadOnlyList<string>? SelfCheckCommand = null,
    IReadOnlyDictionary<string, string>? SourceOffers = null);

public sealed record PackageFile(string Path, long Size, string Sha256);

/// <summary>
/// Records built without a health value start as PendingHealth.
/// </summary>
public sealed record ActivationState(
    int SchemaVersion,
    long ActivationSequence,
    IReadOnlyDictionary<string, ActivatedComponent> Components,
    DateTimeOffset CommittedAtUtc,
    ActivationHealth Health = ActivationHealth.PendingHealth);

public sealed record ActivatedComponent(string Version, long ReleaseSequence);

public sealed record InstalledPackageIndex(
    int SchemaVersion,
    IReadOnlyList<InstalledPackage> Packages,
    DateTimeOffset ReconciledAtUtc);
