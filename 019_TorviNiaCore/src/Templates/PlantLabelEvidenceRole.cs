using System.Collections.Immutable;
using System.Security.Cryptography;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Validation;

namespace TorviNia.Core.Templates;

/// <summary>
/// Runtime-only evidence roles. Connection points are live evidence inside the slot graph and are
/// not generator identity or relative placement.
/// </summary>
public enum PlantLabelEvidenceRole { Condition, Geometry, Excluded, Record }
