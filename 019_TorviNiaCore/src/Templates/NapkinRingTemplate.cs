using System.Collections.Generic;
using System.Collections.Immutable;
using System.Security.Cryptography;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Validation;

namespace TorviNia.Core.Templates;

/// <summary>
/// Runtime-only EdgeLen roles and enum values. Role plus label multiset participates in identity-snapshot
/// equality. Role identifiers stay in the closed NapkinRingEvidenceRole declaration.
/// </summary>
public enum NapkinRingEvidenceRole { Condition, Geometry, Excluded, Record }

/// <summary>
/// Returns a fresh dictionary so the caller can add the adopted graphic without touching the input.
/// </summary>
public delegate Dictionary<string, TemplateParameterValue> NapkinRingGraphicAdopter(IReadOnlyDictionary<string, TemplateParameterValue> values, string graphicKey);

