using System.Collections.Immutable;
using System.Security.Cryptography;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Validation;

namespace TorviNia.Core.Templates;

/// <summary>
/// Runtime-only wings/mask evidence. Identifiers generate identity-snapshot equality and never rebind;
/// counts select only when wings are declared.
/// </summary>
public enum ShimWedgeEvidenceRole { Condition, Geometry, Excluded, Record }
