using System.Collections.Immutable;
using System.Security.Cryptography;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Validation;

namespace TorviNia.Core.Templates;

/// <summary>
/// Runtime-only container evidence. Missing graphics or evidence is not a template miss; only an
/// expiry-time projection crosses from authoritative meaning to derived mechanical envelope.
/// </summary>
public enum PlanterEvidenceRole { Condition, Geometry, Excluded, Record }
