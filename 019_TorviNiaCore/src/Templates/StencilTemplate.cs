using System.Collections.Generic;
using System.Collections.Immutable;
using System.Security.Cryptography;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Validation;

namespace TorviNia.Core.Templates;

/// <summary>
/// Runtime-only evidence roles. Role identifiers are generator-identity; object references and
/// dependency handles are binding observations only.
/// </summary>
public enum StencilEvidenceRole { Condition, Geometry, Excluded, Record }

/// <summary>
/// Returns null when the key does not resolve to a frame.
/// </summary>
public delegate StencilFrame? StencilFrameResolver(IReadOnlyDictionary<string, TemplateParameterValue> values, string key);

/// <summary>
/// Adopter signature shared with the other templates: a new dictionary keyed by the graphic key.
/// </summary>
public delegate Dictionary<string, TemplateParameterValue> StencilGraphicAdopter(IReadOnlyDictionary<string, TemplateParameterValue> values, string graphicKey);
