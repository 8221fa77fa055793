/*
 * Groups a verified feed, an installed package index and an optional activation sequence into one
 * value.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Brinelor.Desktop.Update.Contracts;

namespace Brinelor.Desktop.Update.Core;

/// <summary>
/// Being a positional record, two instances are equal when all three members are equal.
/// </summary>
public sealed record PreparedSoftwareUpdate(
    VerifiedSoftwareFeed Verified,
    InstalledPackageIndex Index,
    long? ExpectedActivationSequence);
