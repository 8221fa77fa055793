using System.Collections.Generic;
using System.Collections.Immutable;
using System.Security.Cryptography;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Validation;

namespace TorviNia.Core.Templates;

/// <summary>
/// Runtime-only semantic remainder evidence. Partition and normal-bar IDs are not values.
/// </summary>
public enum HandStampEvidenceRole { Condition, Geometry, Excluded, Record }

/// <summary>
/// Adopts a graphic key into a copy of the parameter values; the input dictionary stays read-only.
/// </summary>
public delegate Dictionary<string, TemplateParameterValue> HandStampGraphicAdopter(IReadOnlyDictionary<string, TemplateParameterValue> values, string graphicKey);
