using System.Collections.Immutable;
using System.Security.Cryptography;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Validation;

namespace TorviNia.Core.Templates;

/// <summary>
/// Runtime reverse mark evidence. Hole count is condition only; marks are one-way and never addressable.
/// </summary>
public enum BagClipSolidKind { Xp, Yp, Zp, Cv }
