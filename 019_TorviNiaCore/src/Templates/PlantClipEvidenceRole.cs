using System.Collections.Immutable;
using System.Security.Cryptography;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Validation;

namespace TorviNia.Core.Templates;

/// <summary>Runtime-only additive-member evidence. Sorted role multisets are identity; counts are not.</summary>
public enum PlantClipEvidenceRole { Condition, Geometry, Excluded, Record }
