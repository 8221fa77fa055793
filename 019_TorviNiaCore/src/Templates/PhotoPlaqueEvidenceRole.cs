using System.Collections.Immutable;
using System.Security.Cryptography;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Validation;

namespace TorviNia.Core.Templates;

/// <summary>
/// Runtime-only evidence roles. A complete live label contract couples identical text, representation,
/// and remaining raw bounds; any piece is absent, while clock-driven remainder is bounded live.
/// </summary>
public enum PhotoPlaqueEvidenceRole { Condition, Geometry, Excluded, Record }
