using System.Collections.Immutable;
using System.Security.Cryptography;
using TorviNia.Ai.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Validation;

namespace TorviNia.Core.Templates;

/// <summary>Runtime-only natural-edge boundary evidence. Role + label participates in identity-snapshot equality; session handle does not.</summary>
public enum SpongeRackSolidKind { Xp, Yp, Zp, Cv }
