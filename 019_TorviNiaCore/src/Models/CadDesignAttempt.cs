/*
 * Immutable records describe a CAD design round: the AI context with its requirement links and
 * reference assets, and each candidate attempt, which carries its patch, before and after hashes,
 * and build receipt.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorviNia.AiServer.Contracts;

namespace TorviNia.Core.Models;

public sealed record CadDesignAiContext(
  int SchemaVersion,
  long ContextRevision,
  string[] SourceInputIds,
  CadDesignRequirementLink[] RequirementLinks,
  string DesignBrief,
  string[] KnownLimitations,
  CadDesignReferenceAsset[] ReferenceAssets);

public sealed record CadDesignReferenceAsset(
  string Id,
  string ContentHash,
  string MediaType,
  long Length,
  string SourceKind,
  string DerivedFromId,
  string Transformation,
  string StorageStatus,
  string ExternalReference);

public sealed record CadDesignAttempt(
  string CandidateId,
  string ParentCandidateId,
  int RoundIndex,
  string BuildStatus,
  CadDesignPatch Patch,
  string BeforeHash,
  string AfterHash,
  CadBuildReceipt Receipt)
{
  /// <summary>
  /// System.Text.Json leaves Action out of the output when it is null, so an attempt without a
  /// build action serializes with no Action property at all.
  /// </summary>
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public CadBuildAction? Action { get; init; }
}
