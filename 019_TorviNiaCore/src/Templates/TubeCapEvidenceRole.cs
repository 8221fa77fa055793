using System.Collections.Immutable;
using System.Security.Cryptography;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Validation;

namespace TorviNia.Core.Templates;

/// <summary>
/// Runtime-only face evidence. Wall roles and answer order are generator identity; guide labels,
/// handles and topology references are not (bindings and expectations carry another opinion).
/// </summary>
public enum TubeCapEvidenceRole { Condition, Geometry, Excluded, Record }
