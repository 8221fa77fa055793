using System.Collections.Immutable;
using System.Security.Cryptography;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Validation;

namespace TorviNia.Core.Templates;

/// <summary>Runtime-only pick-set evidence. Pair roles are identity; session IDs are not.</summary>
public enum LightHookSolidKind { Xp, Yp, Zp, Cv }
