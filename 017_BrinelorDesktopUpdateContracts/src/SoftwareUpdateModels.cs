using System;
using System.Collections.Generic;

namespace Brinelor.Desktop.Update.Contracts;

/// <summary>
/// Represents a signed promotion document that advances a software release channel.
/// The feed keeps a monotonic sequence number independent from application version numbers.
/// </summary>
/// <param name="SchemaVersion">Schema version for this signed feed document.</param>
/// <param name="Channel">Release channel name.</param>
/// <param name="Platform">Target platform identifier for every component in this feed.</param>
/// <param name="Architecture">Target architecture identifier for every component in this feed.</param>
/// <param name="FeedSequence">Monotonically increasing channel-feed sequence number.</param>
/// <param name="ReleaseSequence">Monotonically increasing release sequence advanced by this feed.</param>
/// <param name="RootKeyId">Identifier of the root key that authorizes this feed.</param>
/// <param name="GeneratedAtUtc">UTC timestamp at which the feed was generated.</param>
/// <param name="MinimumManagerVersion">Minimum lifecycle helper version required by this feed.</param>
/// <param name="Components">Component releases published by this feed.</param>
/// <param name="RevokedReleaseSequences">Release sequences revoked by this feed.</param>
/// <param name="MinimumSafeVersions">Minimum safe versions keyed by component identifier.</param>
public sealed record SoftwareFeed(
    int SchemaVersion,
    string Channel,
    string Platform,
    string Architecture,
    long FeedSequence,
    long ReleaseSequence,
    string RootKeyId,
    DateTimeOffset GeneratedAtUtc,
    string MinimumManagerVersion,
    IReadOnlyList<SoftwareComponentRelease> Components,
    IReadOnlyList<long>? RevokedReleaseSequences = null,
    IReadOnlyDictionary<string, string>? MinimumSafeVersions = null);

/// <summary>
/// Optional localized notes for the current signed update feed.
/// </summary>
/// <param name="SchemaVersion">Schema version for this release-notes document.</param>
/// <param name="FeedSequence">Feed sequence number these notes belong to.</param>
/// <param name="FeedSha256">Lowercase SHA-256 digest of the exact feed.json bytes that bind these notes.</param>
/// <param name="Notes">Short, localized release messages keyed by BCP 47 language tag.</param>
public sealed record SoftwareReleaseNotesDocument(
    int SchemaVersion,
    long FeedSequence,
    string FeedSha256,
    IReadOnlyDictionary<string, string>? Notes);

/// <summary>
/// Describes one updatable desktop component.
/// </summary>
/// <param name="ComponentId">Component identifier.</param>
/// <param name="Version">Semantic component version carried by this package.</param>
/// <param name="ReleaseSequence">Monotonic release sequence for this component version.</param>
/// <param name="PackageUrl">URL for the package.</param>
/// <param name="PackageSize">Exact package size in bytes declared by the signed feed.</param>
/// <param name="PackageSha256">Lowercase hexadecimal SHA-256 digest of the package bytes.</param>
/// <param name="Mandatory">Indicates the component must be installed before ordinary use.</param>
/// <param name="Compatibility">Runtime compatibility ranges for this component.</param>
public sealed record SoftwareComponentRelease(
    string ComponentId,
    string Version,
    long ReleaseSequence,
    string PackageUrl,
    long PackageSize,
    string PackageSha256,
    bool Mandatory,
    ComponentCompatibility Compatibility);

/// <summary>
/// Compatibility envelope of a component.
/// </summary>
/// <param name="AppVersion">Optional compatible application version range.</param>
/// <param name="ManagerVersion">Compatible lifecycle helper version range.</param>
/// <param name="ProfileSchema">Compatible settings profile schema numbers.</param>
/// <param name="EngineVersions">Compatible descriptor versions keyed by engine identifier.</param>
public sealed record ComponentCompatibility(
    VersionRange? AppVersion = null,
    VersionRange? ManagerVersion = null,
    IntegerRange? ProfileSchema = null,
    IReadOnlyDictionary<string, VersionRange>? EngineVersions = null);

/// <summary>
/// Half-open semantic version range. A null minimum or maximum leaves that bound open.
/// </summary>
/// <param name="Minimum">Inclusive minimum semantic version.</param>
/// <param name="MaximumExclusive">Exclusive maximum semantic version.</param>
public sealed record VersionRange(
    string? Minimum = null,
    string? MaximumExclusive = null);
