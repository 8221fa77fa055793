/*
 * Bundles a feed with its keyring, signing key and publishers, with release notes and download
 * configuration both optional and null by default.
 */
using Brinelor.Desktop.Update.Contracts;

namespace Brinelor.Desktop.Update.Core;

public sealed record VerifiedSoftwareFeed(
    SoftwareFeed Feed,
    TrustedKeyring Keyring,
    TrustedSigningKey SigningKey,
    TrustedPublishers Publishers,
    SoftwareReleaseNotesDocument? ReleaseNotes = null,
    OssDownloadConfiguration? DownloadConfiguration = null);
