using System.Collections.Immutable;
using System.Security.Cryptography;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Validation;

namespace TorviNia.Core.Templates;

/// <summary>
/// Runtime-only semantic hole evidence roles. These roles participate in resolution and graph-match
/// identity. Per-hole diameters, terrace roles, fractions and weights are parameters, never roles.
/// </summary>
public enum FlowerFrogEvidenceRole { Condition, Geometry, Excluded, Record }
