/*
 * Defines a CAD host's capability manifest and limits, checks that a manifest is well formed,
 * computes an order-independent digest of it, and asserts that a given capability is present.
 * Digest and Require both call Validate first, so a malformed manifest throws before any hashing
 * or lookup. Validate checks the header fields and limits, then each of the four category arrays
 * through ValidateEntries.
 */
using System.Security.Cryptography;
using System.Text.Json;
namespace TorviNia.AiServer.Contracts;

public sealed record CadCapabilityLimits(
 int MaximumObjects,
 int MaximumFeatures,
 int MaximumTriangles,
 long MaximumResourceBytes,
 int MaximumExpandedOperations);

public sealed record CadCapabilityManifest(
 int SchemaVersion,
 string Host,
 string BuildIdentity,
 int SimpleProfileVersion,
 string[] Modes,
 CadCapability[] Execution,
 CadCapability[] Editing,
 CadCapability[] Observation,
 CadCapability[] Preservation,
 CadCapabilityLimits Limits);

public static class CadCapabilityNegotiation
{
 public static string Digest(CadCapabilityManifest manifest)
 {
  Validate(manifest);
  // Sorts entries by Id (ordinal) and then Version, so two manifests that list the same entries in
  // different orders give the same hash input.
  CadCapability[] Sorted(CadCapability[] entries) =>
   entries.OrderBy(x => x.Id, StringComparer.Ordinal).ThenBy(x => x.Version).ToArray();
  // The with-expression builds a new record holding new sorted arrays, so the caller's manifest
  // arrays keep their order.
  return CadCanonicalJson.Hash("capability", manifest with {
   Modes = manifest.Modes.Order(StringComparer.Ordinal).ToArray(),
   Execution = Sorted(manifest.Execution), Editing = Sorted(manifest.Editing),
   Observation = Sorted(manifest.Observation), Preservation = Sorted(manifest.Preservation)});
 }
 public static void Validate(CadCapabilityManifest manifest)
 {
  ArgumentNullException.ThrowIfNull(manifest);
  // An empty Modes array passes because Any is false on empty input, and a null Limits fails the
  // property pattern; every failure here throws the same code.
  if (manifest.SchemaVersion != 1 || string.IsNullOrWhiteSpace(manifest.Host) ||
   string.IsNullOrWhiteSpace(manifest.BuildIdentity) || manifest.SimpleProfileVersion < 1 ||
   manifest.Modes == null || manifest.Modes.Any(x => x != "assisted_output") ||
   manifest.Limits is not { MaximumObjects: > 0, MaximumFeatures: > 0, MaximumTriangles: > 0,
    MaximumResourceBytes: > 0, MaximumExpandedOperations: > 0 })
   throw new InvalidDataException("CAPABILITY_MISSING");
  ValidateEntries(manifest.Execution, "execution"); ValidateEntries(manifest.Editing, "editing");
  ValidateEntries(manifest.Observation, "observation"); ValidateEntries(manifest.Preservation, "preservation");
 }
 public static void Require(CadCapabilityManifest manifest, string category, string id, int version)
 {
  Validate(manifest);
  // An unknown category maps to an empty array, so Require reports CAPABILITY_MISSING rather than
  // a separate error.
  var entries = category switch { "execution" => manifest.Execution, "editing" => manifest.Editing,
   "observation" => manifest.Observation, "preservation" => manifest.Preservation, _ => Array.Empty<CadCapability>() };
  if (!entries.Any(x => x.Id == id && x.Version == version)) throw new InvalidDataException("CAPABILITY_MISSING: " + id);
 }
 private static void ValidateEntries(CadCapability[] entries, string category)
 {
  // Uniqueness is checked on the (Id, Version) pair, so Id "x" at versions 1 and 2 is allowed, but
  // two "x" v1 entries are rejected.
  if (entries == null || entries.Length > 1024 || entries.Any(x => x == null) ||
   entries.Select(x => (x.Id, x.Version)).Distinct().Count() != entries.Length) throw new InvalidDataException("SCHEMA_INVALID: capabilities");
  foreach (var capability in entries)
   if (string.IsNullOrWhiteSpace(capability.Id) || capability.Id.Length > 128 ||
    capability.Version < 1 || capability.Category != category || capability.Parameters == null ||
    capability.InputTypes == null || capability.OutputTypes == null || capability.RequiredResources == null ||
    capability.Preconditions == null || capability.VerifiedCombinations == null || capability.ErrorCodes == null ||
    capability.Parameters.Any(x => x == null || string.IsNullOrWhiteSpace(x.Name) || string.IsNullOrWhiteSpace(x.ValueType) ||
      (x.Minimum is { } minimum && !double.IsFinite(minimum)) || (x.Maximum is { } maximum && !double.IsFinite(maximum)) ||
      (x.Minimum is { } lower && x.Maximum is { } upper && lower > upper)) ||
    capability.Preconditions.Any(x => x == null || string.IsNullOrWhiteSpace(x.Id) || string.IsNullOrWhiteSpace(x.VerificationMethod)))
    throw new InvalidDataException("SCHEMA_INVALID: capability entry");
 }
}

public sealed record CadProjectUploadRequest(
 Guid UploadId,
 Guid ProjectId,
 Guid ModelRevisionId,
 long ModelHeadVersion,
 string FileName,
 long SizeBytes,
 string Sha256);
