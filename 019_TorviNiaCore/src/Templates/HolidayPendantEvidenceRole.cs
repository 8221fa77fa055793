using System.Collections.Immutable;
using System.Security.Cryptography;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Validation;

namespace TorviNia.Core.Templates;

/// <summary>
/// Runtime-only hole-chain evidence. Center link and branch side-pair endpoint roles are identity.
/// </summary>
public enum HolidayPendantEvidenceRole { Condition, Geometry, Excluded, Record }
